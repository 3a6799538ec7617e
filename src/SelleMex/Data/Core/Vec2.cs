/*
 * A 2D float vector with arithmetic operators and distance and angle helpers, serialized through
 * protobuf-net and marked Serializable. Angles are in degrees counterclockwise from +X, AngleInDeg
 * returns 0 to 360, and RotateDeg turns counterclockwise for positive angles, while Perpendicular
 * and CalculateNormal both turn 90 degrees clockwise. The * operator between two vectors is the
 * dot product, not a component-wise product, and equality compares floats exactly.
 */
using ProtoBuf;
using SelleMex.Utils;

namespace SelleMex.Data.Core {
    [System.Serializable]
    [ProtoContract]
    public struct Vec2 {
        [ProtoMember(1)] public float X;
        [ProtoMember(2)] public float Y;

        public static readonly Vec2 Zero = new Vec2(0, 0);
        //unit vector on x axis
        public static readonly Vec2 V10 = new Vec2(1, 0);
        /// <summary>
        /// V11 and One hold the same value.
        /// </summary>
        public static readonly Vec2 V11 = new Vec2(1, 1);
        public static readonly Vec2 V01 = new Vec2(0, 1);
        public static readonly Vec2 One = new Vec2(1, 1);

        public Vec2(float x, float y) {
            X = x;
            Y = y;
        }

        public float Magnitude {
            get { return (float)System.Math.Sqrt(X * X + Y * Y); }
        }

        public float SqMagnitude {
            get { return X * X + Y * Y; }
        }

        public float Average {
            get { return (X + Y) / 2; }
        }

        public Vec2 Normalize {
            get {
                var m = Magnitude;
                // Zero length returns the +X unit rather than dividing by zero; NormalizeOrZero
                // returns zero instead.
                if(m == 0) return new Vec2(1, 0);
                return this / m;
            }
        }

        public Vec2 Perpendicular {
            // Turns 90 degrees clockwise: (1,0) becomes (0,-1); CalculateNormal does the same.
            get { return new Vec2(Y, -X); }
        }

        public Vec2 NormalizeOrZero {
            get {
                var m = Magnitude;
                if(m == 0) return new Vec2(0, 0);
                return this / m;
            }
        }

        public float ManhattanDistTo(Vec2 other) {
            return System.Math.Abs(X - other.X) + System.Math.Abs(Y - other.Y);
        }

        public float DistTo(Vec2 other) {
            return Dist(this, other);
        }

        public static float Dist(Vec2 a, Vec2 b) {
            return (a - b).Magnitude;
        }

        public float SqDistTo(Vec2 other) {
            return SqDist(this, other);
        }

        public static float SqDist(Vec2 a, Vec2 b) {
            return (a - b).SqMagnitude;
        }

        public static float Dot(Vec2 a, Vec2 b) {
            return a.X * b.X + a.Y * b.Y;
        }

        public static float operator *(Vec2 a, Vec2 b) {
            return Dot(a, b);
        }

        public static Vec2 operator +(Vec2 a, Vec2 b) {
            return new Vec2(a.X + b.X, a.Y + b.Y);
        }

        public static Vec2 operator -(Vec2 a, Vec2 b) {
            return new Vec2(a.X - b.X, a.Y - b.Y);
        }

        public static Vec2 operator *(Vec2 a, float s) {
            return new Vec2(a.X * s, a.Y * s);
        }

        public static Vec2 operator *(float s, Vec2 a) {
            return new Vec2(a.X * s, a.Y * s);
        }

        public static Vec2 operator /(Vec2 a, float s) {
            return new Vec2(a.X / s, a.Y / s);
        }

        public static Vec2 operator /(float s, Vec2 a) {
            return new Vec2(a.X / s, a.Y / s);
        }

        public static Vec2 FromTo(Vec2 src, Vec2 dst) {
            return dst - src;
        }

        public override bool Equals(object obj) {
            return obj is Vec2 && this == (Vec2)obj;
        }

        public override int GetHashCode() {
            // XOR hash: (1,2) and (2,1) collide, though == tells them apart.
            return X.GetHashCode() ^ Y.GetHashCode();
        }

        public static bool operator ==(Vec2 a, Vec2 b) {
            return a.X == b.X
                && a.Y == b.Y;
        }

        public static bool operator !=(Vec2 a, Vec2 b) {
            return !(a == b);
        }

        string NiceNumber(float f) {
            // Near-integers print with no decimals, magnitudes under 1 with four and all others
            // with one, in the current culture: 3.004 gives 3, 0.25 gives 0.2500 and 12.345 gives
            // 12.3.
            if (System.Math.Abs(f - System.Math.Truncate(f)) < 0.01f) return string.Format("{0:0.}", f);
            else if (System.Math.Abs(f) < 1) return string.Format("{0:0.0000}", f);
            else return string.Format("{0:0.0}", f);
        }

        public override string ToString() {
            return string.Format("({0}|{1})", NiceNumber(X), NiceNumber(Y));
        }

        public static float Distance(Vec2 a, Vec2 b) {
            return (a - b).Magnitude;
        }

        public static float AngleInDegBetween(Vec2 a, Vec2 b) {
            // The clamp keeps rounding error past ±1 from turning Acos into NaN; the result is
            // unsigned, 0 to 180, and a zero vector gives 90.
            return 57.29578f * (float)System.Math.Acos(UnityEngine.Mathf.Clamp(a.NormalizeOrZero * b.NormalizeOrZero, -1, 1));
        }

        public Vec2 CalculateNormal() {
            return new Vec2(Y, -X);
        }

        public float Max() { return System.Math.Max(X, Y); }

        public float Min() { return System.Math.Min(X, Y); }

        public Vec2 ClampToLength(float maxLength) {
            // Compares squared lengths to skip a square root: (3,4) clamped to 2 gives (1.2,1.6).
            if (SqMagnitude > maxLength * maxLength) {
                return NormalizeOrZero * maxLength;
            } else {
                return this;
            }
        }

        public float AngleInDeg {
            get {
                // Acos gives 0 to 180, so vectors below the X axis are mirrored: (0,-1) gives
                // 360-90 = 270, and a zero vector gives 90.
                float angle = 57.29578f * (float)System.Math.Acos(NormalizeOrZero * V10);
                if (Y >= 0) return angle; else return 360 - angle;
            }
        }

        public static Vec2 FromDegAndLen(float angleInDeg, float length) {
            // Converts degrees to radians; the 57.29578 factor used above goes the other way.
            float angleRad = 0.017453292f * angleInDeg;
            return new Vec2((float)System.Math.Cos(angleRad), (float)System.Math.Sin(angleRad)) * length;
        }

        public static Vec2 FromTo(Vec2 src, Vec2 dst, float lengthStartingFromSrc) {
            // Points from src toward dst with the given length; src equal to dst gives zero.
            return FromTo(src, dst).NormalizeOrZero * lengthStartingFromSrc;
        }

        public Vec2 To(Vec2 v) {
            return FromTo(this, v);
        }

        public Vec2 Round {
            get {
                // Mathf.Round sends halves to the even integer, so 2.5 becomes 2.
                var x = UnityEngine.Mathf.Round(X);
                var y = UnityEngine.Mathf.Round(Y);
                return new Vec2(x, y);
            }
        }

        public bool IsSane() {
            return X.IsSane() && Y.IsSane();
        }

        public bool IsApproximately(Vec2 v, float delta = 0.01f) {
            return X.IsApproximately(v.X, delta) && Y.IsApproximately(v.Y, delta);
        }

        public static Vec2 Lerp(Vec2 a, Vec2 b, float f) {
            // f is not clamped: 0 gives a, 1 gives b, and 2 extrapolates past b.
            return a * (1 - f) + b * f;
        }

        /// Rotates the point arround the origin by given degrees.
        public Vec2 RotateDeg(float angleInDeg) {
            var x = X;
            var y = Y;
            var m = UnityEngine.Mathf.Sqrt(x * x + y * y);
            // Converts to polar form, adds the angle in degrees and rebuilds from the magnitude:
            // (0,1) turned by 90 gives about (-1,0), and a zero vector stays zero.
            var a = ((float)System.Math.Atan2(y, x) / UnityEngine.Mathf.PI * 180 + angleInDeg) / 180.0f * UnityEngine.Mathf.PI;
            var cs = (float)System.Math.Cos(a);
            var sn = (float)System.Math.Sin(a);
            return new Vec2(m * cs, m * sn);
        }

        public Vec2 Scale(float sx, float sy) {
            return new Vec2(X * sx, Y * sy);
        }
    }
}
