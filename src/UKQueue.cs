using System.Collections.Generic;

/// <summary>
/// First-in first-out queue of the Unity kit.
/// </summary>
public class UKQueue<T> : Queue<T>
{
}
