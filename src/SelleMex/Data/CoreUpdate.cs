/*
 * Holds one entity's per-tick core state (identity, position, facing, speed, movement direction,
 * health, energy, determination and status flags) and sends it over the wire in two ways. One is
 * protobuf-net contract serialization through the attributes; the other is a hand-packed
 * little-endian BinaryWriter format through Encode and Decode. Several values are kept in private
 * integer fields at fixed scales and reached through properties that convert to and from floats,
 * so the raw fields, the wire format and the delta arithmetic all work on the same quantized
 * numbers. DeltaDeflate turns two states into a difference record, and DeltaInflate applies that
 * record to the earlier state to rebuild the later one.
 */
using System;
using System.IO;
using ProtoBuf;
using PrilaRia.Common;
using SelleMex.Data.Core;
using SelleMex.Game.Helpers;
using UnityEngine;

namespace SelleMex.Data
{
    /// <summary>
    /// Changing a ProtoMember number makes data written under the old number deserialize into a
    /// different field or be dropped.
    /// </summary>
    [ProtoContract]
    public struct CoreUpdate
    {
        /// <summary>
        /// Written as a 2-byte short by Encode, and copied rather than differenced by the delta
        /// methods.
        /// </summary>
        [ProtoMember(1)] public short Id;

        /// <summary>
        /// Do not use directly, use LookDirectionInDegree
        /// </summary>
        [ProtoMember(3)] private byte _lookDirectionInDegreeMapped;

        /// <summary>
        /// Do not use directly, use CurrentMaxSpeed
        /// </summary>
        [ProtoMember(4)] private int _currentSpeedFixed;

        /// <summary>
        /// Bit 0 of the packed flag byte in Encode. In a delta record, true means the flag flipped
        /// between the two states.
        /// </summary>
        [ProtoMember(5)] public bool IsUnableToMove;
        /// <summary>
        /// Bit 1 of the packed flag byte. In a delta record, true means the flag flipped.
        /// </summary>
        [ProtoMember(6)] public bool IsDead;

        /// <summary>
        /// Bit count passed to FloatFixed for both movement-direction components. The property,
        /// Encode and Decode all use it, so changing it changes stored and wire values together and
        /// makes previously encoded data read differently.
        /// </summary>
        private const int FIXED_MOVE_DIRECTION_BITS = 9;
        /// <summary>
        /// Written as a 4-byte int and differenced in deltas.
        /// </summary>
        [ProtoMember(8)] public int PositionChangeCounter;
        /// <summary>
        /// Written as a short. Delta sums and differences are cast back to short, so they wrap
        /// within the short range.
        /// </summary>
        [ProtoMember(9)] public Int16 LastRelativeTeleportTickMod;

        /// <summary>
        /// Do not use directly, use Position
        /// </summary>
        [ProtoMember(10)] private float _positionX;

        /// <summary>
        /// Do not use directly, use Position
        /// </summary>
        [ProtoMember(11)] private float _positionY;
        /// <summary>
        /// Do not use directly, use LastMovementDirection
        /// </summary>
        [ProtoMember(12)] private int _lastMovementDirectionX;
        /// <summary>
        /// Do not use directly, use LastMovementDirection
        /// </summary>
        [ProtoMember(13)] private int _lastMovementDirectionY;

        /// <summary>
        /// Encode writes this as 2 bytes unless it is above 30000, in which case it writes 4 bytes
        /// and sets flag bit 5.
        /// </summary>
        [ProtoMember(14)] public int HealthCurrent;
        /// <summary>
        /// This field and the two that follow are written as shorts, so only values within
        /// -32768..32767 decode unchanged.
        /// </summary>
        [ProtoMember(16)] public int HealthReg;
        [ProtoMember(17)] public int EnergyCurrent;
        [ProtoMember(19)] public int EnergyReg;
        /// <summary>
        /// Do not use directly, use DeterminationCurrent
        /// </summary>
        [ProtoMember(20)] private int _DeterminationCurrent;
        /// <summary>
        /// Scale for the determination field, whose int counts hundredths: 12.345 is floored to
        /// 1234 and reads back as 12.34.
        /// </summary>
        private const float DETERMINATION_FACTOR = 100;

        /// <summary>
        /// Bit 2 of the packed flag byte.
        /// </summary>
        [ProtoMember(21)] public bool IsHidden;
        /// <summary>
        /// Only whether this is above zero travels in flag bit 3. When that bit is set, the value
        /// itself follows as one trailing byte, which holds 0–255.
        /// </summary>
        [ProtoMember(22)] public int SecondsUntilDeterminationImmunityEnds;
        /// <summary>
        /// Bit 4 of the packed flag byte.
        /// </summary>
        [ProtoMember(23)] public bool IsCCImmunityActive;

        /// <summary>
        /// Backed by two separate float fields, which protobuf and the delta methods handle axis by
        /// axis.
        /// </summary>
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
        /// Stored in a single byte. Getter and setter convert between the 0–360 degree range and
        /// 0–255 via GameMathHelper.MapInto, and the byte cast drops any fraction, so facing has at
        /// most 256 distinct steps.
        /// </summary>
        public float LookDirectionInDegree
        {
            get { return GameMathHelper.MapInto(_lookDirectionInDegreeMapped, 0, 255, 0, 360); }
            set { _lookDirectionInDegreeMapped = (byte) GameMathHelper.MapInto(value, 0, 360, 0, 255); }
        }

        /// <summary>
        /// Stored as a floored count of 1/512 units. Setting 2.5 stores 1280 and reads back 2.5;
        /// setting 3.7 stores 1894 and reads back 3.69921875. Negative inputs floor downward.
        /// </summary>
        public float CurrentMaxSpeed
        {
            get { return _currentSpeedFixed / 512f; }
            set { _currentSpeedFixed = Mathf.FloorToInt(value * 512); }
        }

        /// <summary>
        /// The int fields hold FloatFixed values at FIXED_MOVE_DIRECTION_BITS, and those ints, not
        /// the floats, are what the delta methods add and subtract.
        /// </summary>
        public Vec2 LastMovementDirection
        {
            get
            {
                return new Vec2(FloatFixed.ToFloat(_lastMovementDirectionX, FIXED_MOVE_DIRECTION_BITS),
                    FloatFixed.ToFloat(_lastMovementDirectionY, FIXED_MOVE_DIRECTION_BITS));
            }
            set
            {
                _lastMovementDirectionX = FloatFixed.FromFloat(value.X, FIXED_MOVE_DIRECTION_BITS);
                _lastMovementDirectionY = FloatFixed.FromFloat(value.Y, FIXED_MOVE_DIRECTION_BITS);
            }
        }

        /// <summary>
        /// The setter floors to hundredths, so reading back can be lower than the value set, never
        /// higher.
        /// </summary>
        public float DeterminationCurrent
        {
            get { return _DeterminationCurrent / DETERMINATION_FACTOR; }
            set { _DeterminationCurrent = Mathf.FloorToInt(value * DETERMINATION_FACTOR); }
        }

        /// <summary>
        /// Returns the point length units from Position along the stored facing, using the
        /// byte-quantized angle rather than any exact angle that was set.
        /// </summary>
        public Vec2 LookAtFromPositionAndDegreeWithLength(float length)
        {
            return Position + Vec2.FromDegAndLen(LookDirectionInDegree, length);
        }

        /// <summary>
        /// Prints only Id, position and speed.
        /// </summary>
        public override string ToString()
        {
            return string.Format("[CoreUpdate Id={0} Pos={1} CurSpeed={2}]", Id, Position, CurrentMaxSpeed);
        }

        /// <summary>
        /// Packs the state in a fixed field order that Decode reads back in the same order, so any
        /// change here needs the matching change there. Without extras the result is 34 bytes: 2
        /// Id, 8 position, 1 facing, 2 speed, 1 flags, 4 direction, 4 counter, 2 teleport tick, 2
        /// health, 6 for regeneration and energy, 2 determination. Health above 30000 adds 2 bytes,
        /// and a positive immunity countdown adds 1.
        /// </summary>
        public static byte[] Encode(CoreUpdate p)
        {
            using(var buffer = MemoryStreamPool.Instance.GetStream())
            using (var c = new BinaryWriter(buffer))
            {
                // Health above 30000 is written as a full int, and bit 5 tells Decode to read 4
                // bytes. For example, 45000 takes 4 bytes and 500 takes 2.
                bool isVeryHigh = p.HealthCurrent > 30000;
                // Flag bits: 0 unable to move, 1 dead, 2 hidden, 3 immunity countdown running, 4
                // CC immunity, 5 wide health.
                int dataOne = 0;
                dataOne |= p.IsUnableToMove ? 1 : 0;
                dataOne |= (p.IsDead ? 1 : 0) << 1;
                dataOne |= (p.IsHidden ? 1 : 0) << 2;
                dataOne |= (p.SecondsUntilDeterminationImmunityEnds>0 ? 1 : 0) << 3;
                dataOne |= (p.IsCCImmunityActive ? 1 : 0) << 4;
                dataOne |= (isVeryHigh ? 1 : 0) << 5;

                c.Write(p.Id);
                // X is written before Y. Decode relies on C#'s left-to-right argument evaluation
                // to read them back in that order.
                c.Write(p.Position.X);
                c.Write(p.Position.Y);
                // Writes the raw byte, so facing needs no second degree conversion.
                c.Write(p._lookDirectionInDegreeMapped);
                // Speed travels at a 1/1000 scale in a short rather than the field's 1/512 scale.
                // It fits only while speed times 1000 stays within the short range; 2.5 is sent as
                // 2500.
                c.Write((short) Mathf.FloorToInt(p.CurrentMaxSpeed * 1000));
                c.Write((byte) dataOne);
                // The fixed-point int from FloatFixed is narrowed to a short for the wire.
                c.Write((short) FloatFixed.FromFloat(p.LastMovementDirection.X, FIXED_MOVE_DIRECTION_BITS));
                c.Write((short) FloatFixed.FromFloat(p.LastMovementDirection.Y, FIXED_MOVE_DIRECTION_BITS));
                c.Write(p.PositionChangeCounter);
                c.Write(p.LastRelativeTeleportTickMod);

                if (isVeryHigh)
                    c.Write(p.HealthCurrent);
                else
                    c.Write((short)p.HealthCurrent);
                c.Write((short) p.HealthReg);
                c.Write((short) p.EnergyCurrent);
                c.Write((short) p.EnergyReg);

                // Determination goes through FloatFixed with 8 bits instead of using the
                // hundredths field. Decode converts it back and rounds to hundredths.
                c.Write((short) FloatFixed.FromFloat(p.DeterminationCurrent, 8));
                // This is the last byte written, and Decode reads it only when flag bit 3 is set.
                if (p.SecondsUntilDeterminationImmunityEnds > 0)
                {
                    c.Write((byte)p.SecondsUntilDeterminationImmunityEnds);
                }

                return buffer.ToArray();
            }
        }

        /// <summary>
        /// Reverses Encode field by field from the start of the buffer. A buffer shorter than its
        /// flags demand makes BinaryReader throw EndOfStreamException.
        /// </summary>
        public static CoreUpdate Decode(byte[] buffer)
        {
            using (var c = new MemoryStream(buffer))
            using (var r = new BinaryReader(c))
            {
                var tmp = default(CoreUpdate);

                tmp.Id = r.ReadInt16();
                tmp.Position = new Vec2(r.ReadSingle(), r.ReadSingle());
                tmp._lookDirectionInDegreeMapped = r.ReadByte();
                // The 1/1000 wire value becomes a float, and the setter re-floors it to the 1/512
                // field scale: 2500 becomes 2.5 and then 1280.
                tmp.CurrentMaxSpeed = r.ReadInt16() / 1000f;
                // The flag byte sits before the direction on the wire, and bit 5 must be known
                // before health is read.
                var dataOne = r.ReadByte();
                tmp.IsUnableToMove = (dataOne & 1) > 0;
                tmp.IsDead = (dataOne & 2) > 0;
                tmp.IsHidden = (dataOne & 4) > 0;
                var isVeryHigh = (dataOne & (1 << 5)) > 0;

                tmp.LastMovementDirection = new Vec2(FloatFixed.ToFloat(r.ReadInt16(), FIXED_MOVE_DIRECTION_BITS),
                    FloatFixed.ToFloat(r.ReadInt16(), FIXED_MOVE_DIRECTION_BITS));
                tmp.PositionChangeCounter = r.ReadInt32();
                tmp.LastRelativeTeleportTickMod = r.ReadInt16();
                if (isVeryHigh)
                    tmp.HealthCurrent = r.ReadInt32();
                else
                    tmp.HealthCurrent = r.ReadInt16();
                tmp.HealthReg = r.ReadInt16();
                tmp.EnergyCurrent = r.ReadInt16();
                tmp.EnergyReg = r.ReadInt16();

                // Rounds rather than floors, so the hundredths value survives the 8-bit
                // fixed-point trip without dropping a step.
                tmp._DeterminationCurrent = Mathf.RoundToInt(FloatFixed.ToFloat(r.ReadInt16(), 8) * DETERMINATION_FACTOR);
                // The trailing byte exists only when bit 3 was set. Otherwise the countdown is 0.
                tmp.SecondsUntilDeterminationImmunityEnds = (dataOne & (1 << 3)) > 0 ? r.ReadByte() : 0;
                tmp.IsCCImmunityActive = (dataOne & (1 << 4)) > 0;

                return tmp;
            }
        }
        
        /// <summary>
        /// Rebuilds a state from the previous state and a DeltaDeflate record. A true flag in the
        /// delta flips the previous flag. Every numeric field is added to its previous value using
        /// the raw stored integers, so quantized values are summed exactly. Id comes from the
        /// delta. For example, health 100 with a delta of -20 gives 80.
        /// </summary>
        public static CoreUpdate DeltaInflate(CoreUpdate lastState, CoreUpdate delta)
        {
            // The byte facing wraps modulo 256: a previous 250 plus a delta of 11 gives 261, which
            // casts to 5.
            return new CoreUpdate()
            {
                // just override
                Id = delta.Id,
                IsDead = (delta.IsDead ? !lastState.IsDead : lastState.IsDead),
                IsUnableToMove = delta.IsUnableToMove ? !lastState.IsUnableToMove : lastState.IsUnableToMove,
                IsHidden = (delta.IsHidden ? !lastState.IsHidden : lastState.IsHidden),
                IsCCImmunityActive = (delta.IsCCImmunityActive ? !lastState.IsCCImmunityActive : lastState.IsCCImmunityActive),

                // difference on various things
                _lookDirectionInDegreeMapped = (byte)(lastState._lookDirectionInDegreeMapped + delta._lookDirectionInDegreeMapped),
                LastRelativeTeleportTickMod = (short)(lastState.LastRelativeTeleportTickMod + delta.LastRelativeTeleportTickMod),
                _currentSpeedFixed = lastState._currentSpeedFixed + delta._currentSpeedFixed,
                PositionChangeCounter = lastState.PositionChangeCounter + delta.PositionChangeCounter,
                _lastMovementDirectionX = lastState._lastMovementDirectionX + delta._lastMovementDirectionX,
                _lastMovementDirectionY = lastState._lastMovementDirectionY + delta._lastMovementDirectionY,
                HealthCurrent = lastState.HealthCurrent + delta.HealthCurrent,
                HealthReg = lastState.HealthReg + delta.HealthReg,
                EnergyCurrent = lastState.EnergyCurrent + delta.EnergyCurrent,
                EnergyReg = lastState.EnergyReg + delta.EnergyReg,
                _DeterminationCurrent = lastState._DeterminationCurrent+ delta._DeterminationCurrent,
                SecondsUntilDeterminationImmunityEnds = lastState.SecondsUntilDeterminationImmunityEnds + delta.SecondsUntilDeterminationImmunityEnds,

                _positionX = lastState._positionX + delta._positionX,
                _positionY = lastState._positionY + delta._positionY
            };
        }

        /// <summary>
        /// Produces the difference record that DeltaInflate consumes. Each flag is true only if it
        /// changed between the states; each numeric field is new minus old on the raw stored
        /// values; Id is taken from the new state. Facing and teleport tick are cast back to byte
        /// and short, so they wrap: facing going from 250 to 5 gives (byte)(-245) = 11.
        /// </summary>
        public static CoreUpdate DeltaDeflate(CoreUpdate oldState, CoreUpdate newState)
        {
            // The returned CoreUpdate holds differences, so its properties such as CurrentMaxSpeed
            // and Position read as changes, not absolute values.
            return new CoreUpdate()
            {
                // just override
                Id = newState.Id,
                IsDead = (newState.IsDead != oldState.IsDead),
                IsUnableToMove = newState.IsUnableToMove != oldState.IsUnableToMove,
                IsHidden = (newState.IsHidden != oldState.IsHidden),
                IsCCImmunityActive = (newState.IsCCImmunityActive != oldState.IsCCImmunityActive),

                // difference on various things
                _lookDirectionInDegreeMapped = (byte)(newState._lookDirectionInDegreeMapped - oldState._lookDirectionInDegreeMapped),
                LastRelativeTeleportTickMod = (short)(newState.LastRelativeTeleportTickMod - oldState.LastRelativeTeleportTickMod),
                _currentSpeedFixed = newState._currentSpeedFixed - oldState._currentSpeedFixed,
                PositionChangeCounter = newState.PositionChangeCounter - oldState.PositionChangeCounter,
                _lastMovementDirectionX = newState._lastMovementDirectionX - oldState._lastMovementDirectionX,
                _lastMovementDirectionY = newState._lastMovementDirectionY - oldState._lastMovementDirectionY,
                HealthCurrent = newState.HealthCurrent - oldState.HealthCurrent,
                HealthReg = newState.HealthReg - oldState.HealthReg,
                EnergyCurrent = newState.EnergyCurrent - oldState.EnergyCurrent,
                EnergyReg = newState.EnergyReg - oldState.EnergyReg,
                _DeterminationCurrent = newState._DeterminationCurrent - oldState._DeterminationCurrent,
                SecondsUntilDeterminationImmunityEnds = newState.SecondsUntilDeterminationImmunityEnds - oldState.SecondsUntilDeterminationImmunityEnds,

                _positionX = newState._positionX - oldState._positionX,
                _positionY = newState._positionY - oldState._positionY
            };
        }
    }
}
