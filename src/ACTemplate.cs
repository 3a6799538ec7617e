/*
 * Component carrying a single serialized Template string under tag 1, reported by ToString; it
 * adds no behavior.
 */
using Artemis.Attributes;
using ProtoBuf;

	[ProtoContract]
	[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
	public class ACTemplate : ComponentSerializable
	{
		public override string ToString()
		{
			return string.Format("ACTemplate[Template={0}]", Template);
		}

		[ProtoMember(1)]
		public string Template;
	}
