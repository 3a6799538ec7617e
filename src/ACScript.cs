/*
 * Scripting component that names callbacks for spawn, tick, interaction, item, damage and body
 * events and keeps a persistent script Context. After creation, CreatePostProcess fills Context
 * from three initial maps that carry no ProtoMember, so their values are serialized only through
 * Context. NextTickTime derives the next tick from LastTickTime and TimeoutTick.
 * MyPriorityQueueNode is a PriorityQueueNode subclass that bundles entity, script and uid.
 */
using System.Collections.Generic;
using ProtoBuf;
using Artemis;
using Artemis.Attributes;
using System;
using SelleMex.Data.Scripting;
using SelleMex.Game.Skills;
using SelleMex.Utils;
using log4net;
using Priority_Queue;
using SelleMex.Data.Skill;

[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACScript : ComponentSerializable 
{
	[ProtoMember(1)]
	public string CallbackSpawn;
	[ProtoMember(2)]
	public string CallbackDespawn;
	[ProtoMember(3)]
	public string CallbackTick;
	[ProtoMember(4)]
	public float TimeoutTick;
	[ProtoMember(5)]
	public double LastTickTime;
	[ProtoMember(6)]
	public SelleMex.Data.Scripting.Context Context;
	[ProtoMember(7)]
	public string CallbackGetInteraction;
	[ProtoMember(8)]
	public string CallbackDoInteraction;
	[ProtoMember(9)]
	public string CallbackCheckMoveItem;
	[ProtoMember(10)]
	public string CallbackOnMoveItem;
	[ProtoMember(12)]
	public string CallbackOnDamage;
	[ProtoMember(13)]
	public string CallbackOnDead;
	[ProtoMember(14)]
	public string CallbackOnGettingUp;
	/// <summary>
	/// These three maps are not serialized; CreatePostProcess copies them into Context.
	/// </summary>
	public Dictionary<string, string> InitialContextStringMap;
	public Dictionary<string, float> InitialContextFloatMap;
	public Dictionary<string, string> InitialContextTableMap;
	[ProtoMember(15)]
	public string CallbackCheckCanUseItemCommand;
	[ProtoMember(16)]
	public bool IsInteractionCallbacksRunningPriorContainer = false;
	[ProtoMember(17)]
	public string CallbackOnDamageWhileSafeContainerIsOpen;
	[ProtoMember(18)]
	public bool IsTickerDisabled = false;
	[ProtoMember(19)]
	public string CallbackSpawnLater;
	[ProtoMember(20)]
	public string CallbackEntityContextCommand;
	[ProtoMember(21)]
	public string CallbackOnPeerEntersBody;
	[ProtoMember(22)]
	public float TimeoutTickRandomAdd;
	[ProtoMember(23)]
	public string CallbackOnPeerLeavesBody;
	[ProtoMember(24)]
	public string CallbackOnTakingOffline;

	/// <summary>
	/// Tracking the popup animation start time and the context, so the clients can replay these animations.
	/// </summary>
	[ProtoMember(25, OverwriteList = true)]
	public Dictionary<string, ScriptPopupAndContext> IdActivePopupMap;

    // This is a not-so-nice way to cache the Priority queue node on the persistent level.
    // See ScriptEngine for explanation of what's going on.
    public MyPriorityQueueNode tmpOnTickPrioQueueNode;

    /// <summary>
    /// Creates Context if it is missing, then sets tables, then strings, then floats. A key found
    /// in more than one map keeps the value written last, so a float overrides a string, which
    /// overrides a table. The world, e, scr and section parameters are not read here.
    /// </summary>
    public void CreatePostProcess(EntityWorld world, Entity e, ACScript scr, IniParser.Model.SectionData section)
	{
		if(Context == null) {
			Context = new SelleMex.Data.Scripting.Context();
		}
		if(InitialContextTableMap != null) {
			foreach(var kv in InitialContextTableMap){
				Context.Set(kv.Key, ScriptEngineContext.ParseTableFromLuaString(kv.Value));
			}
		}
		if(InitialContextStringMap != null) {
			foreach(var kv in InitialContextStringMap) {
				Context.Set(kv.Key, Value.String(kv.Value));
			}
		}
		if(InitialContextFloatMap != null) {
			foreach(var kv in InitialContextFloatMap) {
				Context.Set(kv.Key, Value.Float(kv.Value));
			}
		}
	}
    public override string ToString()
    {
        return string.Format("ACScript[CallbackSpawn={0} CallbackDespawn={1} CallbackTick={2}/{3} Context={4}]", CallbackSpawn, CallbackDespawn, CallbackTick, TimeoutTick, Context);
    }
    /// <summary>
    /// With LastTickTime 100 and TimeoutTick 2.5 this gives 102.5; TimeoutTickRandomAdd is not
    /// added here.
    /// </summary>
    public double NextTickTime {
		get { 
			return LastTickTime + TimeoutTick;
		}
    }

    /// <summary>
    /// The constructor reads UniqueId once and stores it as a long, so EntityUid keeps that value
    /// without going through Entity.
    /// </summary>
    public class MyPriorityQueueNode : PriorityQueueNode
    {
        public ACScript Script;
        public Entity Entity;
        public long EntityUid;

        public MyPriorityQueueNode(Entity entity, ACScript script) {
            Entity = entity;
            Script = script;
            EntityUid = entity.UniqueId;
        }
    }
}
