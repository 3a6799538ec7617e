/*
 * Describes one effect: its type, the time it stops being active, a strength factor, a trigger
 * name, an owning skill instance id, an ends-on-cast flag and an extra parameter. Effects keeps a
 * list of these.
 */
using ProtoBuf;

namespace SelleMex.Data
{
    [ProtoContract]
    public struct Effect
    {
        [ProtoMember(1)] public EffectType Type;
        [ProtoMember(2)] public double ActiveUntilTime;
        [ProtoMember(3)] public float Factor;
        [ProtoMember(5)] public string OnTriggered;
        [ProtoMember(6)] public int SkillInstanceId;
        [ProtoMember(7)] public bool EndsOnCast;
        [ProtoMember(8)] public int Param;

        public override string ToString()
        {
            return string.Format("[Effect Type={0} ActiveUntilTime={1} Param={2}]", Type, ActiveUntilTime, Param);
        }
    }
}
