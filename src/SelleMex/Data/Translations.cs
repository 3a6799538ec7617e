/*
 * Protobuf map from key to text; Set creates the map on first use and overwrites any existing text
 * for the same key.
 */
using ProtoBuf;
using System.Collections.Generic;

namespace SelleMex.Data
{
	[ProtoContract]
	public class Translations
	{
		[ProtoMember(1, OverwriteList = true)]
		public Dictionary<string, string> KeyTextMap;

		public void Set(string key, string text)
		{
			if (KeyTextMap == null)
				KeyTextMap = new Dictionary<string, string>();
			KeyTextMap[key] = text;
		}
	}
}
