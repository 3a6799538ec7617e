/*
 * Converts floats to and from fixed-point ints with bits fractional bits, rounding half away from
 * zero: 1.5 with 4 bits gives 24, and 24 with 4 bits gives back 1.5.
 */
namespace SelleMex.Data.Core {
    public static class FloatFixed {
        public static float ToFloat(int x, int bits) {
            return (float)x / (1 << bits);
        }

        public static int FromFloat(float x, int bits) {
            var shifted = x * (1 << bits);
            return (int)(shifted + (shifted >= 0 ? 0.5f : -0.5f));
        }
    }
}
