/// <summary>
/// Picks one of three rules for a duplicate property: do nothing, remove the running one, or skip
/// adding the current one.
/// </summary>
public enum GoDuplicatePropertyRuleType
{
	None,
	RemoveRunningProperty,
	DontAddCurrentProperty
}
