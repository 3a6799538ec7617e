/*
 * Each update, sets VisibilityGroup for every entity with ACCharacter and ACFarseer from the
 * ground type at its position, or to 0 when no ground applies. The map is fetched once in
 * LoadContent, which must run before Process reads it.
 */
using Artemis;
using Artemis.Attributes;
using Artemis.Manager;
using Artemis.System;
using Assets.Code.Common;
using log4net;
using SelleMex.Data.Core;
using SelleMex.Data.Map;
using SelleMex.Game.Constants;
using SelleMex.Game.Helpers;

namespace Assets.Code.GameControlers.Diplomacy.ArtemisSystemProcessing
{
    [ArtemisEntitySystem(ExecutionType = ExecutionType.Synchronous, GameLoopType = GameLoopType.Update, Layer = (int)SystemLayers.Layer1)]
    public class ASCharacterVisibility : EntityProcessingSystem
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ASCharacterVisibility));

        Map map;
        Profiler profiler = new Profiler((int)SystemLayers.Layer1, "ASCharacterVisibility", BlackBoard.GetTracking());

        public ASCharacterVisibility()
            : base(Aspect.All(typeof(ACCharacter), typeof(ACFarseer)))
        {
        }

        public override void LoadContent()
        {
            if (log.IsDebugEnabled) { log.Debug("ASCharacterVisibility"); }
            map = BlackBoard.GetMap();
        }

        protected override void Begin()
        {
            profiler.Begin(null);
        }

        protected override void End()
        {
            profiler.End();
        }

        public override void Process(Entity entity)
        {
            var character = entity.GetComponent<ACCharacter>();
            var position = PositionHelper.GetPosition(entity);

            // Stays 0 when the map has no zones, no zone is found, the zone has no ground, or the
            // position lies outside the zone's AABB.
            int targetVisibilityGroup = 0;

            if (map.Zones != null)
            {
                var mapZone = map.GetZoneQuick(position);
                // The AABB test ensures the point lies inside the returned zone before its ground
                // is sampled.
                if (mapZone != null && mapZone.Ground != null && mapZone.AABB.Contains(position))
                {
                    targetVisibilityGroup = mapZone.GetGroundTypeAt(position).VisibilityGroup;
                }
            }

            // Assigned on every call, so a character that leaves ground is reset to 0 rather than
            // keeping its old group.
            character.VisibilityGroup = targetVisibilityGroup;
        }
    }
}
