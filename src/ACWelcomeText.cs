/*
 * Component holding a serialized welcome text and an IsRemovedOnShow flag, both reported by
 * ToString; nothing in this type acts on the flag.
 */
using Artemis.Attributes;
using ProtoBuf;
using Artemis;

	[ProtoContract]
	[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
	public class ACWelcomeText : ComponentSerializable
	{
		public override string ToString()
		{
			return string.Format("ACWelcomeText[Text={0} IsRemovedOnShow={1}]", Text, IsRemovedOnShow);
		}

		[ProtoMember(1)]
		public string Text;

		[ProtoMember(2)]
		public bool IsRemovedOnShow;
	}
