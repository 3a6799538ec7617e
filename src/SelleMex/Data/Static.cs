/*
 * Describes a placed static object by asset, position, radius and health, plus info text alongside
 * a template and a key-value map.
 */
using System.Collections.Generic;
using SelleMex.Data.Scripting;
using SelleMex.Data.Core;
using ProtoBuf;

namespace SelleMex.Data
{
	[ProtoContract]
	public class Static
	{
		[ProtoMember(1)]
		public int Id;

		[ProtoMember(2)]
		public string Asset;

		[ProtoMember(3)]
		public Vec2 Position;

		[ProtoMember(4)]
		public float Radius;

		[ProtoMember(5)]
		public string InfoText;

		[ProtoMember(6)]
		public int HealthMax;

		[ProtoMember(7)]
		public int HealthCurrent;

		[ProtoMember(8)]
		public string InfoTextTemplate;

		/// <summary>
		/// OverwriteList makes deserializing into an existing instance replace the map rather than
		/// add to it.
		/// </summary>
		[ProtoMember(9, OverwriteList = true)]
		public Dictionary<string, Value> InfoTextKeyValueMap;

		public override string ToString ()
		{
			return string.Format ("[Static Id={0} Asset={1} Pos={2} Radius={3} InfoTextTemplate={4}]"
				, Id
				, Asset
				, Position
				, Radius
				, InfoTextTemplate);
		}
	}
}
