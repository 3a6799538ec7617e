// Vendored fragment of Boomlagoon JSON (Unity asset): the value kinds, moved from src/Boomlagoon/JSON.
namespace Boomlagoon.JSON
{
	/// <summary>
	/// Kinds of JSON value that a parsed node can hold.
	/// </summary>
	public enum JSONValueType
	{
		String,
		Number,
		Object,
		Array,
		Boolean,
		Null
	}
}
