/*
 * A short protobuf-net record of a character: a long Id, unlike Character's string Id, plus name
 * and online flag.
 */
using ProtoBuf;

namespace SelleMex.Data
{
	[ProtoContract]
	public class CharacterInfoShort
	{
        [ProtoMember(1)]
		public long Id;

		[ProtoMember(2)]
		public string Name;

		[ProtoMember(3)]
		public bool IsOnline;

        public override string ToString()
		{
			return string.Format("[CharacterInfoShort Id={0} Name={1} IsOnline={2}]", Id, Name, IsOnline);
		}
	}
}
