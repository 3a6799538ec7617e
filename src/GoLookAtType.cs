/// <summary>
/// Chooses what is faced while moving: nothing, the next path node, or a target transform.
/// </summary>
public enum GoLookAtType
{
	None,
	NextPathNode,
	TargetTransform
}
