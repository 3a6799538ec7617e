using System.Collections.Generic;

/// <summary>
/// List of the Unity kit; reused buffers (query results, event lists) are cleared and refilled.
/// </summary>
public class UKList<T> : List<T>
{
}
