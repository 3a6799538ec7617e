/*
 * Carries one game event as a protobuf message: a single flat class covers every kind listed in
 * GameEventType, and each kind fills only the fields it needs while the rest keep their defaults.
 * Fields marked with ProtoMember go over the wire; the untagged ones (LocalEventPostion,
 * OnlyDeliverToEntityId and the other OnlyDeliverTo and NoDeliveryTo fields) are skipped by
 * protobuf-net and stay in the process that built the event, where they act as delivery filters.
 * Dimension and InterestRange set such filters and return the same instance, so they chain onto a
 * freshly built event.
 */
using System;
using ProtoBuf;
using SelleMex.Data.Core;
using SelleMex.Game.Helpers;

namespace SelleMex.Data
{
    [ProtoContract]
    public class GameEvent
    {
        /// <summary>
        /// protobuf-net writes these by their integer value, which follows declaration order
        /// (START_SKILL is 0, DAMAGE is 1), so inserting or reordering members changes what peers
        /// decode.
        /// </summary>
        public enum GameEventType
        {
            START_SKILL,
            DAMAGE,
            HEAL,
            VFX,
            CLAN_POINTS,
            SLOW,
            GANK,
            INVULNERABLE,
            PULL,
            PUSH,
            DEBUG_SPHERE,
            SOUND_PLAY,
            STUN,
            ENERGY,
            ADD_EFECT,
            REMOVE_EFFECT,
            REMOVE_ALL_EFFECTS,
            FULL_BODY_ANIM_STATE,
            INTERRUPT_SKILL,
            CANCEL_SKILL,
            EXPERIENCE,
            LEVELUP,
            FINISH_SKILL,
            KO_CHARACTER,
            GET_UP_CHARACTER,
            INFO_TEXT,
            MAP_PING_GLOBAL,
            RESPAWN,
            SOUND_STOP,
            KO_HEALTH,
            GET_UP_HEALTH,
            STATIC_HEALTH_UPDATE,
            SHOW_POPUP_TO_ENTITY,
            STATIC_ASSET,
            MAP_PING_LOCAL,
            SYSTEM_MSG_LOCAL,
            ONE_SHOT_ANIMATION,
            CLAN_INVITE,
            TRACKING,
            SYSMSG_TO_ENTITY,
            MOVE_ITEM_OVER_TIME,
            MOVE_ITEM_OVER_TIME_END,
            CLIENT_CALLING,
            OPPORTUNITY_SOLVED,
            RECALL,
            SCHEDULED_EVENTS_UPDATE,
            SCHEDULED_EVENT_ONESHOT_ADD,
            SCHEDULED_EVENT_ONESHOT_REMOVE,
            SHOW_POPUP_WITH_ANSWERS,
            SHOW_VISUAL_GUIDE,
            HIDE_VISUAL_GUIDE,
            POSITION_UPDATE,
            CLIENT_CUSTOM,
            ZERG_NOTIFICATION,
            DEBUG_LINE,
            DEBUG_CUBE,
            WAITING_QUEUE_INFO,
            STATIC_POSITION,
            CLAN_INVALIDATE,
            PARTY_INVITE,
            SOUND_PLAY_2D,
            PARTY_CHAT,
        }

        [ProtoMember(1)]
        public GameEventType Type;

        [ProtoMember(2)]
        public int EntityId; // interested in game event with an specific entity. (no fan-out of each game event)

        [ProtoMember(3)]
        public float Damage;

        [ProtoMember(4)]
        public float Heal;

        /// <summary>
        /// Null means unset and is left out of the message; PositionOrZero reads it as Vec2.Zero.
        /// </summary>
        [ProtoMember(5)]
        public Vec2? Position;

        [ProtoMember(6)]
        public float Radius;

        /// <summary>
        /// Tag numbers are not contiguous (7, 9 and 20 are unused here), so a new field needs a
        /// number not taken by any member in this class.
        /// </summary>
        [ProtoMember(8)]
        public int SkillId;

        [ProtoMember(10)]
        public float Points;

        [ProtoMember(11)]
        public int Flags;

        [ProtoMember(12)]
        public float SlowFactor;

        [ProtoMember(13)]
        public float SlowTime;

        [ProtoMember(14)]
        public float InvulnerableTime;

        [ProtoMember(15)]
        public string Asset;

        [ProtoMember(16)]
        public Col4? Color;

        [ProtoMember(17)]
        public double UntilTime;

        [ProtoMember(18)]
        public string Name;

        [ProtoMember(19)]
        public float Duration;

        [ProtoMember(21)]
        public Vec2? Position2;

        [ProtoMember(22)]
        public float AngleInDeg;

        /// <summary>
        /// No ProtoMember tag, so this and the next field are lost on serialization.
        /// </summary>
        public Vec2? LocalEventPostion;
        public int OnlyDeliverToEntityId;

        [ProtoMember(23)]
        public float Energy;

        [ProtoMember(24)]
        public float Size0;

        [ProtoMember(25)]
        public float Size1;

        [ProtoMember(26)]
        public EffectType Effect;

        [ProtoMember(27)]
        public int Count;

        [ProtoMember(28)]
        public bool Bool;

        [ProtoMember(29)]
        public string Text;

        [ProtoMember(30)]
        public int Context;

        [ProtoMember(31)]
        public int IntCurrent;

        [ProtoMember(32)]
        public int IntMax;

        /// <summary>
        /// Null means no interest radius; InterestRange stores only positive values here.
        /// </summary>
        [ProtoMember(33)]
        public float? LocalEventInterestRadius;

        [ProtoMember(34)]
        public int ClanId;

        [ProtoMember(35)]
        public int ItemContainerIdSrc;

        [ProtoMember(36)]
        public int ItemContainerIdDst;

        [ProtoMember(37)]
        public int ItemId;

        [ProtoMember(38)]
        public int ItemDefinitionId;

        public int OnlyDeliverToClanId;

        public int NoDeliveryToEntityIdOfClanOrParty;

        public int OnlyDeliverToPartyId;

        [ProtoMember(39)]
        public int OtherEntityId;

        /// <summary>
        /// OverwriteList makes deserializing into an existing instance replace the array instead of
        /// appending to it.
        /// </summary>
        [ProtoMember(40, OverwriteList = true)]
        public byte[] Payload;

        [ProtoMember(41)]
        public string Template;

        public bool OnlyDeliverToAdmins;

        public int OnlyDeliverToDimension;

        [ProtoMember(42)]
        public int PartyId;

        [ProtoMember(43)]
        public bool IsInParty;

        public Vec2 PositionOrZero
        {
            get { return Position ?? Vec2.Zero; }
        }

        public Col4 ColorOrBlack
        {
            get { return Color ?? Col4.Black; }
        }

        public Vec2 Position2OrZero
        {
            get { return Position2 ?? Vec2.Zero; }
        }

        public GameEvent Dimension(int dimension)
        {
            // Overwrites any earlier dimension, so the last call wins.
            this.OnlyDeliverToDimension = dimension;
            return this;
        }

        /// <summary>
        /// Looks up the entity's dimension through VisibilityHelper and defers to the int overload.
        /// </summary>
        public GameEvent Dimension(Artemis.Entity e)
        {
            return Dimension(VisibilityHelper.GetDimension(e));
        }

        /// <summary>
        /// A radius of 0 or below clears the limit: InterestRange(5) stores 5, while
        /// InterestRange(0) or InterestRange(-1) stores null.
        /// </summary>
        public GameEvent InterestRange(float radius)
        {
            if (radius > 0)
                this.LocalEventInterestRadius = radius;
            else
                this.LocalEventInterestRadius = null;
            return this;
        }

        public override string ToString()
        {
            return string.Format("GameEvent[Type={0}]", Type);
        }
    }
}
