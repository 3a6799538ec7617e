/*
 * Finds groups of characters standing close together and raises a notification event for each
 * group. A pass runs only when detection is active and the configured timeout has passed since the
 * last result was used. ProcessEntities acts as a small state machine driven by the `job` field.
 * On one pass it snapshots qualifying character positions and starts a background job. That job
 * builds a single-linkage merge tree of Cluster nodes, cuts it at one height and returns a Zerg
 * summary per large enough subtree. On a later pass the finished result becomes ZERG_NOTIFICATION
 * events, then the job is cleared and the time stamped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Artemis;
using Artemis.Attributes;
using Artemis.Interface;
using Artemis.Manager;
using Artemis.System;
using Assets.Code.Common;
using log4net;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Game.Helpers;
using SelleMex.Utils;
using UnityEngine;

[ArtemisEntitySystem(
    Layer = 10,
    GameLoopType = GameLoopType.Update,
    ExecutionType = ExecutionType.Synchronous
    )] // put into update, so that it is timed
public class ASZergDetection : EntityProcessingSystem
{
    /// <summary>
    /// Only entities with an ACCharacter reach ProcessEntities; IsZerg narrows them further before
    /// clustering.
    /// </summary>
    public ASZergDetection() : base(Aspect.All(typeof(ACCharacter))) { }

    /// <summary>
    /// Brackets each processing pass through Begin and End below.
    /// </summary>
    private readonly Profiler profiler = new Profiler(1, "ASZergDetection", BlackBoard.GetTracking());

    private WorldRuntime world;
    private ASGameEvent gameEvent;
    private Balancing balancing;

    /// <summary>
    /// World clock time at which the last job result was consumed, not when the job was started.
    /// </summary>
    private double lastProcessedTime;

    /// <summary>
    /// Null when idle; otherwise a clustering run that is still working, or finished but not yet
    /// consumed by ProcessEntities.
    /// </summary>
    private BackgroundJob.Job<List<Zerg>> job;

    /// <summary>
    /// Node of the merge tree: leaves hold one point each, and nodes made by the job hold no points
    /// but exactly two children whose Parent points back to them.
    /// </summary>
    public class Cluster
    {
        public Cluster Parent;

        public List<Vec2> Points = new List<Vec2>();
        public List<Cluster> Childs = new List<Cluster>();

        /// <summary>
        /// Yields this node's own points, then every point below it, recursively; nothing is
        /// cached, so each call walks the whole subtree again.
        /// </summary>
        public IEnumerable<Vec2> EnumPointsDeep()
        {
            foreach (Vec2 point in Points)
            {
                yield return point;
            }
            foreach (Cluster child in Childs)
            {
                foreach (Vec2 point in child.EnumPointsDeep())
                {
                    yield return point;
                }
            }
        }

        /// <summary>
        /// Post-order walk: children are visited first, each receiving this node as `root` and
        /// depth + 1, then the callback runs for this node with the root its caller passed (null at
        /// the top, depth 0).
        /// </summary>
        public void VisitClusterDeep(Action<Cluster, Cluster, int> callbackRootSelfDepth, Cluster root = null, int depth = 0)
        {
            foreach (Cluster child in Childs)
            {
                child.VisitClusterDeep(callbackRootSelfDepth, this, depth + 1);
            }
            callbackRootSelfDepth.Invoke(root, this, depth);
        }

        /// <summary>
        /// A leaf has height 1 and an inner node is 1 plus its tallest child; two merged leaves
        /// give 2, so a parent is always taller than each child.
        /// </summary>
        public int Height()
        {
            int height = 0;
            foreach (Cluster child in Childs)
            {
                height = Math.Max(height, child.Height());
            }
            return height + 1;
        }

        /// <summary>
        /// Post-order: every descendant is yielded before this node, which comes last.
        /// </summary>
        public IEnumerable<Cluster> EnumClusterDeep()
        {
            foreach (Cluster child in Childs)
            {
                foreach (Cluster el in child.EnumClusterDeep())
                {
                    yield return el;
                }
            }
            yield return this;
        }

        /// <summary>
        /// Walks upward from the parent to the top of the tree, excluding this node; a root yields
        /// nothing.
        /// </summary>
        public IEnumerable<Cluster> EnumParents()
        {
            Cluster p = Parent;
            while (p != null)
            {
                yield return p;
                p = p.Parent;
            }
        }

        /// <summary>
        /// Single-linkage distance: the smallest distance between any point here and any point in
        /// c, at a cost of both point counts multiplied; float.MaxValue if either side has no
        /// points.
        /// </summary>
        public float DistTo(Cluster c)
        {
            float min = float.MaxValue;

            foreach (Vec2 p1 in EnumPointsDeep())
            {
                foreach (Vec2 p2 in c.EnumPointsDeep())
                {
                    min = Math.Min(min, p1.DistTo(p2));
                }
            }

            return min;
        }

        /// <summary>
        /// Mean of all points in the subtree; returns Vec2.Zero when there are none, which avoids
        /// dividing by zero.
        /// </summary>
        public Vec2 Centroid()
        {
            Vec2 sum = Vec2.Zero;
            int c = 0;

            foreach (Vec2 p1 in EnumPointsDeep())
            {
                sum += p1;
                ++c;
            }

            if (c > 0)
            {
                return sum / ((float) c);
            }
            else
            {
                return Vec2.Zero;
            }
        }

        /// <summary>
        /// Circle centred on the centroid that reaches the farthest point (a = centre, b = radius);
        /// points (0,0) and (2,0) give centre (1,0) and radius 1.
        /// </summary>
        public UKTuple<Vec2, float> Circle()
        {
            Vec2 centroid = Centroid();
            float maxDist = 0;

            foreach (Vec2 point in EnumPointsDeep())
            {
                maxDist = Math.Max(maxDist, centroid.DistTo(point));
            }

            return new UKTuple<Vec2, float>(centroid, maxDist);
        }

        /// <summary>
        /// Circle area per point, so larger means sparser: the circle above gives π·1²/2 ≈ 1.57; an
        /// empty node gives 0.
        /// </summary>
        public float CircleDensity()
        {
            UKTuple<Vec2, float> c = Circle();
            float a = c.b * c.b * (float) Math.PI;
            int count = EnumPointsDeep().Count();
            if (count > 0)
            {
                return a / count;
            }
            return 0;
        }

        /// <summary>
        /// Debug text with centre, radius, density and count, followed by every point in the
        /// subtree.
        /// </summary>
        public override string ToString()
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            UKTuple<Vec2, float> circle = Circle();
            float density = CircleDensity();
            int count = EnumPointsDeep().Count();
            sb.AppendFormat(
                "[({0:0.0}|{1:0.0}) R {2:0.0} D {3:0.0} {4}]",
                circle.a.X,
                circle.a.Y,
                circle.b,
                density,
                count
                );

            foreach (Vec2 point in EnumPointsDeep())
            {
                sb.AppendFormat(
                    "({0:0.0}|{1:0.0}), ",
                    point.X,
                    point.Y
                );
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// One detected group as returned by the job: enclosing circle, number of positions, and their
    /// share of all clustered positions.
    /// </summary>
    public struct Zerg
    {
        public Vec2 Position;
        public float Radius;
        public int Count;
        public float CountPercentage;
    }

    private static readonly ILog log = LogManager.GetLogger(typeof( ASZergDetection ));

    protected override void Begin()
    {
        profiler.Begin();
    }

    protected override void End()
    {
        profiler.End();
    }

    /// <summary>
    /// Caches world, the ASGameEvent system and balancing; CheckProcessing and ProcessEntities
    /// dereference these, so this must run first.
    /// </summary>
    public override void LoadContent() {
        if (log.IsDebugEnabled){
            log.Debug("ASZergDetection");
        }

        world = BlackBoard.GetWorld();
        gameEvent = world.EntityWorld.SystemManager.GetSystem<ASGameEvent>();
        balancing = BlackBoard.GetBalancing();

    }

    /// <summary>
    /// Because lastProcessedTime only moves when a result is consumed, once the timeout has passed
    /// this stays true on every update until the running job finishes.
    /// </summary>
    protected override bool CheckProcessing()
    {
        return balancing.IsZergDetectionActive
            && world.Clock.Time - lastProcessedTime > balancing.ZergDetectionTimeout
            && IsEnabled;
    }

    /// <summary>
    /// Empty because all work happens per pass in ProcessEntities, not per entity.
    /// </summary>
    public override void Process(Entity entity) { }

    /// <summary>
    /// Excludes, in order: the dummy by name, entities in a dimension above 0, non-players when
    /// only players count, admin-invisible characters, and, when only visible ones count,
    /// characters in a visibility group or invisible through effects.
    /// </summary>
    private bool IsZerg(Entity entity)
    {
        if (NameHelper.GetName(world, entity.UniqueId) == "Practice Dummy")
        {
            return false;
        }

        ACCharacter character = entity.GetComponent<ACCharacter>();

        if (VisibilityHelper.GetDimension(entity) > 0) // not in the same dimension
        {
            return false;
        }

        if (balancing.ZergDetectionOnlyPlayers && !character.IsPlayerCharacter)
        {
            return false;
        }

        if (character.IsAdminInvis)
        {
            return false;
        }

        if (balancing.ZergDetectionOnlyVisible)
        {
            if (character.VisibilityGroup > 0 || character.IsEffectsInvis)
            {
                return false;
            }
        }

        return true;
    }

    protected override void ProcessEntities(IDictionary<int, Entity> entities)
    {
        // Read into locals on the main thread so the job lambda captures these values instead of
        // reading balancing from the worker.
        int minClusterSize = balancing.ZergDetectionMinClusterSize;
        float relativeGrabHeight = balancing.ZergDetectionRelativeGrabHeight;
        float minShare = balancing.ZergDetectionRelativeMinClusterSize;
        float maxShare = balancing.ZergDetectionRelativeMaxClusterSize;
        float minInterest = balancing.ZergDetectionMinInterestRange;
        float maxInterest = balancing.ZergDetectionMaxInterestRange;

        // Three states: no job starts one, a finished job is consumed, and a running job makes
        // this call do nothing.
        if (job == null)
        {
            if (log.IsDebugEnabled)
            {
                log.Debug("start processing");
            }

            // Positions are materialized with ToArray on the main thread, so the background job
            // works on a snapshot rather than on live entities.
            Vec2[] positions = entities.Values.Where(it => IsZerg(it)).Select((it) => PositionHelper.GetPosition(it)).ToArray();

            job = BackgroundJob.Create<List<Zerg>>(
                "ASZergDetection",
                () =>
                {
                    // Denominator for CountPercentage; when it is 0 no clusters exist and the job
                    // returns null before any division.
                    int totalCount = positions.Count();

                    // Starts with one single-point leaf per position.
                    List<Cluster> clusters = positions.Select(
                        (it) => 
                        new Cluster(){
                            Points = { it }
                        }).ToList();

                    // Each pass compares every pair and merges the closest two under a new parent,
                    // so n positions need n−1 merges to end with one root.
                    while (clusters.Count > 1)
                    {
                        float minDist = float.MaxValue;
                        int minIdx = 0;
                        int minJdx = 0;

                        for (int i=0; i<clusters.Count; ++i)
                        {
                            for (int j=i+1; j<clusters.Count; ++j)
                            {
                                Cluster c1 = clusters[i];
                                Cluster c2 = clusters[j];

                                float dist = c1.DistTo(c2);
                                if (dist < minDist)
                                {
                                    minDist = dist;
                                    minIdx = i;
                                    minJdx = j;
                                }
                            }
                        }


                        // Reached only when no pair gave a distance below float.MaxValue; merging
                        // stops and the list is used as it stands.
                        if (minDist >= float.MaxValue)
                        {
                            break;
                        }

                        // The new parent holds no points of its own; EnumPointsDeep reaches them
                        // through the two children.
                        Cluster resultCluster = new Cluster();

                        Cluster mincluster1 = clusters[minIdx];
                        Cluster mincluster2 = clusters[minJdx];

                        mincluster1.Parent = resultCluster;
                        mincluster2.Parent = resultCluster;

                        resultCluster.Childs.Add(mincluster1);
                        resultCluster.Childs.Add(mincluster2);

                        // Removal is by reference, so the shift in indices after the first removal
                        // does not matter.
                        clusters.Remove(mincluster1);
                        clusters.Remove(mincluster2);
                        clusters.Add(resultCluster);
                    }


                    // No qualifying characters gives a null result, which the consuming branch
                    // skips.
                    if (clusters.Count == 0)
                    {
                        return null;
                    }

                    // Deepest depth reached from the root at depth 0, which equals the root's
                    // Height() − 1.
                    int maxHeight = 0;
                    clusters[0].VisitClusterDeep(
                        (root, self, depth)
                        =>
                        {
                            maxHeight = Math.Max(depth, maxHeight);
                        });


                    // Truncated fraction of the depth: maxHeight 10 and relativeGrabHeight 0.3
                    // give 3; a result of 0 (for example a single position) matches no node, since
                    // heights start at 1.
                    int grabHeight = (int) (maxHeight * relativeGrabHeight);

                    // Every node of exactly grabHeight is taken; since parents are strictly
                    // taller, these subtrees never overlap, though points outside them are left
                    // out.
                    return
                        clusters[0]
                            .EnumClusterDeep()
                            .Where(it => it.Height() == grabHeight)
                            .ToList()
                            .Select(
                            (it) =>
                            {
                                // Each subtree of height h holds between h and 2^(h−1) points, and
                                // the count is then filtered by minClusterSize.
                                UKTuple<Vec2, float> circle = it.Circle();
                                int count = it.EnumPointsDeep().Count();
                                return new Zerg()
                                {
                                    Position = circle.a,
                                    Radius = circle.b,
                                    Count = count,
                                    CountPercentage = ((float) count) / ((float)totalCount)
                                };
                            })
                            .Where(it => it.Count >= minClusterSize)
                            .ToList()
                        ;

                });

        }
        else if (job.IsFinished)
        {
            if (log.IsDebugEnabled)
            {
                log.DebugFormat("finished processing in {0} ms", job.DurationInMs);
            }


            if (job.Result != null)
            {
                foreach (var zerg in job.Result)
                {
                    // Converts the group's share, using the min/max share range and the min/max
                    // interest range, into the radius of interest for the event.
                    float interestRadius = GameMathHelper.MapInto(zerg.CountPercentage, minShare, maxShare, minInterest, maxInterest);

                    if (log.IsDebugEnabled)
                    {
                        log.DebugFormat(" -> {0} at {1:0.0} / {2:0.0} | {3:0.}% -> {4:0.0}",
                            zerg.Count,
                            zerg.Position,
                            zerg.Radius,
                            100*zerg.CountPercentage,
                            interestRadius
                        );
                    }

                    // Skipping empty groups also keeps the Density division below from dividing by
                    // zero.
                    if (zerg.Count > 0) // hacky, but works
                    {
                        ZergInfo zergInfo = new ZergInfo()
                        {
                            Position = zerg.Position,
                            Radius = zerg.Radius,
                            Density = zerg.Radius * zerg.Radius / zerg.Count
                        };

                        // One event is added per reported group.
                        GameEvent zergEvent = this.gameEvent.AddType(GameEvent.GameEventType.ZERG_NOTIFICATION);
                        zergEvent.LocalEventPostion = zerg.Position;
                        zergEvent.LocalEventInterestRadius = interestRadius; // relative range of zerg detection - not absolute
                        zergEvent.Position = zerg.Position; //actually not needed to be set
                        zergEvent.Payload = Data.Serialize(zergInfo);
                    }
                }
            }

            // Clearing the job and stamping the time together means the next snapshot waits a full
            // timeout after this result.
            job = null;
            lastProcessedTime = world.Clock.Time;
        }
    }

}
