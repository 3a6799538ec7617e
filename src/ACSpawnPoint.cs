/*
 * Component marking an entity with one serialized flag, IsNewbieOnly, which ToString also reports;
 * it has no behavior of its own.
 */
using Artemis.Attributes;
using ProtoBuf;
using Artemis;

	[ProtoContract]
	[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
	public class ACSpawnPoint : ComponentSerializable
	{
		public override string ToString()
		{
			return string.Format("ACSpawnPoint[IsNewbieOnly={0}]", IsNewbieOnly);
		}

		[ProtoMember(1)]
		public bool IsNewbieOnly;
	}
