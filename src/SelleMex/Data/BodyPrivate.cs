/*
 * Private per-body details for protobuf-net: a daily counter, stash locations that replace rather
 * than append on merge, and a party id.
 */
using ProtoBuf;
using System.Collections.Generic;
using SelleMex.Data.Core;

namespace SelleMex.Data
{
	[ProtoContract]
	public class BodyPrivate
	{
		[ProtoMember(1)]
		public int DailyKoConter;

		[ProtoMember(2, OverwriteList = true)]
		public List<Vec2> PrivateStashLocations;

		[ProtoMember(3)]
		public int PartyId;

		public BodyPrivate()
		{
		}
	}
}
