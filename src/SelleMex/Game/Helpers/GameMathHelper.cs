/*
 * Stateless math for game rules: clamping and linear remapping, piecewise-linear curves, random
 * points and picks through UnityEngine.Random, damage, speed and regeneration formulas, and 2D
 * Vec2 geometry. MapInto's clamping underlies BaseInfo level scaling, Simple3LinearGraph and the
 * trapezoid width test. The geometry tests build on GetProjectedPointOnLine, whose second result
 * is 0 at the line's first point and 1 at its second.
 */
using System;
using System.Collections.Generic;
using SelleMex.Data.Core;
using log4net;
using ProtoBuf;
using UnityEngine;

namespace SelleMex.Game.Helpers
{
	public static class GameMathHelper
	{
		private static readonly ILog log = LogManager.GetLogger(typeof(GameMathHelper));

		/// <summary>
		/// Closed intervals: touching ends such as (0,1) and (1,2) count as overlapping.
		/// </summary>
		public static bool IntervalOverlap(float a0, float a1, float b0, float b1)
		{
			return a0 <= b1 && b0 <= a1;
		}

		/// <summary>
		/// An exponent of 0 gives 1, and PowInt(2,3) gives 8; a negative exponent is logged and
		/// yields 0, not a reciprocal.
		/// </summary>
		public static float PowInt(float value, int exp)
		{
			if (log.IsErrorEnabled && exp < 0)
				log.ErrorFormat("illegal PowInt exponent {0}", exp);

			if (exp < 0)
				return 0.0f;
			
			float res = 1.0f;
			for(int i=0;i<exp;i++)
			{
				res *= value;
			}
			return res;
		}

		/// <summary>
		/// The distance is uniform in [0, radius] rather than square-rooted, so points are denser
		/// per unit area near the center.
		/// </summary>
		public static Vec2 InsideRandomSphere(float radius)
		{
			var rnd = UnityEngine.Random.value;
			var theta = UnityEngine.Random.value * 2.0f * (float)Math.PI;
			var cosTheta = (float)Math.Cos(theta);
			var sinTheta = (float)Math.Sin(theta);
			var r = rnd * radius;
			return new Vec2(cosTheta * r, sinTheta * r);
		}

		public static Vec2 OnRandomSphere(float radius)
		{
			var theta = UnityEngine.Random.value * 2.0f * (float)Math.PI;
			var cosTheta = (float)Math.Cos(theta);
			var sinTheta = (float)Math.Sin(theta);
			return new Vec2(cosTheta * radius, sinTheta * radius);
		}
		
		public static float Clamp(float v, float min, float max)
		{
			return v < min ? min : (v > max ? max : v);
		}

		public static double Clamp(double v, double min, double max)
		{
			return v < min ? min : (v > max ? max : v);
		}
		
		/// <summary>
		/// Clamps into the source range first, so MapInto(5, 0, 10, 100, 200) gives 150 and 15
		/// gives 200; a zero-width source range returns dstMax instead of dividing by zero.
		/// </summary>
		public static float MapInto(float srcValue, float srcMin, float srcMax, float dstMin, float dstMax)
		{
			if (srcMax - srcMin == 0)
				return dstMax;
			
			float value = (Clamp(srcValue, srcMin, srcMax) - srcMin) / (srcMax - srcMin);
			return dstMin + (dstMax - dstMin) * value;
		}
		
		public static double MapInto(double srcValue, double srcMin, double srcMax, double dstMin, double dstMax)
		{
			if (srcMax - srcMin == 0)
				return dstMax;
			
			double value = (Clamp(srcValue, srcMin, srcMax) - srcMin) / (srcMax - srcMin);
			return dstMin + (dstMax - dstMin) * value;
		}		
		
		/// <summary>
		/// Protobuf field numbers identify these fields in serialized data, so they must stay
		/// stable.
		/// </summary>
		[ProtoContract]
		public struct BaseInfo
		{
			[ProtoMember(1)]
			public float BaseMin;

			[ProtoMember(2)]
			public float BaseMax;
			
			[ProtoMember(3)]
			public float LevelMin;
			
			[ProtoMember(4)]
			public float LevelMax;

			public BaseInfo(float min, float max, float levelMin, float levelMax)
			{
				BaseMin = min;
				BaseMax = max;
				LevelMin = levelMin;
				LevelMax = levelMax;
			}
			
			/// <summary>
			/// For BaseInfo(10, 50, 1, 5), level 3 is halfway and gives 30, and level 9 clamps to
			/// 50.
			/// </summary>
			public float MapLinear(float level)
			{
				return GameMathHelper.MapInto(level, LevelMin, LevelMax, BaseMin, BaseMax);
			}
		}

		[ProtoContract]
		public struct RelAbsMod
		{
			[ProtoMember(1)]
			public float RelativeMod;
			
			[ProtoMember(2)]
			public float AbsoluteMod;

			public RelAbsMod(float rel, float abs)
			{
				RelativeMod = rel;
				AbsoluteMod = abs;
			}

			/// <summary>
			/// Returns the amount to add, not the new value: RelAbsMod(0.2, 5) on 100 gives 25.
			/// </summary>
			public float CalculateRelAbs(float baseValue)
			{
				return baseValue * RelativeMod + AbsoluteMod;
			}
		}
		
		/// <summary>
		/// Buff and debuff both apply to the same scaled base rather than chaining: base 100, buff
		/// (0.2, 5) and debuff (-0.1, 0) give 100 + 25 - 10 = 115.
		/// </summary>
		public static float CalculateDamageHealOutput(BaseInfo baseDamageInfo, float level, float equipmentModRel,
			RelAbsMod dmgBuff, RelAbsMod dmgDebuff)
		{
			float baseDamage = baseDamageInfo.MapLinear(level) * (1.0f + equipmentModRel);

			return baseDamage + dmgBuff.CalculateRelAbs(baseDamage) + dmgDebuff.CalculateRelAbs(baseDamage);
		}
		
		public static float CalculateDamageHealInput(float damage, RelAbsMod dmgBuff, RelAbsMod dmgDebuff)
		{
			return damage + dmgBuff.CalculateRelAbs(damage) + dmgDebuff.CalculateRelAbs(damage);
		}

		/// <summary>
		/// The floor at 0 keeps large slowdowns from producing negative speed.
		/// </summary>
		public static float CalculateSpeed(float baseSpeed, float weaponModAbs, float armorModAbs, float snareModAbs,
			float runModAbs, float directionalModRel, float castSlowDown)
		{
			return Math.Max(0.0f, (baseSpeed + weaponModAbs + armorModAbs + snareModAbs - castSlowDown + runModAbs) * directionalModRel);
		}

		public static float CalculateReg(float baseReg, float regAbs, float deregAbs)
		{
			return baseReg + regAbs + deregAbs;
		}

		/// <summary>
		/// Assumes x0 &lt;= x1 &lt;= x2 &lt;= x3, and each segment clamps: with points (0,0),
		/// (1,10), (2,10), (4,0), t = 3 gives 5 and t = 9 gives 0.
		/// </summary>
		public static float Simple3LinearGraph(float x0, float y0, float x1, float y1, float x2, float y2, float x3, float y3, float t)
		{
			if (t <= x1)
			{
				return MapInto(t, x0, x1, y0, y1);
			}
			else if (t <= x2)
			{
				return MapInto(t, x1, x2, y1, y2);
			}
			else
			{
				return MapInto(t, x2, x3, y2, y3);
			}
		}

		/// <summary>
		/// Extrapolates without clamping: (0,1) and (2,5) give slope 2 and intercept 1, so x = 3
		/// yields 7; equal x values return y0.
		/// </summary>
		public static float SimpleLineGraphUnlimited(float x0, float y0, float x1, float y1, float x)
		{
			if (x0 == x1)
				return y0;
			
			float m = (y0 - y1) / (x0 - x1);
			float n = y0 - m * x0;
			
			return m * x + n;
		}

		/// <summary>
		/// Walks the entries, subtracting weights until one covers the drawn index: weights {A:1,
		/// B:3} and a draw of 2 return B. An empty map or all-zero weights reach the throw.
		/// </summary>
		public static T PickWeightedRandom<T>(Dictionary<T, int> itemWeightMap)
		{
			int weightSum = 0;
			foreach (KeyValuePair<T, int> itemWeight in itemWeightMap)
			{
				weightSum += itemWeight.Value;
			}

			int index = UnityEngine.Random.Range(0, weightSum);
			foreach (KeyValuePair<T, int> itemWeight in itemWeightMap)
			{
				int weight = itemWeight.Value;
				if (index < weight)
					return itemWeight.Key;

				index -= weight;
			}

			throw new Exception("this will not happen");
		}

		public static T PickRandom<T>(List<T> items)
		{
			if (items.Count == 0)
				throw new Exception("you cant pick from an empty list");
			
			int index = UnityEngine.Random.Range(0, items.Count);
			return items[index];
		}
		
		/// <summary>
		/// Enumerates twice, so the sequence must yield the same elements in the same order both
		/// times.
		/// </summary>
		public static T PickRandom<T>(IEnumerable<T> items)
		{
			int count = 0;
			foreach (var item in items)
				count++;

			if (count == 0)
				throw new Exception("you cant pick from an empty list");
			
			int index = UnityEngine.Random.Range(0, count);
			
			foreach (var item in items)
			{
				if (index == 0)
					return item;

				--index;
			}
			
			throw new Exception("pick random is broken");
		}


		/// <summary>
		/// Equal items collapse into one dictionary key, which keeps the last weight.
		/// </summary>
		public static T PickWeightedRandom<T>(IEnumerable<T> items, Func<T, int> weightFun)
		{
			Dictionary<T, int> itemWeightMap = new Dictionary<T, int>();
			foreach (var item in items)
			{
				itemWeightMap[item] = weightFun(item);
			}
			
			return PickWeightedRandom(itemWeightMap);
		}

		public static UKTuple<Vec2, float> GetProjectedPointOnLineWithDir(Vec2 p, Vec2 linePoint, Vec2 lineDir)
		{
			return GetProjectedPointOnLine(p, linePoint, linePoint + lineDir);
		}
		
		/// <summary>
		/// The parameter is t = dot(p - line0, dir) / |dir|^2; for line (0,0)-(4,0) and p = (1,3),
		/// t = 0.25 and the point is (1,0).
		/// </summary>
		public static UKTuple<Vec2, float> GetProjectedPointOnLine(Vec2 p, Vec2 line0, Vec2 line1)
		{
			Vec2 collideDir = p - line0;
			Vec2 lineDir = line1 - line0;
			
			float dot = Vec2.Dot(collideDir, lineDir);

			float t = dot / lineDir.SqMagnitude;
			
			return new UKTuple<Vec2, float>(line0 + lineDir * t, t);
		}
		
		/// <summary>
		/// Uses the nearer endpoint when the projection falls outside the segment; a distance equal
		/// to r counts as overlap.
		/// </summary>
		public static bool IsSphereOverlappingLineSegment(Vec2 s, float r, Vec2 l0, Vec2 l1)
		{
			var cpt = GetProjectedPointOnLine(s, l0, l1);
			var t = cpt.b;
			
			if (t < 0)
			{
				return s.DistTo(l0) <= r;
			}
			
			if (t > 1)
			{
				return s.DistTo(l1) <= r;
			}

			return s.DistTo(cpt.a) <= r;
		}
		
		/// <summary>
		/// Beyond either end, only the flat end cap is tested, a segment of length width across
		/// that end, so the tape has square ends.
		/// </summary>
		public static bool IsSphereOverlappingTape(Vec2 s, float r, Vec2 t0, Vec2 t1, float width)
		{
			var cpt = GetProjectedPointOnLine(s, t0, t1);

			float hwidth = width / 2.0f;
			
			if (cpt.b >= 0 && cpt.b <= 1)
			{
				// inside
				if (cpt.a.DistTo(s) < r + hwidth)
				{
					return true;
				}
			}
			else
			{
				// outside
				Vec2 lineDir = t0.To(t1);
				Vec2 perpedLineDir = lineDir.Perpendicular;
				Vec2 perpedLineDirNorm = perpedLineDir.NormalizeOrZero;

				if (cpt.b < 0)
				{
					if (IsSphereOverlappingLineSegment(s, r, t0 + perpedLineDirNorm * hwidth, t0 - perpedLineDirNorm * hwidth))
						return true;
				}
				else if (cpt.b > 1)
				{
					if (IsSphereOverlappingLineSegment(s, r, t1 + perpedLineDirNorm * hwidth, t1 - perpedLineDirNorm * hwidth))
						return true;
				}
			}

			return false;
		}

		/// <summary>
		/// Checks only the parameter along the dominant axis, not the distance from the line, so it
		/// suits points already on the line, as in IntersectLines.
		/// </summary>
		public static bool IsPointOnLine(Vec2 l0, Vec2 l1, Vec2 p)
		{
			Vec2 unitLine = l1 - l0;
			if (Math.Abs(unitLine.X) > (double) Math.Abs(unitLine.Y))
			{
				float t = (p.X - l0.X) / unitLine.X;
				return (double) t >= 0.0 && (double) t <= 1.0;
			}
			else
			{
				float t = (p.Y - l0.Y) / unitLine.Y;
				return (double) t >= 0.0 && (double) t <= 1.0;
			}
		}

		public static float Det2(float a, float b, float c, float d)
		{
			return a * d - b * c;
		}
		
		/// <summary>
		/// A zero det means parallel or coincident lines and yields null; a (0,0)-(2,2) and b
		/// (0,2)-(2,0) give det -8 and the point (1,1).
		/// </summary>
		public static Vec2? IntersectLines(Vec2 a0, Vec2 a1, Vec2 b0, Vec2 b1, bool mustBeOnLines)
		{
			Vec2? ret = null;

			try
			{

				float det = Det2(a0.X - a1.X, a0.Y - a1.Y, b0.X - b1.X, b0.Y - b1.Y);

				if (det == 0)
					return null;

				float  x = Det2(Det2(a0.X, a0.Y, a1.X, a1.Y), a0.X - a1.X, Det2(b0.X, b0.Y, b1.X, b1.Y), b0.X - b1.X) / det;
				float  y = Det2(Det2(a0.X, a0.Y, a1.X, a1.Y), a0.Y - a1.Y, Det2(b0.X, b0.Y, b1.X, b1.Y), b0.Y - b1.Y) / det;
				Vec2 r = new Vec2(x, y);

				if (mustBeOnLines && (!IsPointOnLine(a0, a1, r) || !IsPointOnLine(b0, b1, r)))
					return null;

				ret = r;
			}
			catch
			{
				//ok..so it was probably div0
			}

			return ret;
		}

		
		/// <summary>
		/// The center is the average of the corners, and by symmetry one corner per end is enough
		/// to find the radius.
		/// </summary>
		public static UKTuple<Vec2, float> GetSymetricTrapezoidEnclosingSphere(Vec2 centerLine0, Vec2 centerLine1, float width0, float width1)
		{
			Vec2 lineDir = SelleMex.Data.Core.Vec2.FromTo(centerLine0, centerLine1);
			Vec2 lineDirPerpedNorm = (new Vec2(-lineDir.Y, lineDir.X)).NormalizeOrZero;
			
			Vec2 t0p0 = centerLine0 + lineDirPerpedNorm * width0/2.0f;
			Vec2 t0p1 = centerLine0 - lineDirPerpedNorm * width0/2.0f;
			Vec2 t1p0 = centerLine1 + lineDirPerpedNorm * width1/2.0f;
			Vec2 t1p1 = centerLine1 - lineDirPerpedNorm * width1/2.0f;

			Vec2 center = (t0p0 + t0p1 + t1p0 + t1p1) / 4.0f;
			
			float r = Math.Max(Vec2.Dist(center, t1p0), Vec2.Dist(center, t0p0));
			return new UKTuple<Vec2, float>(center, r);
		}

		/// <summary>
		/// The allowed distance is a half-width interpolated along t: widths 2 and 6 allow 2 at the
		/// midpoint.
		/// </summary>
		public static bool IsInsideSymetricTrapezoid(Vec2 p, Vec2 centerLine0, Vec2 centerLine1, float width0, float width1)
		{
			UKTuple<Vec2, float> cpt = GetProjectedPointOnLine(p, centerLine0, centerLine1);
			
			if (cpt.b < 0 || cpt.b > 1)
				return false;
			
			return Vec2.Dist(cpt.a, p) <= MapInto(cpt.b, 0, 1, width0 / 2.0f, width1 / 2.0f);
		}

		/// <summary>
		/// Keeps the edge hit nearest l0, with side 0 for left, 1 top, 2 right and 3 bottom. Ties
		/// keep the edge tested first, and with no hit the result is null while side stays 0.
		/// </summary>
		public static Vec2? IntersectLineRect(Vec2 l0, Vec2 l1, Rect2 rect, out int side)
		{
			Vec2? ipt = null;
			float dist = 0;

			side = 0;
			
			Vec2? closestpt = null;
			float closestdist = float.MaxValue;
			
			// left
			ipt = IntersectLines(l0, l1, new Vec2(rect.Min.X, rect.Min.Y), new Vec2(rect.Min.X, rect.Max.Y), true);
			if (ipt != null)
			{
				dist = (l0 - ipt.Value).Magnitude;
				if (dist < closestdist)
				{
					side = 0;
					closestdist = dist;
					closestpt = ipt;
				}
			}

			// right
			ipt = IntersectLines(l0, l1, new Vec2(rect.Max.X, rect.Min.Y), new Vec2(rect.Max.X, rect.Max.Y), true);
			if (ipt != null)
			{
				dist = (l0 - ipt.Value).Magnitude;
				if (dist < closestdist)
				{
					side = 2;
					closestdist = dist;
					closestpt = ipt;
				}
			}
			
			// bottom
			ipt = IntersectLines(l0, l1, new Vec2(rect.Min.X, rect.Min.Y), new Vec2(rect.Max.X, rect.Min.Y), true);
			if (ipt != null)
			{
				dist = (l0 - ipt.Value).Magnitude;
				if (dist < closestdist)
				{
					side = 3;
					closestdist = dist;
					closestpt = ipt;
				}
			}

			// top
			ipt = IntersectLines(l0, l1, new Vec2(rect.Min.X, rect.Max.Y), new Vec2(rect.Max.X, rect.Max.Y), true);
			if (ipt != null)
			{
				dist = (l0 - ipt.Value).Magnitude;
				if (dist < closestdist)
				{
					side = 1;
					closestdist = dist;
					closestpt = ipt;
				}
			}

			return closestpt;
		}
	}
}
