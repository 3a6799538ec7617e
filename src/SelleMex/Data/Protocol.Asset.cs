/*
 * Holds an asset's placement (collision flag, position, rotation and scale) as protobuf-net fields
 * and exposes Vec3 views over them. The horizontal position is serialized as private ints, which
 * the float properties RelPosX and RelPosY convert through Core.FloatFixed with FIXED_FLOAT_BITS;
 * height, rotation and scale stay floats.
 */
using ProtoBuf;

namespace SelleMex.Data
{
    [ProtoContract]
    public class AssetTransformation
    {
        [ProtoMember(4)]
        public bool HasCollision;

        [ProtoMember(5)]
        private int _RelPosX;

        [ProtoMember(6)]
        private int _RelPosY;

        [ProtoMember(7)]
        public float PosHeight;

        [ProtoMember(8)]
        public float RotX;
        [ProtoMember(9)]
        public float RotY;
        [ProtoMember(10)]
        public float RotZ;

        [ProtoMember(11)]
        public float ScaleX;
        [ProtoMember(12)]
        public float ScaleY;
        [ProtoMember(13)]
        public float ScaleZ;

        public global::SelleMex.Data.Core.Vec3 RelativePositionWithHeight
        {
            get { return new global::SelleMex.Data.Core.Vec3(RelPosX, RelPosY, PosHeight); }
            set
            {
                // X and Y go through the fixed-point setters below, while Z is written straight to
                // the float PosHeight.
                RelPosX = value.X;
                RelPosY = value.Y;
                PosHeight = value.Z;
            }
        }

        public global::SelleMex.Data.Core.Vec3 Rotation
        {
            get { return new global::SelleMex.Data.Core.Vec3(RotX, RotY, RotZ); }
            set
            {
                RotX = value.X;
                RotY = value.Y;
                RotZ = value.Z;
            }
        }

        public global::SelleMex.Data.Core.Vec3 Scale
        {
            // Scale is stored minus one, so an object whose fields are all zero reads as scale
            // (1,1,1); setting (2, 1, 0.5) stores 1, 0 and -0.5.
            get { return new global::SelleMex.Data.Core.Vec3(ScaleX+1, ScaleY+1, ScaleZ+1); }
            set
            {
                ScaleX = value.X-1;
                ScaleY = value.Y-1;
                ScaleZ = value.Z-1;
            }
        }

        private const int FIXED_FLOAT_BITS = 10;

        public float RelPosX
        {
            get { return Core.FloatFixed.ToFloat(_RelPosX, FIXED_FLOAT_BITS); }
            set { _RelPosX = Core.FloatFixed.FromFloat(value, FIXED_FLOAT_BITS); }
        }
        public float RelPosY
        {
            get { return Core.FloatFixed.ToFloat(_RelPosY, FIXED_FLOAT_BITS); }
            set { _RelPosY = Core.FloatFixed.FromFloat(value, FIXED_FLOAT_BITS); }
        }
    }
}
