/*
 * Finds free spots, reads and writes entity positions and radii, and teleports entities. Position
 * and radius lookups check the same components in the same order (physics body, ray, mob spawn,
 * trigger, plain position), so the first component present supplies both values. A teleport, by
 * contrast, writes the new point into every one of those components the entity has. The free-spot
 * searches sample random points around a centre and test them with the physics wrapper's queries.
 * Teleporting can push overlapping characters aside by teleporting them too, one level deep.
 */
using System.Linq;
using Artemis;
using log4net;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Game.Spatial;
using UnityEngine;

namespace SelleMex.Game.Helpers
{
    public static class PositionHelper
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(PositionHelper));
        /// <summary>
        /// Teleport targets get a random offset of up to this amount on each axis unless the caller
        /// turns it off; TeleportToPosition explains why a nonzero offset matters to its push-away
        /// step.
        /// </summary>
        private const float RANDOM_TELEPORT_PHYSIC_NON_SUICIDE_RANGE = 0.0001f;

        /// <summary>
        /// Samples up to maxTries random points within scanRadius of pos. It returns the first
        /// point where the physics query finds nothing within requiredSpaceRadius in the given
        /// dimension and the static grid also reports the circle free. On failure freePos is pos
        /// itself and the result is false, so callers must check the return value. A maxTries of 0
        /// fails at once.
        /// </summary>
        public static bool TryToGetFreePositionRandom(ASFarseer fs, Vec2 pos, float scanRadius, float requiredSpaceRadius,
                                                      int maxTries, out Vec2 freePos, int dimension)
        {
            for (var i = 0; i < maxTries; i++)
            {
                var rand = new Vec2(Random.Range(-1f, 1f), Random.Range(-1f, 1f));
                // The distance from pos is Random.value * scanRadius, which is uniform along the
                // radius, so samples lie denser near pos than at the rim. Example: pos (10,10),
                // scanRadius 4, direction (0.6,0.8) and Random.value 0.5 give (11.2,11.6). A zero
                // random vector normalizes to zero, so that try tests pos itself.
                rand = pos + rand.NormalizeOrZero * Random.value * scanRadius;
                var maybeColliders = fs.Query(rand, requiredSpaceRadius, dimension);
                // Both tests must pass. Query takes the dimension into account; the static-grid
                // check is a separate test that takes no dimension.
                if (
                    !maybeColliders.Any() && fs.IsSphereFreeInStaticGrid(rand, requiredSpaceRadius)
                    )
                {
                    freePos = rand;
                    return true;
                }
            }
            if (log.IsWarnEnabled)
            {
                log.WarnFormat("failed to find free pos around {0} with radius {1} and space {2}", pos, scanRadius,
                               requiredSpaceRadius);
            }

            freePos = pos;
            return false;
        }

        /// <summary>
        /// Searches on growing rings around pos. The outer loop picks a ring radius that starts at
        /// 0 and increases toward searchRadius. The inner loop tries subTriesInRadius random
        /// directions on that ring. The first point whose circle of the given radius is empty for
        /// the collision categories and dimension is returned. Points lie on the ring itself, not
        /// inside it. When nothing fits, the result is null rather than pos.
        /// </summary>
        public static Vec2? TryToFindEmptyPositionIncreasingRadius(Vec2 pos, float radius, float searchRadius, int maxTries,
                                                                   ASFarseer fs,
                                                                   FarseerPhysics.Dynamics.Category
                                                                       collisionCategoryFlags, int dimension,
                                                                   int subTriesInRadius = 1)
        {
            // i stops at maxTries - 1, so the MapInto input never reaches its upper bound
            // maxTries.
            for (var i = 0; i < maxTries; i++)
            {
                // returns 0 for i == 0 -> means first try is at position pos
                var searchRadiusThisStep = GameMathHelper.MapInto(i, 0, maxTries, 0, searchRadius);

                // At step 0 the ring radius is 0, so every sub-try in that step tests pos itself.
                for (var j = 0; j < subTriesInRadius; j++)
                {
                    // Range(-1,1) on both axes gives a full-circle direction.
                    var randX = Random.Range(-1f, 1f);
                    var randY = Random.Range(-1f, 1f);
                    var tryPos = pos + new Vec2(randX, randY).NormalizeOrZero * searchRadiusThisStep;

                    if (fs.IsPositionSphereEmpty(tryPos, radius, null, collisionCategoryFlags, dimension))
                    {
                        return tryPos;
                    }
                }
            }
            if (log.IsWarnEnabled)
            {
                log.WarnFormat("could not find a free position around {0} r {1} after {2} tries", pos, searchRadius,
                               maxTries);
            }
            return null;
        }

        /// <summary>
        /// Spatial-index entry holding copies of a position and radius plus the owner's unique id.
        /// Equality and hashing use only UniqueEntityId, so an entry with a changed position or
        /// radius still matches the older entry in hash-based collections.
        /// </summary>
        public class SpatialObject : ISpatialObject
        {
            public Vec2 Position;
            public float Radius;
            public long UniqueEntityId;

            /// <summary>
            /// Null when the entry is built from an id alone; set when it is built from an entity.
            /// </summary>
            public Entity Entity;

            public SpatialObject(long uniqueEntityId, Vec2 position, float radius)
            {
                Entity = null;
                UniqueEntityId = uniqueEntityId;
                Position = position;
                Radius = radius;
            }

            /// <summary>
            /// Takes the id from entity.UniqueId, so the entity passed in must not be null.
            /// </summary>
            public SpatialObject(Entity entity, Vec2 position, float radius)
            {
                Entity = entity;
                UniqueEntityId = entity.UniqueId;
                Position = position;
                Radius = radius;
            }

            public Vec2 SpatialPosition()
            {
                return Position;
            }

            public float SpatialRadius()
            {
                return Radius;
            }

            /// <summary>
            /// Any SpatialObject with the same UniqueEntityId counts as equal, whatever its
            /// Position, Radius or Entity.
            /// </summary>
            public override bool Equals(object obj)
            {
                if (obj == null)
                {
                    return false;
                }
                return obj is SpatialObject && this.UniqueEntityId == ((SpatialObject) obj).UniqueEntityId;
            }

            public bool Equals(SpatialObject p)
            {
                if (p == null)
                {
                    return false;
                }
                return this.UniqueEntityId == p.UniqueEntityId;
            }

            /// <summary>
            /// Hashes only the id, which matches the id-only Equals.
            /// </summary>
            public override int GetHashCode()
            {
                return (this.UniqueEntityId).GetHashCode();
            }

            public override string ToString()
            {
                return string.Format("SpatialData[Id={0} Pos={1} Radius={2}]", UniqueEntityId, Position, Radius);
            }
        } // spatial object

        /// <summary>
        /// Checks components in a fixed priority order and returns the first match. A null entity,
        /// or one with no position-bearing component, yields null. An entity with both a physics
        /// component and a plain position reports the physics position.
        /// </summary>
        public static Vec2? TryToGetPosition(Entity entity)
        {
            if (entity == null)
            {
                return null;
            }
            var fa = entity.GetComponent<ACFarseer>();
            if (fa != null)
            {
                return fa.Position;
            }
            var acRay = entity.GetComponent<ACRay>();
            if (acRay != null)
            {
                return acRay.Position;
            }
            var mobSpawn = entity.GetComponent<ACMobSpawn>();
            if (mobSpawn != null)
            {
                return mobSpawn.Position;
            }
            var trigger = entity.GetComponent<ACTrigger>();
            if (trigger != null)
            {
                return trigger.Position;
            }
            var position = entity.GetComponent<ACPosition>();
            if (position != null)
            {
                return position.Position;
            }
            return null;
        }

        /// <summary>
        /// Extension form that turns a missing position into Vec2.Zero, so callers cannot tell an
        /// entity at the origin from one with no position.
        /// </summary>
        public static Vec2 GetPosition(this Entity entity)
        {
            var pos = TryToGetPosition(entity);
            if (pos != null)
            {
                return pos.Value;
            }
            return Vec2.Zero;
        }

        /// <summary>
        /// A radius from ACSpatialRadius replaces the one taken from the other components.
        /// TryToGetPosition and TryToGetRadius check the same components, so pos is non-null
        /// exactly when that derived radius is. As a result, ACSpatialRadius alone never produces
        /// an object, and the result is null when no position-bearing component exists.
        /// </summary>
        public static SpatialObject TryToGetSpatialObject(Entity entity)
        {
            var pos = TryToGetPosition(entity);
            var radius = TryToGetRadius(entity);

            var radiusComp = entity.GetComponent<ACSpatialRadius>();
            if (radiusComp != null)
            {
                radius = radiusComp.Radius;
            }

            if (pos != null && radius != null)
            {
                return new SpatialObject(entity, pos.Value, radius.Value);
            }
            return null;
        }

        /// <summary>
        /// Only bumps the stepped-movement counter. Unlike TeleportToPosition, it leaves
        /// ACMovementDirectional, the teleport block flag and all positions untouched.
        /// </summary>
        public static void NotifyPositionChange(Entity entity)
        {
            var move = entity.GetComponent<ACMovementStepped>();
            if (move != null)
            {
                move.PositionChangeCounter++;
            }
        }

        /// <summary>
        /// Moves the entity by writing the point into every position-bearing component it has. It
        /// then broadcasts the teleport and the body change, and optionally pushes overlapping
        /// characters aside. The SkillsCanNotMoveThis check runs only when
        /// ignoreSkillsCanNotMoveThisFlag is false; the default of true skips it. relativeTicks is
        /// stored on the physics component as its last teleport tick.
        /// </summary>
        public static void TeleportToPosition(Entity entity, Vec2 position, int relativeTicks, ASFarseer fs, bool moveAwayOthers = true, bool ignoreRandomOffset = false, bool ignoreSkillsCanNotMoveThisFlag = true)
        {
            if (!ignoreSkillsCanNotMoveThisFlag)
            {
                var cha = entity.GetComponent<ACCharacter>();
                if (cha != null && cha.SkillsCanNotMoveThis)
                {
                    if (log.IsDebugEnabled)
                    {
                        log.DebugFormat("skills can not teleport entity {0}", entity);
                    }
                    return;
                }
            }

            // The offset keeps the new point from coinciding exactly with another character's
            // centre. In the push-away step below, a coincident centre would normalize to a zero
            // direction and leave the pushed character sitting on the teleport point.
            if (!ignoreRandomOffset)
            {
                position.X += Random.Range(-RANDOM_TELEPORT_PHYSIC_NON_SUICIDE_RANGE, RANDOM_TELEPORT_PHYSIC_NON_SUICIDE_RANGE);
                position.Y += Random.Range(-RANDOM_TELEPORT_PHYSIC_NON_SUICIDE_RANGE, RANDOM_TELEPORT_PHYSIC_NON_SUICIDE_RANGE);
            }

            // All four fields get the same point. InitialPosition set here is the centre the
            // push-away query uses further down.
            var fa = entity.GetComponent<ACFarseer>();
            if (fa != null)
            {
                fa.InitialPosition = position;
                fa.Position = position;
                fa.LastRelativeTeleportTick = relativeTicks;
                fa.PositionAfterLastResolveStatic = position; // force that the physics object is removed from the static cache (otherwise a hole into static body might occur when this entity body is disabled)
            }

            var move = entity.GetComponent<ACMovementStepped>();
            if (move != null)
            {
                move.PositionChangeCounter++;
                // The stepped-movement component both bumps its change counter and has its
                // teleport block flag set; nothing in this class clears that flag.
                move.TeleportedAndBlockMovementUntilSeqReset = true;
            }

            var dmove = entity.GetComponent<ACMovementDirectional>();
            if (dmove != null)
            {
                dmove.PositionChangeCounter++;
            }

            var acray = entity.GetComponent<ACRay>();
            if (acray != null)
            {
                acray.Position = position;
            }

            var mobSpawn = entity.GetComponent<ACMobSpawn>();
            if (mobSpawn != null)
            {
                mobSpawn.Position = position;
            }

            var trigger = entity.GetComponent<ACTrigger>();
            if (trigger != null)
            {
                trigger.InitialPosition = position;
                trigger.Position = position;
            }

            var posi = entity.GetComponent<ACPosition>();
            if (posi != null)
            {
                posi.Position = position;
            }

            // These broadcasts come after all the component writes. TELEPORT also carries the
            // offset position itself.
            EventBus.Broadcast(EventBusEvent.TELEPORT, entity, position);
            EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_SELF, entity);
            EventBus.Broadcast(EventBusEvent.NOTIFY_CHANGE_BODY_TO_OTHERS, entity);

            // move other entities away
            // -> instant avoidence system
            if (moveAwayOthers && fa != null)
            {
                // Only an entity with a physics component pushes others. The query uses its
                // InitialRadius around the new InitialPosition, in the entity's own dimension.
                var dimension = VisibilityHelper.GetDimension(entity);
                var maybeColliders = fs.Query(fa.InitialPosition, fa.InitialRadius, dimension);
                foreach (var maybeCollider in maybeColliders)
                {
                    // Skips the teleporting entity itself, and every entity without a character
                    // component stays where it is.
                    if (maybeCollider != entity && maybeCollider.HasComponent<ACCharacter>())
                    {
                        var pos = GetPosition(maybeCollider);
                        var otherPositionPre = pos;
                        var otherRadius = GetRadius(maybeCollider);

                        // Query only supplies candidates; the exact test is centre distance below
                        // the sum of radii. Example: teleport to (0,0) with InitialRadius 1 and
                        // extra distance 0.1, other character at (0.5,0) with radius 0.5. Since
                        // 0.5 < 1.5, the other character moves along +X to (1.6,0).
                        if (pos.DistTo(fa.InitialPosition) < fa.InitialRadius + otherRadius)
                        {
                            pos = fa.InitialPosition + Vec2.FromTo(fa.InitialPosition, pos).NormalizeOrZero *
                                  (fa.InitialRadius + otherRadius + fs.MoveAwayOthersAdditionalDistance);

                            if (log.IsInfoEnabled)
                            {
                                log.InfoFormat("move away {0} from {1} to {2} because of {3}", maybeCollider,
                                               otherPositionPre, pos, entity);
                            }

                            // The nested call passes moveAwayOthers as false, so pushing goes only
                            // one level deep: a pushed character does not push anything it now
                            // overlaps. It inherits the offset and skill-flag settings, so when
                            // the flag is checked, a character that skills cannot move is not
                            // pushed.
                            TeleportToPosition(maybeCollider, pos, relativeTicks, fs, false, ignoreRandomOffset, ignoreSkillsCanNotMoveThisFlag);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the same component order as TryToGetPosition. A ray counts as radius 0 and a mob
        /// spawn reports its spawn radius. Returns null when none of these components is present.
        /// </summary>
        public static float? TryToGetRadius(Entity entity)
        {
            var fa = entity.GetComponent<ACFarseer>();
            if (fa != null)
            {
                return fa.Radius;
            }

            if (entity.GetComponent<ACRay>() != null)
            {
                return 0;
            }

            var mobSpawn = entity.GetComponent<ACMobSpawn>();
            if (mobSpawn != null)
            {
                return mobSpawn.SpawnRadius;
            }

            var trigger = entity.GetComponent<ACTrigger>();
            if (trigger != null)
            {
                return trigger.Radius;
            }

            var position = entity.GetComponent<ACPosition>();
            if (position != null)
            {
                return position.Radius;
            }

            return null;
        }

        /// <summary>
        /// False for a null entity or one without a physics component; otherwise returns that
        /// component's IsStatic.
        /// </summary>
        public static bool IsFarseerStatic(Entity e)
        {
            if (e == null)
            {
                return false;
            }
            var fa = e.GetComponent<ACFarseer>();
            if (fa != null)
            {
                return fa.IsStatic;
            }
            return false;
        }

        /// <summary>
        /// A missing radius becomes 0, the same value a ray reports.
        /// </summary>
        public static float GetRadius(Entity entity)
        {
            var rad = TryToGetRadius(entity);
            if (rad != null)
            {
                return rad.Value;
            }
            return 0;
        }
    }
}
