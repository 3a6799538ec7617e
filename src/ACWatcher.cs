/*
 * Empty marker component whose presence is its only data, stored as subtype tag 172.
 */
using Artemis.Attributes;
using ProtoBuf;

	[ProtoContract]
	[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
	public class ACWatcher : ComponentSerializable
	{
	}
