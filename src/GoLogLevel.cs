/// <summary>
/// Log levels None, Info, Warn and Error, numbered 0 to 3 in that order.
/// </summary>
public enum GoLogLevel
{
	None,
	Info,
	Warn,
	Error
}
