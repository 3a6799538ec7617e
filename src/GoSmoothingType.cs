/// <summary>
/// Chooses between linear (Lerp) and spherical (Slerp) interpolation.
/// </summary>
public enum GoSmoothingType
{
	Lerp,
	Slerp
}
