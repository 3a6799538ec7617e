/*
 * Float helpers: a tolerance comparison that includes the edge, and a check that rejects NaN and
 * both infinities.
 */
using System;
using UnityEngine;

namespace SelleMex.Utils
{
	public static class FloatExtensions
	{
		// true if v is between self +/- delta
		public static bool IsApproximately(this float self, float v, float delta){
			return (Math.Abs(v - self) <= delta);
		}

		public static bool IsSane(this float f) {
			return (float.IsInfinity (f) == false) && (float.IsNaN (f) == false) && (float.IsNegativeInfinity (f) == false) && (float.IsPositiveInfinity (f) == false);
		}

	}
}
