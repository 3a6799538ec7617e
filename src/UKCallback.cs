/// <summary>
/// Callback delegate that takes no arguments and returns nothing.
/// </summary>
public delegate void UKCallback();
