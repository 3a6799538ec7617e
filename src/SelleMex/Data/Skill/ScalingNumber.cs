/*
 * Holds a per-level float table parsed from a compact text form and read back by level. From
 * resets the level range to 0..20 and lets TryToParseAndStripLevel replace it from a "<min,max>"
 * prefix. It then sizes a zero-filled table to that range and hands each comma-separated piece to
 * Slot with its position, so later pieces overwrite earlier ones. Get turns a level into a table
 * index by subtracting minLevel and clamping, so the range bounds and levelValues must stay in
 * step.
 */
using System;
using System.Text.RegularExpressions;
using ProtoBuf;
using UnityEngine;
using System.Globalization;
using SelleMex.Game.Helpers;

namespace SelleMex.Data.Skill
{
	[ProtoContract]
	public class ScalingNumber
	{
		/// <summary>
		/// Index 0 holds minLevel's value, and OverwriteList makes deserialisation replace the
		/// array instead of appending to it.
		/// </summary>
		[ProtoMember(1, OverwriteList=true)]
		private float[] levelValues;
		[ProtoMember(2)]
		private int minLevel;
		[ProtoMember(3)]
		private int maxLevel;

		/// <summary>
		/// Example: "&lt;1,5&gt;2,4" gives min 1, max 5 and five slots; "2" fills levels 1..5 with
		/// 2, then "4" at position 1 refills levels 2..5, so Get(1)=2 and Get(3)=4.
		/// </summary>
		public void From(string text)
		{
			text = text.Trim();

			this.minLevel = 0;
			this.maxLevel = 20;

			text = TryToParseAndStripLevel(text);

			this.levelValues = new float[this.maxLevel - this.minLevel + 1];
			for (int i = 0; i < this.levelValues.Length; i++ )
			{
				this.levelValues[i] = 0.0f;
			}
			string[] split = text.Split(',');
			for ( int i = 0; i < split.Length; i++ )
			{
				Slot(i, split[i]);
			}
			
		}

		private string TryToParseAndStripLevel(string text)
		{
			if ( ScalingNumber.regexLevel.IsMatch(text) )
			{
				Match m = ScalingNumber.regexLevel.Match(text);

				this.minLevel = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
				this.maxLevel = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
				return m.Groups[3].Value;
			}
			else
			{
				return text;
			}
		}


		public override string ToString()
		{
			float min = Get(this.minLevel);
			float max = Get(this.maxLevel);

			if (Mathf.Abs(min - max) < float.Epsilon)
			{
				return string.Format("{0}", min);
			}
			else
			{
				return string.Format( "{0} .. {1}", min, max );
			}

			
		}

		private static Regex regexNumberWithIndex = new Regex("^([0-9-]+):(-?[0-9]*\\.?[0-9]+)$");
		private static Regex regexRange = new Regex("^([^_]+)_([^_]+)$");
		private static Regex regexLevel = new Regex("^[<]([0-9-]+),([0-9-]+)[>](.*)$");
		/// <summary>
		/// Checks only the optional prefix and the allowed characters, not the per-piece grammar
		/// that Slot parses, so a match does not guarantee that From can parse the text, e.g.
		/// "1__2".
		/// </summary>
		private static Regex regexTotal = new Regex("^([<]([0-9-]+),([0-9-]+)[>]){0,1}[0-9,:_.-]+$");

		/// <summary>
		/// Parses "level:value" into (value, level), or a bare number into (value, defaultLevel),
		/// both with the invariant culture.
		/// </summary>
		private UKTuple<float, int> ParseNumberWithLevel(string text, int defaultLevel)
		{

			text = text.Trim();
			if ( ScalingNumber.regexNumberWithIndex.IsMatch(text) )
			{
				Match m = ScalingNumber.regexNumberWithIndex.Match(text);
				int index = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
				return new UKTuple<float, int>(float.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), index);
			}
			return new UKTuple<float, int>(float.Parse(text, CultureInfo.InvariantCulture), defaultLevel);
		}

		/// <summary>
		/// Three forms. "a_b" writes every level from a's level to b's level through MapInto, and
		/// an endpoint without a level defaults to minLevel or maxLevel. "level:value" sets one
		/// level. A bare number fills the table from position idx to the end, setting that level
		/// and all above. Levels outside minLevel..maxLevel index past the array.
		/// </summary>
		private void Slot(int idx, string text)
		{
			text = text.Trim();

			if ( ScalingNumber.regexRange.IsMatch(text) )
			{
				Match m = ScalingNumber.regexRange.Match(text);
				UKTuple<float, int> start = this.ParseNumberWithLevel(m.Groups[1].Value, this.minLevel);
				UKTuple<float, int> end = this.ParseNumberWithLevel(m.Groups[2].Value, this.maxLevel);

				for ( int i = start.b; i <= end.b; i++ )
				{
					this.levelValues[i - this.minLevel] = GameMathHelper.MapInto((float)i, (float)start.b, (float)end.b, start.a, end.a);
				}
				
			}
			else if ( ScalingNumber.regexNumberWithIndex.IsMatch(text) )
			{
				UKTuple<float, int> start = this.ParseNumberWithLevel(text, idx + this.minLevel);
				this.levelValues[start.b - this.minLevel] = start.a;
			}
			else
			{
				float val = float.Parse(text, CultureInfo.InvariantCulture);
				// A position beyond the table leaves this loop empty, so surplus plain values
				// change nothing.
				for ( int i = idx; i < this.levelValues.Length; i++ )
				{
					this.levelValues[i] = val;
				}
			}
		}

		/// <summary>
		/// Returns 0 when there is no table, and a level outside the range is clamped to the
		/// nearest end: with range 1..5, Get(0) returns level 1's value and Get(9) returns level
		/// 5's.
		/// </summary>
		public float Get( int level )
		{
			if ( this.levelValues == null || this.levelValues.Length == 0 )
			{
				return 0;
			}
			else
			{
				int index = level - this.minLevel;
				return this.levelValues[Mathf.Clamp(index, 0, this.levelValues.Length - 1)];
			}
		}

		public static ScalingNumber FromFloat(float val)
		{
			ScalingNumber num = new ScalingNumber();
			num.From(val.ToString(CultureInfo.InvariantCulture));
			return num;
		}

		public static ScalingNumber FromString(string text)
		{
			ScalingNumber num = new ScalingNumber();
			num.From(text);
			return num;
		}

		public string ToRangeString()
		{
			float min = this.Get(this.minLevel);
			float max = this.Get(this.maxLevel);
			if (Mathf.Abs(min - max) < Mathf.Epsilon)
			{
				return min.ToString();
			}
			else
			{
				return min + " .. " + max;
			}
		}

		public static bool IsScalingNumber(string text)
		{
			return text == null ? false : ScalingNumber.regexTotal.IsMatch(text);
		}

		public static float Get(ScalingNumber sn, int level)
		{
			return sn == null ? 0 : sn.Get(level);
		}

		public float GetMin()
		{
			return this.Get(this.minLevel);
		}

		public float GetMax()
		{
			return this.Get(this.maxLevel);
		}
	}
}
