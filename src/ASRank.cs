/*
 * Every 60 seconds, this system scores each ranked player on playtime, equipment tiers, spent
 * skill points and a kill/death measure, then sorts the scores and gives each player a position
 * and a rank tier. Begin resets the shared rankings list and adds offline entities that logged in
 * recently. Process adds each entity matched by the aspect. End normalizes, weights and sorts the
 * entries, then writes the results into the rank components. All three steps share the rankings
 * list and must run in that order within one pass.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Artemis;
using Artemis.Attributes;
using Artemis.Manager;
using Artemis.System;
using log4net;
using SelleMex.Data;

[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, ExecutionType = ExecutionType.Synchronous, Layer = 1)]
public class ASRank : IntervalEntityProcessingSystem {
    private static readonly ILog log = LogManager.GetLogger(typeof(ASRank));

    /// <summary>
    /// Seconds between ranking passes, passed to the interval base class.
    /// </summary>
    private const int IntervalInSeconds = 60;

    private SelleMex.Data.WorldRuntime world;
    private SelleMex.Data.Balancing balancing;
    private ASStatistics statistics;


    private Assets.Code.Common.Profiler profiler = new Assets.Code.Common.Profiler(1, "ASRank", BlackBoardExtension.GetTracking(EntitySystem.BlackBoard));


    /// <summary>
    /// Holds one player's raw ranking inputs plus the computed Total. It is a struct, so list
    /// elements are copies and must be written back after they change.
    /// </summary>
    private struct Entry {
        public long EntityUid;
        public float PlaytimeInH;
        public float Equipment;
        public float SkillPoints;
        public float KillDeaths;
        public bool IsForceC;
        public float Total;
        public override string ToString() {
            return string.Format("{0} | pt {1:0.00} eq {2:0.00} sp {3:0.00} kd {4:0.00} -> {5:0.00}", EntityUid, PlaytimeInH, Equipment, SkillPoints, KillDeaths, Total);
        }
    }

    /// <summary>
    /// Filled anew on each pass by Begin and Process and read by End.
    /// </summary>
    private List<Entry> rankings = new List<Entry>();

    public ASRank() : base(TimeSpan.FromSeconds(IntervalInSeconds), Aspect.All(typeof(ACRank), typeof(ACAccount), typeof(ACCharacter), typeof(ACGear))) {

    }

    protected override void Begin() {
        if (log.IsDebugEnabled) log.DebugFormat("------- rank begin ------------");
        profiler.Begin();

        world = BlackBoard.GetWorld();
        balancing = BlackBoard.GetBalancing();
        statistics = world.EntityWorld.SystemManager.GetSystem<ASStatistics>();
        rankings.Clear();

        // When ranking is off the list stays empty, and Process and End also return early.
        if (!balancing.IsRankingSystemActive) {
            return;
        }

        foreach (var it in world.EntitiesOffline) {
            var acc = it.Value.GetComponent<ACAccount>();
            var gea = it.Value.GetComponent<ACGear>();
            var cha = it.Value.GetComponent<ACCharacter>();
            // An offline entity needs all three components and a last login within
            // RankingIgnoreOfflinePlayersTimeout of now, measured in the units of
            // TimeUtils.UnixTimestamp.
            if (acc != null && gea != null && cha != null && TimeUtils.UnixTimestamp() - acc.LastCharacterLoginUnixTime < balancing.RankingIgnoreOfflinePlayersTimeout) {
                AddEntity(it.Key, acc, gea, cha);
            }
        }
    }

    protected override void End() {
        if (!balancing.IsRankingSystemActive) {
            return;
        }

        // With zero or one entry, no rank component is changed in this pass.
        if (rankings.Count > 1) {
            if (log.IsDebugEnabled) log.DebugFormat("find max");

            // Each maximum starts from the first entry and then scans the rest.
            var playtimeMax = rankings[0].PlaytimeInH;
            var equipmentMax = rankings[0].Equipment;
            var skillPointsMax = rankings[0].SkillPoints;
            var killDeathsMax = rankings[0].KillDeaths;
            for (var i = 1; i < rankings.Count; ++i) {
                var it = rankings[i];
                playtimeMax = Math.Max(playtimeMax, it.PlaytimeInH);
                equipmentMax = Math.Max(equipmentMax, it.Equipment);
                skillPointsMax = Math.Max(skillPointsMax, it.SkillPoints);
                killDeathsMax = Math.Max(killDeathsMax, it.KillDeaths);
            }

            // Total is divided by the average of the four weights. With non-negative weights each
            // weighted term is at most its weight, so Total stays on a 0 to 1 scale whatever the
            // weights' overall size.
            var meanWeight = (balancing.RankingEquipmentWeight + balancing.RankingKillDeathsWeight + balancing.RankingSkillPointsWeight + balancing.RankingPlaytimeWeight) / 4;

            if (log.IsDebugEnabled) log.DebugFormat("max | pt {0:0.00} eq {1:0.00} sp {2:0.00} kd {3:0.00} | {4:0.00}", playtimeMax, equipmentMax, skillPointsMax, killDeathsMax, meanWeight);
            for (var i = 0; i < rankings.Count; ++i) {
                var it = rankings[i];

                // Math.Max(1, ...) keeps the divisor at least 1, so an all-zero column scores 0
                // instead of dividing by zero, and maxima below 1 are not scaled up. With all
                // weights 1, an entry at the playtime max, half the equipment max, no skill points
                // and the top kill/death value gets (1 + 0.5 + 0 + 1) / 4 / 1 = 0.625.
                var playtime = it.PlaytimeInH / Math.Max(1, playtimeMax) * balancing.RankingPlaytimeWeight;
                var equipment = it.Equipment / Math.Max(1, equipmentMax) * balancing.RankingEquipmentWeight;
                var skillPoints = it.SkillPoints / Math.Max(1, skillPointsMax) * balancing.RankingSkillPointsWeight;
                var killdeaths = it.KillDeaths / Math.Max(1, killDeathsMax) * balancing.RankingKillDeathsWeight;

                it.Total = (playtime + equipment + skillPoints + killdeaths) / 4 / meanWeight;
                // Writes back the modified struct copy; without this, Total in the list would stay
                // 0.
                rankings[i] = it;
            }
            // Sorts descending by Total, so index 0 holds the highest score.
            rankings.Sort((a, b) => a.Total > b.Total ? -1 : (a.Total == b.Total) ? 0 : 1);

            if (log.IsDebugEnabled) log.DebugFormat("rankings");
            for (var i = 0; i < rankings.Count; ++i) {
                var it = rankings[i];
                try {
                    var rank = world.FindEntityComponent<ACRank>(true, true, it.EntityUid);
                    // RelativeRank is the index over the count, so it is 0 for the best and always
                    // below 1; with 10 entries, index 3 gives 0.3.
                    rank.RelativeRank = (float)i / rankings.Count;
                    rank.AbsoluteRank = i;
                    // Thresholds are tested from APP downward, so they are expected to ascend. The
                    // comparison is inclusive: at RelativeRank 0.3, with an APP threshold of 0.1
                    // and an AP threshold of 0.3, the player gets RANK_AP.
                    if (rank.RelativeRank <= balancing.RankingThresholdApp) {
                        rank.Rank = ACRank.RankType.RANK_APP;
                    }
                    else if (rank.RelativeRank <= balancing.RankingThresholdAp) {
                        rank.Rank = ACRank.RankType.RANK_AP;
                    }
                    else if (rank.RelativeRank <= balancing.RankingThresholdA) {
                        rank.Rank = ACRank.RankType.RANK_A;
                    }
                    else if (rank.RelativeRank <= balancing.RankingThresholdB) {
                        rank.Rank = ACRank.RankType.RANK_B;
                    }
                    else {
                        rank.Rank = ACRank.RankType.RANK_C;
                    }
                    rank.IsForceC = it.IsForceC;
                    // Players under the playtime threshold keep their computed positions but
                    // always get RANK_C.
                    if (rank.IsForceC) {
                        rank.Rank = ACRank.RankType.RANK_C;
                    }
                    if (log.IsDebugEnabled) log.DebugFormat("{0} {1} {2}", i, rank.Rank, it);
                }
                catch  {
                    if (log.IsWarnEnabled) log.WarnFormat("failed to get rank component on {0}", it.EntityUid);
                }
            }
        }

        if (log.IsDebugEnabled) log.DebugFormat("------- rank end ------------");
        profiler.End();
    }

    public override void LoadContent() {
        if (log.IsDebugEnabled) log.Debug("RANK");
    }

    /// <summary>
    /// Adds the entity's entry to this pass's list and notifies BodyChangeHelper for it; ranks are
    /// written later, in End.
    /// </summary>
    public override void Process(Entity entity) {
        if (!balancing.IsRankingSystemActive) {
            return;
        }

        var acc = entity.GetComponent<ACAccount>();
        var gea = entity.GetComponent<ACGear>();
        var cha = entity.GetComponent<ACCharacter>();
        AddEntity(entity.UniqueId, acc, gea, cha);
        SelleMex.Game.Helpers.BodyChangeHelper.Notify(world.EntityWorld, entity.UniqueId);
    }

    /// <summary>
    /// Builds one Entry from the components and cached statistics and appends it. Begin calls it
    /// for offline players and Process calls it for matched entities.
    /// </summary>
    private void AddEntity(long entityUid, ACAccount acc, ACGear gea, ACCharacter cha) {
        int spSpent = 0;
        if (cha.SkillBelt != null && cha.SkillBelt.Skills != null) {
            spSpent = cha.SkillBelt.Skills.Sum(it => it.SkillPointsSpent);
        }
        
        // Missing statistics default to 0.
        var kills = statistics.GetCharacterValueCached(entityUid, "kills", 0.0f);
        var deaths = statistics.GetCharacterValueCached(entityUid, "deaths", 0.0f);

        // Dividing seconds by 3600 gives hours, so 7200 becomes 2.0. KillDeaths multiplies the
        // kill ratio by the square root of total fights, so 10 kills and 5 deaths give 10 / 5 *
        // sqrt(15) ≈ 7.75. Deaths are floored at 1, so no kills and no deaths give 0.
        rankings.Add(new Entry {
            EntityUid = entityUid,
            PlaytimeInH = (float)acc.PlaytimeTotal / 3600.0f,
            Equipment = gea.WeaponTier + gea.ArmorTier,
            SkillPoints = spSpent,
            KillDeaths = (float)(kills / Math.Max(deaths, 1.0f) * Math.Sqrt(kills + deaths)),
            IsForceC = acc.PlaytimeTotal < balancing.PlaytimeThresholdToForceC
        });
         
        if (log.IsDebugEnabled) log.Debug(rankings[rankings.Count - 1]);
    }
}
