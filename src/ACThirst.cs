/*
 * Component storing three serialized floats, TimeLeft, TimeMax and DeregStrength, with ToString
 * reporting only the first two. Nothing in this type changes them or keeps TimeLeft within
 * TimeMax.
 */
using Artemis.Attributes;
using ProtoBuf;
using log4net;
using log4net.Config;

	[ProtoContract]
	[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
	public class ACThirst : ComponentSerializable
	{
		public override string ToString()
		{
			return string.Format("ACThirst[TimeLeft={0} TimeMax={1}]", TimeLeft, TimeMax);
		}

		[ProtoMember(1)]
		public float TimeLeft;

		[ProtoMember(2)]
		public float TimeMax;
		
		[ProtoMember(3)]
		public float DeregStrength;

		private static readonly ILog log = LogManager.GetLogger(typeof(ACThirst));
	}
