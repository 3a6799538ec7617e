/*
 * A 2D vector that stores each coordinate as an int with 16 fractional bits, steps of 1/65536, so
 * protobuf-net serializes the exact fixed-point values. Operations read coordinates as floats
 * through X and Y, compute in float, and build vector results with the float constructor, which
 * re-rounds each result to the grid. Whole parts must stay within about ±32768 to fit in an int.
 */
using System;
using ProtoBuf;
using UnityEngine;

namespace SelleMex.Data.Core {
    [ProtoContract]
    public struct Vec2Fixed {
        const int FRACTIONAL_BITS = 16;
        /// <summary>
        /// FIX_ONE, 65536, is the fixed-point value of 1.0.
        /// </summary>
        const int FIX_ONE = 1 << FRACTIONAL_BITS;

        [ProtoMember(1)]
        int fixedX;

        [ProtoMember(2)]
        int fixedY;

        static float ToFloat(int x) {
            // 98304 decodes to 1.5.
            return (float)x / FIX_ONE;
        }

        static int FromFloat(float x) {
            // Rounds half away from zero, like FloatFixed.FromFloat with 16 bits: 1.5 encodes as
            // 98304, and anything under half a step, 1/131072, becomes 0.
            return (int)(x * FIX_ONE + (x * FIX_ONE >= 0 ? 0.5f : -0.5f));
        }

        public float X {
            get { return ToFloat(fixedX); }
            // Stores the rounded value, so reading back can differ: X = 0.1f stores 6554 and reads
            // about 0.100006.
            set { fixedX = FromFloat(value); }
        }

        public float Y {
            get { return ToFloat(fixedY); }
            set { fixedY = FromFloat(value); }
        }

        public static readonly Vec2Fixed Zero = new Vec2Fixed(0, 0);
        public static readonly Vec2Fixed V10 = new Vec2Fixed(1, 0);//unit vector on x axis
        public static readonly Vec2Fixed V11 = new Vec2Fixed(1, 1);
        public static readonly Vec2Fixed V01 = new Vec2Fixed(0, 1);//unit vector on y axis
        public static readonly Vec2Fixed One = new Vec2Fixed(1, 1);

        public Vec2Fixed(Vec2 v) {
            // Each coordinate is rounded to the nearest 1/65536.
            fixedX = FromFloat(v.X);
            fixedY = FromFloat(v.Y);
        }

        public Vec2Fixed(float x, float y) {
            fixedX = FromFloat(x);
            fixedY = FromFloat(y);
        }

        public float Magnitude {
            get { return (float)Math.Sqrt(X * X + Y * Y); }
        }

        public float SqMagnitude {
            get { return X * X + Y * Y; }
        }

        public Vec2 ToVec2() {
            return new Vec2(ToFloat(fixedX), ToFloat(fixedY));
        }

        public Vec2Fixed Normalize {
            get {
                var m = Magnitude;
                // Zero length returns the +X unit; the divided result is re-rounded to the grid.
                if(m == 0) return new Vec2Fixed(1, 0);
                return this / m;
            }
        }

        public Vec2Fixed Perpendicular {
            // Turns 90 degrees clockwise, like CalculateNormal.
            get { return new Vec2Fixed(Y, -X); }
        }

        public Vec2Fixed NormalizeOrZero {
            get {
                var m = Magnitude;
                if(m == 0) return new Vec2Fixed(0, 0);
                return this / m;
            }
        }

        public float ManhattanDistTo(Vec2Fixed other) {
            return Math.Abs(X - other.X) + Math.Abs(Y - other.Y);
        }

        public float DistTo(Vec2Fixed other) {
            return Dist(this, other);
        }

        public static float Dist(Vec2Fixed a, Vec2Fixed b) {
            return (a - b).Magnitude;
        }

        public float SqDistTo(Vec2Fixed other) {
            return SqDist(this, other);
        }

        public static float SqDist(Vec2Fixed a, Vec2Fixed b) {
            return (a - b).SqMagnitude;
        }

        public static float Dot(Vec2Fixed a, Vec2Fixed b) {
            return a.X * b.X + a.Y * b.Y;
        }

        public static float operator *(Vec2Fixed a, Vec2Fixed b) {
            return Dot(a, b);
        }

        public static Vec2Fixed operator +(Vec2Fixed a, Vec2Fixed b) {
            return new Vec2Fixed(a.X + b.X, a.Y + b.Y);
        }

        public static Vec2Fixed operator -(Vec2Fixed a, Vec2Fixed b) {
            return new Vec2Fixed(a.X - b.X, a.Y - b.Y);
        }

        public static Vec2Fixed operator *(Vec2Fixed a, float s) {
            return new Vec2Fixed(a.X * s, a.Y * s);
        }

        public static Vec2Fixed operator *(float s, Vec2Fixed a) {
            return new Vec2Fixed(a.X * s, a.Y * s);
        }

        public static Vec2Fixed operator /(Vec2Fixed a, float s) {
            return new Vec2Fixed(a.X / s, a.Y / s);
        }

        public static Vec2Fixed operator /(float s, Vec2Fixed a) {
            return new Vec2Fixed(a.X / s, a.Y / s);
        }

        public static Vec2Fixed FromTo(Vec2Fixed src, Vec2Fixed dst) {
            return dst - src;
        }

        public override bool Equals(object obj) {
            return obj is Vec2Fixed && this == (Vec2Fixed)obj;
        }

        public override int GetHashCode() {
            // Hashes the decoded floats, so values equal under == hash equal.
            return X.GetHashCode() ^ Y.GetHashCode();
        }

        public static bool operator ==(Vec2Fixed a, Vec2Fixed b) {
            return a.X == b.X && a.Y == b.Y;
        }

        public static bool operator !=(Vec2Fixed a, Vec2Fixed b) {
            return !(a == b);
        }

        public override string ToString() {
            return string.Format("({0}|{1})", X, Y);
        }

        public static float Distance(Vec2Fixed a, Vec2Fixed b) {
            return (a - b).Magnitude;
        }

        public static float AngleInDegBetween(Vec2Fixed a, Vec2Fixed b) {
            // Uses Normalize, so a zero vector acts as +X: with (0,1) it gives 90 and with (1,0)
            // it gives 0, unlike Vec2, which gives 90 for both.
            return 57.29578f * (float)Math.Acos(Mathf.Clamp(a.Normalize * b.Normalize, -1, 1));
        }

        public Vec2Fixed CalculateNormal() {
            return new Vec2Fixed(Y, -X);
        }

        public float Max() { return Math.Max(X, Y); }

        public float Min() { return Math.Min(X, Y); }

        public Vec2Fixed ClampToLength(float maxLength) {
            if (SqMagnitude > maxLength * maxLength) {
                // Squared lengths avoid a square root; the scaled result is re-rounded to the
                // grid.
                return NormalizeOrZero * maxLength;
            } else {
                return this;
            }
        }

        public static Vec2Fixed FromTo(Vec2Fixed src, Vec2Fixed dst, float lengthStartingFromSrc) {
            // src equal to dst gives zero.
            return FromTo(src, dst).NormalizeOrZero * lengthStartingFromSrc;
        }

        public Vec2Fixed To(Vec2Fixed v) {
            return FromTo(this, v);
        }

        public Vec2Fixed Round {
            get {
                // Mathf.Round sends halves to the even integer; whole numbers encode exactly.
                var x = Mathf.Round(X);
                var y = Mathf.Round(Y);
                return new Vec2Fixed(x, y);
            }
        }
    }
}
