/// <summary>
/// Callback delegate that takes two typed arguments and returns nothing.
/// </summary>
public delegate void UKCallback<T0, T1>(T0 arg0, T1 arg1);
