/*
 * A command name with its raw text and argument list for protobuf-net; Arguments replaces rather
 * than appends on merge, and ToString shows only Command.
 */
using System.Collections.Generic;
using ProtoBuf;

namespace SelleMex.Data
{
	[ProtoContract]
	public class ClientCommand
	{
		[ProtoMember(1)]
		public string Command;

		[ProtoMember(2)]
		public string Text;

		[ProtoMember(3, OverwriteList = true)]
		public List<string> Arguments;

		public override string ToString()
		{
			return string.Format("[ClientCommand Command={0}]", Command);
		}
	}
}
