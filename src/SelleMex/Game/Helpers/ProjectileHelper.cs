/*
 * Redirects a flying projectile to a new end point while keeping its current speed. The speed is
 * derived from the old start, end and timing. The flight is then rebuilt from the entity's present
 * position, and the new times, velocity and ray endpoints are written to the projectile, physics
 * and ray components before a network resync is flagged.
 */
using log4net;
using SelleMex.Data;
using SelleMex.Data.Core;
using UnityEngine;
using Artemis;

namespace SelleMex.Game.Helpers
{
    public static class ProjectileHelper
    {
        public static void ChangeProjectileDestination(WorldRuntime world, Entity entity, ACProjectile pro, Vec2 newEnd, Entity newInitialIgnoreCollision, ASFarseer fs)
        {
            var acRay = entity.GetComponent<ACRay>();
            // update projectile speed
            var currentDuration =
                (float)(pro.TimeEnd - pro.TimeStart);
            // Speed must be read here, before Start and End are overwritten below. Example: an old
            // flight from (0,0) to (10,0) lasting 2 time units gives speed 5. A zero or negative
            // duration gives speed 0.
            var speed = currentDuration > 0
                            ? Vec2.Dist(pro.Start, pro.End)
                              /
                              currentDuration
                            : 0;

            pro.Start = PositionHelper.GetPosition(entity);
            pro.End = newEnd;

            var dist = Vec2.Dist(pro.Start, pro.End);

            pro.TimeStart = world.Clock.Time;
            // Continuing the example, a flight from the current position (4,0) to the new end
            // (4,3) covers distance 3, so TimeEnd becomes now + 0.6 and the velocity becomes
            // (0,5). With speed 0 the flight ends at once and the velocity is zero.
            if (speed > 0)
            {
                pro.TimeEnd = pro.TimeStart + dist / speed;
            }
            else
            {
                pro.TimeEnd = pro.TimeStart;
            }

            // The flight keeps its speed and turns toward the new end.
            var velocity = Vec2.FromTo(pro.Start, pro.End).NormalizeOrZero * speed;
            var far = entity.GetComponent<ACFarseer>();
            if (far != null && far.Body != null)
            {
                far.Velocity = velocity;
            }

            if (acRay != null)
            {
                acRay.Start = pro.Start;
                acRay.End = pro.End;
                acRay.Velocity = velocity;
            }

            pro.ForceNetworkResync = true;

            if (newInitialIgnoreCollision != null)
            {
                fs.SetInitialIgnoreCollision(entity, newInitialIgnoreCollision);

                if (acRay != null)
                {
                    acRay.InitialIgnoreCollisionWithEntityUniqueId = newInitialIgnoreCollision.UniqueId;
                }
            }
        }
    }
}
