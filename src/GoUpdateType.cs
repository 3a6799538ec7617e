/// <summary>
/// Chooses which loop drives updates: Update, LateUpdate, FixedUpdate, or one independent of time
/// scale.
/// </summary>
public enum GoUpdateType
{
	Update,
	LateUpdate,
	FixedUpdate,
	TimeScaleIndependentUpdate
}
