/// <summary>
/// Quality levels with explicit values Low 0, Medium 1 and High 2, so numeric comparison follows
/// quality.
/// </summary>
public enum WaterQuality
{
	High = 2,
	Medium = 1,
	Low = 0
}
