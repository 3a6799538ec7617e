/*
 * Four kinds of string match: exact, contains, is contained, and partial.
 */
namespace Gma.DataStructures.StringSearch
{
	public enum MatchKind
	{
		ExactMatch,
		Contains,
		IsContained,
		Partial
	}
}
