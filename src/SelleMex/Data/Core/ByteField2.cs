/*
 * Holds a Width by Height grid of bytes in one row-major array, serialized through protobuf-net
 * members 1 to 4. Reads outside the grid return OutOfFieldData instead of throwing, and writes
 * outside it are dropped and reported as false.
 */
using ProtoBuf;

namespace SelleMex.Data.Core {
    [ProtoContract]
    public class ByteField2 {

        [ProtoMember(1)] public int Width;
        [ProtoMember(2)] public int Height;
        [ProtoMember(3)] public byte[] Data;
        // return value if outside of field
        [ProtoMember(4)] public byte OutOfFieldData;

        /// <summary>
        /// Leaves Data null and both sizes zero; the fields must be filled, for example by
        /// deserialization, before SetAll is used.
        /// </summary>
        public ByteField2() { }

        public ByteField2(int width, int height, byte outOfFieldData) {
            Width = width;
            Height = height;
            Data = new byte[width * height];
            OutOfFieldData = outOfFieldData;
        }

        public byte GetAt(int x, int y) {
            if (x < 0 || y < 0 || x >= Width || y >= Height) return OutOfFieldData;
            // Row-major: in a 4-wide field, cell (2,1) is index 1*4+2 = 6.
            int index = y * Width + x;
            return Data[index];
        }

        // true if was in field and was changed, false otherwise
        public bool SetAt(int x, int y, byte val) {
            if (x < 0 || y < 0 || x >= Width || y >= Height) return false;
            int index = y * Width + x;
            Data[index] = val;
            return true;
        }

        public bool IsInside(int x, int y) {
            if (x < 0 || y < 0 || x >= Width || y >= Height) return false;
            return true;
        }

        public void SetAll(byte val) {
            for(int i = 0; i < Data.Length; i++) {
                Data[i] = val;
            }
        }

        public override string ToString() {
            return string.Format("ByteField2[Width={0} Height={1}]", Width, Height);
        }

    }
}
