/// <summary>
/// Callback delegate that takes one typed argument and returns nothing.
/// </summary>
public delegate void UKCallback<T0>(T0 arg0);
