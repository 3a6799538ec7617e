/// <summary>
/// Exposes a read-only property name, the only member an implementer must supply.
/// </summary>
public interface IGenericProperty
{
	string propertyName { get; }
}
