/*
 * Declares the event bus delegate shapes, the event name enums and an entity factory contract.
 * EventBusCallback takes zero to three arguments, and EventBusIdCallback takes the same arguments
 * with a leading int id. The generic parameters are marked in, so a callback that accepts a base
 * type can be assigned where a more derived argument type is expected.
 */
using Artemis;
using Artemis.Attributes;
using Artemis.System;
using SelleMex.Counter;
using SelleMex.Data.Core;

namespace SelleMex.Game
{
    /// <summary>
    /// C# treats generic arity as part of a type's identity, so each of these four same-named
    /// delegates is a distinct type.
    /// </summary>
    public delegate void EventBusCallback();

    public delegate void EventBusCallback<in T0>(T0 arg0);

    public delegate void EventBusCallback<in T0, in T1>(T0 arg0, T1 arg1);

    public delegate void EventBusCallback<in T0, in T1, in T2>(T0 arg0, T1 arg1, T2 arg2);

    /// <summary>
    /// Members take implicit values from 0 in listed order. Inserting a member in the middle shifts
    /// every later value, while appending at the end keeps existing values stable.
    /// </summary>
    public enum EventBusEvent
    {
        CHARACTER_DIES,
        CHARACTER_RESURRECTS,
        TELEPORT,

        GAME_EVENT,
        CHAT_CMD,
        SEND_GLOBAL_CHAT,

        ENTITY_OFFLINE_PRE,
        ENTITY_ONLINE_POST,

        PEER_ENTER,
        PEER_LEAVE,

        MAP_MARKER_CREATE,
        MAP_MARKER_UPDATE,
        MAP_MARKER_DESTROY,
        NOTIFY_CHANGE_ANY_COMPONENT,

        HEALTH_DIES,
        HEALTH_RESURRECTS,

        STATISTICS_CHARACTER_INC,
        STATISTICS_CLAN_INC,
        STATISTICS_CHARACTER_SET,
        STATISTICS_CLAN_SET,

        CHARACTER_ENTER,
        CHARACTER_LEAVE,

        GAMESERVICE_OPEN_CONTAINER,

        EFFECTS_REMOVE,

        NOTIFY_CHANGE_BODY_TO_SELF,
        NOTIFY_CHANGE_BODY_TO_OTHERS,
        SCRIPT_EVENT,
        CANCEL_MOVE_ITEM_ACTIONS,
        NOTIFY_CLAN_JOIN,
        NOTIFY_CLAN_LEAVE,
        OPPORTUNITY_SOLVED,
        SEND_LOCAL_CHAT,
        TRACKING_INCREMENT,
        TRACKING_DECREMENT,
        TRACKING_TIMING,
        TRACKING_SET,
        TRACK_OPEN_CONTAINER,
        TRACK_CLOSE_CONTAINER,
        ENTERS_DIMENSION,
        CHALLENGE_TRACKING_INCREMENT,
        TIMEWARP,
        LOG4NET_EVENT,
        CLEAR_CACHES,
        CHARACTER_ENTERS_WORLD,
        CHARACTER_LEAVES_WORLD,
        GAMESERVICE_TRIGGER_ITEM_MOVE_ON_CLIENT,
        RELOAD,
    }

    public delegate void EventBusIdCallback(int id);

    public delegate void EventBusIdCallback<in T0>(int id, T0 arg0);

    public delegate void EventBusIdCallback<in T0, in T1>(int id, T0 arg0, T1 arg1);

    public delegate void EventBusIdCallback<in T0, in T1, in T2>(int id, T0 arg0, T1 arg1, T2 arg2);

    /// <summary>
    /// With implicit numbering, ITEM_CONTAINER_DIES is 0 and ITEM_CONTAINER_ENFORCE_CLOSE is 6.
    /// Inserting a member here shifts later values in the same way as in EventBusEvent.
    /// </summary>
    public enum EventBusIdEvent
    {
        ITEM_CONTAINER_DIES,
        ITEM_CONTAINER_ADD_ITEM,
        ITEM_CONTAINER_REMOVE_ITEM,
        ITEM_CONTAINER_UPDATE_ITEM,
        CLAN_JOIN,
        CLAN_LEAVE,
        ITEM_CONTAINER_ENFORCE_CLOSE
    }

     /// <summary>
     /// templateArgs is a params array, so callers can pass any number of extra arguments. Passing
     /// none gives an empty array.
     /// </summary>
     public interface IEntityFactory
    {
        /**
         * This has to use the IEntitySetup
         */
        Entity CreateFromTemplate(EntityWorld entityWorld, string template, params object[] templateArgs);
    }
}
