/*
 * Pooled, protobuf-serialized component holding the movement, casting and look-at settings,
 * targets and timers of an AI-driven entity. Tagged fields persist, while
 * MovementPathCurrentIndex, the graph path and its background path job carry no tag and live in
 * memory only. After the entity is built from an INI section, CreatePostProcess may replace the
 * character's skill belt. When the section asks for every skill, it reads the skill definitions
 * that were stored earlier on the shared blackboard.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ProtoBuf;
using Artemis.Attributes;
using SelleMex.Data.Map;
using static SelleMex.Utils.BackgroundJob;
using SelleMex.Data.Core;

[ProtoContract]
[ArtemisComponentPool(InitialSize = 5, IsResizable = true, ResizeSize = 20, IsSupportMultiThread = false)]
public class ACAiControlled : ComponentSerializable
{
    [ProtoMember(1)]
    public Vec2 MovementTargetPosition;

    public enum AiMovementType
    {
        AI_MOVE_IDLE,
        AI_MOVE_AREA,
        AI_MOVE_PATH,
        AI_MOVE_INRANGE,
        AI_MOVE_POSITION,
        AI_MOVE_SPHERE,
        AI_MOVE_GRAPH,
        AI_MOVE_AREA_TYPE,
    }

    public enum AiCastType
    {
        AI_CAST_IDLE,
        AI_CAST_INRANGE,
        AI_CAST_INRANGE_ONE,
    }

    public enum LookAtModeType
    {
        LOOK_MOVEMENT,
        LOOK_CAST_TARGET_POSITION,
        LOOK_CAST_TARGET_ENTITY,
    }

    [ProtoMember(4)]
    public Vec2 AreaCenter;

    [ProtoMember(5)]
    public float AreaRadius;

    [ProtoMember(6)]
    public int PathLastIndex;

    [ProtoMember(7)]
    public Vec2 PathLastPoint;

    [ProtoMember(8)]
    public double TimeNextActionMovement;

    [ProtoMember(9)]
    public double TimeNextActionCast;

    [ProtoMember(10)]
    public AiMovementType MovementType;

    [ProtoMember(11)]
    public AiCastType CastType;

    [ProtoMember(12)]
    public float TimeoutThinkDefault = 3;

    [ProtoMember(13)]
    public string MovementArea;

    [ProtoMember(14)]
    public string MovementPath;

    [ProtoMember(15)]
    public LookAtModeType LookAtMode;

    [ProtoMember(16)]
    public long MovementTargetEntityUniqueId;

    [ProtoMember(17)]
    public float MovementInRange;

    [ProtoMember(18)]
    public long CastTargetEntityUniqueId;

    [ProtoMember(19)]
    public Vec2 CastTargetPosition;

    [ProtoMember(20)]
    public float CastRange;

    /// <summary>
    /// OverwriteList makes protobuf-net replace a list already present on the instance during
    /// deserialization rather than appending the stored ids to it.
    /// </summary>
    [ProtoMember(21, OverwriteList = true)]
    public List<int> CastPrioSkillIds;

    /// <summary>
    /// Has no ProtoMember tag, so it is not persisted; the initializer sets it to -1 on every new
    /// instance.
    /// </summary>
    public int MovementPathCurrentIndex = -1;

    [ProtoMember(22)]
    public float MovementJitter = 1;

    [ProtoMember(23)]
    public float CastJitter = 1;

    [ProtoMember(24)]
    public float TimeoutThinkDefaultJitter = 1;

    [ProtoMember(25)]
    public Vec2 CastAtOffset;

    [ProtoMember(26)]
    public float MovementJitterAddInvisTarget = 3;

    [ProtoMember(27)]
    public float CastJitterAddInvisTarget = 3;

    [ProtoMember(28)]
    public int AutojoinClanId;

    [ProtoMember(29)]
    public bool DontAutoDeleteThisFromAi;

    [ProtoMember(30)]
    public float TimeoutThinkDefaultMeeleTarget = 3;

    [ProtoMember(31)]
    public float TimeoutThinkDefaultMeeleTargetRange = 4;

    /// <summary>
    /// Runtime-only graph path and the background job that produces it; neither is tagged, so both
    /// are lost on serialization.
    /// </summary>
    public MapPath tmpGraphPath;
    public Job<MapPath> tmpJobGraphPath;

    [ProtoMember(32)]
    public string MovementAreaType;

    [ProtoMember(33)]
    public bool IsInactiveIfNoPlayerIsAround;

    //======================= Post Creation =====================

    public void CreatePostProcess(Artemis.EntityWorld world, Artemis.Entity e, ACAiControlled aic, IniParser.Model.SectionData section)
    {
        // Without an InitialSkillIds key the skill belt is left exactly as it was.
        if (section.Keys.ContainsKey("InitialSkillIds"))
        {
            String initialSkillIdsStr = section.Keys["InitialSkillIds"];
            Int32[] initialSkillIds = new Int32[0];

            // A value of "*", with surrounding spaces allowed, selects every skill definition id;
            // any other value, including an empty one, goes to the integer splitter instead.
            if (!String.IsNullOrEmpty(initialSkillIdsStr) && initialSkillIdsStr.Trim() == "*")
            {
                // Reads the static blackboard shared by entity systems, so skill definitions must
                // already be stored there when this runs.
                initialSkillIds = BlackBoardExtension.GetSkillDefinitions(Artemis.System.EntitySystem.BlackBoard).Definitions.Select(it => it.Id).ToArray();
            }
            else
            {
                initialSkillIds = SelleMex.Game.Helpers.StringUtil.CannonicalSplitToInt(initialSkillIdsStr);
            }

            // Needs an ACCharacter component on the entity and overwrites its whole SkillBelt with
            // a belt built from exactly the resolved ids.
            e.GetComponent<ACCharacter>().SkillBelt = SelleMex.Data.SkillBelt.CreateWithIds(initialSkillIds);
        }
    }

    public override string ToString()
    {
        return String.Format("ACAiControlled[MovementType={0} CastType={1} LookAtMode={2} Path={3} Area={4} MoveInRange={5} CastRange={6}]",
            MovementType, CastType, LookAtMode, MovementPath, MovementArea, MovementInRange, CastRange);
    }
}
