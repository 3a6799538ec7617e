/*
 * Acknowledges one input sequence number with the resulting position, a movement-blocked flag and
 * two per-skill bit fields, where bit n stands for skill number n. It is a protobuf contract, with
 * Position kept as two private float members, and it also has a compact hand-written binary form
 * through Encode and Decode, which must read the fields in exactly the order they are written.
 */
using System.IO;
using ProtoBuf;
using SelleMex.Data.Core;

namespace SelleMex.Data
{
    [ProtoContract]
    public struct InputAck
    {
        [ProtoMember(1)]
        public int SeqNr;

        [ProtoMember(3)]
        public bool IsUnableToMove;

        [ProtoMember(4)]
        public int CanCastSkillBitField;

        [ProtoMember(5)]
        float _positionX;

        [ProtoMember(6)]
        float _positionY;

        [ProtoMember(7)]
        public int IsToggledSkillBitField;

        public Vec2 Position
        {
            get { return new Vec2(_positionX, _positionY); }
            set
            {
                _positionX = value.X;
                _positionY = value.Y;
            }
        }

        /// <summary>
        /// Skill 3 maps to bit 1 &lt;&lt; 3 = 8; setting turns that bit on, clearing masks it out,
        /// and the other bits stay unchanged.
        /// </summary>
        public void SetCanCast(int skillNr, bool canCast)
        {
            var bit = 1 << skillNr;
            if (canCast)
                CanCastSkillBitField |= bit;
            else
                CanCastSkillBitField &= ~bit;
        }

        public bool IsToggled(int skillNr)
        {
            var bit = 1 << skillNr;
            return (IsToggledSkillBitField & bit) == bit;
        }

        public void SetIsToggled(int skillNr, bool IsToggled)
        {
            var bit = 1 << skillNr;
            if (IsToggled)
                IsToggledSkillBitField |= bit;
            else
                IsToggledSkillBitField &= ~bit;
        }

        public bool CanCast(int skillNr)
        {
            var bit = 1 << skillNr;
            return (CanCastSkillBitField & bit) == bit;
        }

        public override string ToString()
        {
            return string.Format("[InputAck SeqNr={0} Position={1} IsUnableToMove={2}]", SeqNr, Position, IsUnableToMove);
        }

        public static byte[] Encode(InputAck p)
        {
            using (var ms = PrilaRia.Common.MemoryStreamPool.Instance.GetStream())
            using (var w = new BinaryWriter(ms))
            {
                int flags = 0;
                flags |= p.IsUnableToMove ? 1 : 0;
                // Flag bit 1 records whether a toggled field follows; a value of 0 is dropped,
                // giving 15 bytes instead of 17.
                flags |= ((p.IsToggledSkillBitField > 0) ? 1 : 0) << 1;
                w.Write(p.SeqNr);
                w.Write((byte)flags);
                w.Write(p.Position.X);
                w.Write(p.Position.Y);
                // Only the low 16 bits are written, so just skill numbers 0 to 15 survive Encode
                // and Decode.
                w.Write((short)p.CanCastSkillBitField);
                if (p.IsToggledSkillBitField > 0)
                    w.Write((short)p.IsToggledSkillBitField);
                return ms.ToArray();
            }
        }

        public static InputAck Decode(byte[] buffer)
        {
            using (var ms = new MemoryStream(buffer))
            using (var r = new BinaryReader(ms))
            {
                InputAck p = default(InputAck);
                p.SeqNr = r.ReadInt32();
                var flags = r.ReadByte();
                p.IsUnableToMove = (flags & 1) > 0;
                p.Position = new Vec2(r.ReadSingle(), r.ReadSingle());
                p.CanCastSkillBitField = r.ReadInt16();
                // Without flag bit 1 no bytes remain for this field, so it defaults to 0.
                p.IsToggledSkillBitField = ((flags & 2) > 0) ? r.ReadInt16() : 0;
                return p;
            }
        }
    }
}
