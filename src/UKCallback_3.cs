/// <summary>
/// Callback delegate that takes three typed arguments and returns nothing.
/// </summary>
public delegate void UKCallback<T0, T1, T2>(T0 arg0, T1 arg1, T2 arg2);
