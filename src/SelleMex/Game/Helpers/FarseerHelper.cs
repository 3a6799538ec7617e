/*
 * Answers collision queries against two sources, Farseer physics fixtures and a static collision
 * grid. A sphere cast first runs a cheap AABB check against both sources. If either may collide,
 * it sweeps several parallel ray casts across the radius and keeps the hit nearest to its own ray
 * start. A ray cast queries Farseer first, under a shared lock, and consults the grid only when no
 * fixture was hit. Both casts filter fixtures by category mask, enabled body, ignored body, and
 * the visibility and dimension checks on the body's entity. Smaller helpers test point and sphere
 * overlaps and map collision masks to a grid threshold.
 */
using FarseerPhysics;
using FarseerPhysics.Collision;
using Microsoft.Xna.Framework;
using Artemis;
using SelleMex.Data.Core;
using SelleMex.Game.Spatial;
using System;

namespace SelleMex.Game.Helpers
{
    public static class FarseerHelper
    {
        /// <summary>
        /// Result of a cast. Entity is null for grid hits.
        /// </summary>
        public struct RayCastHitInfo
        {
            public Vec2 Position;
            public Entity Entity;
            public bool HasCollision;
        }

        /// <summary>
        /// Serializes every Farseer RayCast made through this helper.
        /// </summary>
        static object syncRoot = new object();

        /// <summary>
        /// Linear remap with clamping: srcValue 1 in [0,2] mapped to [-1,1] gives 0. A source range
        /// of zero width returns dstMin, so a sweep with one step casts at the -radius side.
        /// </summary>
        public static float MapIntoRange(float srcValue, float srcMin, float srcMax, float dstMin, float dstMax)
        {
            if(Math.Abs(srcMax - srcMin) < float.Epsilon) {
                return dstMin;
            } else {
                float fromPercent = (UnityEngine.Mathf.Clamp(srcValue, srcMin, srcMax) - srcMin) / (srcMax - srcMin);
                return dstMin + (dstMax - dstMin) * fromPercent;
            }
        }

        /// <summary>
        /// Returns only the corrected hit position, or null when no ray hit.
        /// </summary>
        public static Vec2? SphereCastTillCollision(
            int dimension,
            FarseerPhysics.Dynamics.World world,
            GridCollision collisionGrid,
            Vec2 start,
            Vec2 end,
            float radius,
            FarseerPhysics.Dynamics.Body ignoreBody,
            FarseerPhysics.Dynamics.Category collidesWith,
            int steps
        )
        {
            RayCastHitInfo info = new RayCastHitInfo();
            if(SphereCastTillCollision(dimension, world, collisionGrid, start, end, radius, ignoreBody, collidesWith, steps, ref info)) {
                return info.Position;
            }
            return null;
        }

        public static bool SphereCastTillCollision(
            int dimension,
            FarseerPhysics.Dynamics.World world,
            GridCollision collisionGrid,
            Vec2 start,
            Vec2 end,
            float radius,
            FarseerPhysics.Dynamics.Body ignoreBody,
            FarseerPhysics.Dynamics.Category collidesWith,
            int steps,
            ref RayCastHitInfo hitInfo
        )
        {
            //Check for coarse collision in an AABB near the start and end points with enough borders for the radius
            var aabbBounds = new Rect2(
                Math.Min(start.X, end.X) - radius,
                Math.Min(start.Y, end.Y) - radius,
                Math.Max(start.X, end.X) + radius,
                Math.Max(start.Y, end.Y) + radius);
            // The same bounds in Farseer's type, for the physics query.
            var aabb = new AABB(
                new Vector2(aabbBounds.Min.X, aabbBounds.Min.Y),
                new Vector2(aabbBounds.Max.X, aabbBounds.Max.Y));
            // Set when any fixture passes all the filters. The callback then returns false, which
            // ends the query at the first such fixture.
            bool isFarseerDetailNecessary = false;
            //First query with farseer to see if we are done here
            world.QueryAABB(fixture => {
                // Returning true skips this fixture and lets the query continue.
                if((fixture.CollisionCategories & collidesWith) == 0) {
                    // We dont collide with this
                    return true;
                }
                if(!fixture.Body.Enabled) {
                    return true;
                }
                if(ignoreBody != null && fixture.Body == ignoreBody) {
                    return true;
                }
                Entity userEntity = fixture.Body != null ? fixture.Body.UserData as Entity : null;
                if(!VisibilityHelper.IsQueryable(userEntity)) {
                    return true;
                }
                if(!VisibilityHelper.IsDimensionalMatch(dimension, userEntity)) {
                    return true;
                }
                isFarseerDetailNecessary = true;
                return false;
            }, ref aabb);
            //Static grid check
            bool isStaticGridCheckNecessary = false;
            // With no grid, the grid side counts as possibly colliding. The ray cast's grid path
            // then returns false.
            if(collisionGrid != null) {
                isStaticGridCheckNecessary = collisionGrid.HasCollisionRough(aabbBounds, StaticGridThresholdFromCollidesWith(collidesWith));
            } else {
                isStaticGridCheckNecessary = true;
            }

            // Neither source has anything inside the box, so no ray is cast.
            if(!isStaticGridCheckNecessary && !isFarseerDetailNecessary) {
                return false;
            }

            //Execute the sphere cast by doing multiple ray casts with a sideoffset based on the radius
            Vec2 sideOffsetValue = (end - start).Perpendicular.NormalizeOrZero * radius;
            float minHitDist = float.MaxValue;
            // Stays null until a ray hits, so it also serves as the return value.
            Vec2? hitSideOffset = null;
            RayCastHitInfo hitInfoAttempt = new RayCastHitInfo();
            // Rays are spread evenly from -radius to +radius along the perpendicular: with 3 steps
            // the offsets are -r, 0 and +r. With zero steps no ray is cast and no hit is reported.
            for(int i = 0; i < steps; i++) {
                var sideOffset = sideOffsetValue * MapIntoRange(i, 0, steps - 1, -1, 1);
                // The pre-check results switch off any source known to be empty, so each ray
                // consults only the sources that may hit.
                if(RayCastTillCollision(
                    dimension,
                    world,
                    collisionGrid,
                    start + sideOffset,
                    end + sideOffset,
                    ignoreBody,
                    collidesWith,
                    ref hitInfoAttempt,
                    !isFarseerDetailNecessary,
                    !isStaticGridCheckNecessary
                )) {
                    // We have a hit, check if it was the closest to the start (from the client)
                    Vec2 delta = start + sideOffset - hitInfoAttempt.Position;
                    // The distance is measured from this ray's own offset start, not from the
                    // centre line.
                    float curHitDist = delta.Magnitude;
                    if(curHitDist < minHitDist) {
                        hitSideOffset = sideOffset;
                        minHitDist = curHitDist;
                        hitInfo = hitInfoAttempt;
                        // Update the hit pos by using the radius and the sideoffset for an estimation
                        float x1 = radius;
                        float x2 = sideOffset.Magnitude;
                        // Pulls the hit back by the hypotenuse of radius and side offset and
                        // places it on the centre line from start toward end. For curHitDist 10,
                        // radius 3 and the centre ray's offset 0, the result is 7. The edge ray at
                        // offset 3 gives about 5.76.
                        float estimatedHitDist = curHitDist - ((float)Math.Sqrt(x1 * x1 + x2 * x2));
                        hitInfo.Position = start + start.To(end).NormalizeOrZero * estimatedHitDist;
                    }
                }
            }

            return hitSideOffset != null;
        }

        /// <summary>
        /// Checks both sources and returns the hit position, or null.
        /// </summary>
        public static Vec2? RayCastTillCollision(
            int dimension,
            FarseerPhysics.Dynamics.World world,
            GridCollision gridCollision,
            Vec2 start,
            Vec2 end,
            FarseerPhysics.Dynamics.Body ignoreBody,
            FarseerPhysics.Dynamics.Category collidesWith
        )
        {

            RayCastHitInfo hitInfo = new RayCastHitInfo();
            RayCastTillCollision(
                dimension, world, gridCollision, start, end, ignoreBody, collidesWith, ref hitInfo, false, false
            );
            if(hitInfo.HasCollision) {
                return hitInfo.Position;
            }
            return null;
        }

        /// <summary>
        /// Farseer is consulted first, and a fixture hit returns at once. The grid is used only
        /// when no fixture was hit or Farseer was skipped. The ignore flags let a sphere cast skip
        /// the sources its pre-check ruled out.
        /// </summary>
        public static bool RayCastTillCollision(
            int dimension,
            FarseerPhysics.Dynamics.World world,
            GridCollision gridCollision,
            Vec2 start,
            Vec2 end,
            FarseerPhysics.Dynamics.Body ignoreBody,
            FarseerPhysics.Dynamics.Category collidesWith,
            ref RayCastHitInfo hitInfo, 
            bool ignoreFarseerCollision,
            bool ignoreGridCollision
        )
        {
            Vector2? hitPos = null;
            FarseerPhysics.Dynamics.Body hitBody = null;
            int calls = 0;
            if (!ignoreFarseerCollision) {
                lock(syncRoot) {
                    // Returning -1 filters a fixture out. Returning fraction clips the ray at this
                    // point, so any later report can only be closer, and the last accepted point
                    // is the nearest.
                    world.RayCast((fixture, point, outputNormal, fraction) => {
                        calls++;
                        if((fixture.CollisionCategories & collidesWith) == 0) {
                            // We dont collide with this
                            return -1;
                        }
                        if(!fixture.Body.Enabled) {
                            return -1;
                        }
                        if(ignoreBody != null && fixture.Body == ignoreBody) {
                            return -1;
                        }

                        Entity userEntity = fixture.Body != null ? fixture.Body.UserData as Entity : null;
                        if(!VisibilityHelper.IsQueryable(userEntity)) {
                            return -1;
                        }
                        if(!VisibilityHelper.IsDimensionalMatch(dimension, userEntity)) {
                            return -1;
                        }

                        hitBody = fixture.Body;
                        hitPos = point;
                        return fraction;
                    }, new Vector2(start.X, start.Y), new Vector2(end.X, end.Y));
                }
            }
            Vec2? hitPosVec = null;
            if(hitPos != null) {
                hitPosVec = new Vec2(hitPos.Value.X, hitPos.Value.Y);
            }

            hitInfo.HasCollision = hitPosVec != null;
            if(hitBody != null) {
                hitInfo.Entity = hitBody.UserData as Entity;
            }
            if(hitPosVec != null) {
                hitInfo.Position = (Vec2)hitPosVec;
                return hitInfo.HasCollision;
            }
            // The grid ray uses the same threshold as the rough grid check. Grid hits carry no
            // entity, and the x and y outputs are not used.
            if(!ignoreGridCollision && !hitInfo.HasCollision) {
                // Check collision against polygons
                if(gridCollision != null) {
                    int x;
                    int y;
                    var intersection = gridCollision.Raycast(
                        start,
                        end,
                        StaticGridThresholdFromCollidesWith(collidesWith),
                        false,
                        out x,
                        out y
                    );
                    hitInfo.HasCollision = intersection.c;
                    hitInfo.Position = intersection.a;
                    hitInfo.Entity = null;
                    return hitInfo.HasCollision;
                } else {
                    return false;
                }
            }

            return hitInfo.HasCollision;
        }

        /// <summary>
        /// Clamps the point into the box to find the box's closest point, then compares squared
        /// distances to avoid a square root. A point exactly one radius away does not count as
        /// overlapping.
        /// </summary>
        public static bool IsAABBOverlappingSphere(ref AABB aabb, ref Vector2 point, float radius)
        {
            var closest = Vector2.Min(Vector2.Max(point, aabb.LowerBound), aabb.UpperBound);
            return (closest - point).LengthSquared() < radius * radius;
        }

        public static bool IsSphereOverlappingSphere(
            ref Vector2 pointA,
            float radiusA,
            ref Vector2 pointB,
            float radiusB
        )
        {
            // The comparison is strict, so spheres that only touch do not overlap.
            return (pointA - pointB).Length() < (radiusA + radiusB);
        }

        /// <summary>
        /// Queries a square of side 2*radius around pos, but tests only the point pos against each
        /// fixture. It returns the first matching body in query order. No visibility or dimension
        /// filter applies here.
        /// </summary>
        public static FarseerPhysics.Dynamics.Body GetCollidingBodyAtSphere(
            FarseerPhysics.Dynamics.World world,
            Vec2 pos,
            float radius,
            FarseerPhysics.Dynamics.Body ignoreBody,
            FarseerPhysics.Dynamics.Category collidesWith
        )
        {
            Vector2 pos2 = new Vector2(pos.X, pos.Y);
            var aabb = new AABB(pos2, radius * 2, radius * 2);
            foreach(var fixture in world.QueryAABB(ref aabb)) {
                if(ignoreBody != null && fixture.Body == ignoreBody) {
                    continue;
                }
                if((fixture.CollisionCategories & collidesWith) != 0) {
                    if(fixture.TestPoint(ref pos2)) {
                        return fixture.Body;
                    }
                }
            }
            return null;
        }

        public static FarseerPhysics.Dynamics.Body GetCollidingBodyAtPosition(
            FarseerPhysics.Dynamics.World world,
            Vec2 pos,
            FarseerPhysics.Dynamics.Body ignoreBody,
            FarseerPhysics.Dynamics.Category collidesWith
        )
        {
            // The 0.1 radius only sizes the query box, since the test itself is a point test.
            return GetCollidingBodyAtSphere(world, pos, 0.1f, ignoreBody, collidesWith);
        }

        /// <summary>
        /// Low grid bits take precedence over high ones: a mask with both gives 1, only high gives
        /// 2, and neither gives 3.
        /// </summary>
        public static byte StaticGridThresholdFromCollidesWith(
            FarseerPhysics.Dynamics.Category collidesWith
        )
        {
            if((collidesWith & SelleMex.Data.CollisionCategories.MaskStaticGridLow) > 0) {
                return 1;
            } else if((collidesWith & SelleMex.Data.CollisionCategories.MaskStaticGridHigh) > 0) {
                return 2;
            }
            return 3;
        }
    }
}
