/*
 * Exercises the server's movement and space systems end to end. Each test builds a fresh host
 * through Start, which writes a hand-made map, templates and balancing keys into a copy of the
 * data. It then spawns entities, drives them with ticks or with player commands queued by Walk,
 * and asserts positions, casts, paths, queries and events. ASFarseer is fetched again through
 * Farseer whenever the host is replaced, because each host has its own physics system. The tests
 * belong to the "world" collection, so xUnit does not run them in parallel with other tests in
 * that collection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Artemis;
using SelleMex.Data;
using SelleMex.Data.Core;
using SelleMex.Data.Map;
using SelleMex.Game;
using SelleMex.Game.Helpers;
using Xunit;

/// <summary>
/// Physics, movement and space on a 64 x 64 map of one zone written into the data copy:
/// a wall at x 31..33, y 22..42, slow ground (speed x0.5) at x 16..24 and a bush (visibility group 1)
/// at x 0..8, y 0..8, a road along y 60. "Walker" is a data template moved by ACMovementDirectional (the AI way);
/// "Rock" a static body (categories as numbers: StaticsHigh, colliding with characters, statics
/// and projectiles), "Marker" a static spawn point and watcher, indexed with radius 30 (the R-tree's part).
/// </summary>
[Collection("world")]
public class MovementTests
{
    /// <summary>
    /// Collides-with mask handed to the ray casts, emptiness checks and collision moves below, so
    /// they test against what a character collides with hard, such as the map wall.
    /// </summary>
    private static readonly FarseerPhysics.Dynamics.Category Hard = CollisionCategories.CharacterCollidesWithHard;

    /// <summary>
    /// Each call makes its own data copy, so hosts never share files. The balancing text is
    /// appended last, just before the host reads everything.
    /// </summary>
    private static ServerHost Start(string balancing = "")
    {
        string data = WorldData.Copy();
        var normal = new ZoneGround.Type { GroundId = 0, MovementSpeedModifier = 1 };
        var slow = new ZoneGround.Type { GroundId = 1, MovementSpeedModifier = 0.5f };
        var bush = new ZoneGround.Type { GroundId = 2, MovementSpeedModifier = 1, VisibilityGroup = 1 };
        // With 8 by 8 cells over the 64-wide zone, each cell spans 8 units. Column x == 2 is the
        // slow strip x 16..24 and cell (0, 0) is the bush x 0..8, y 0..8. Every other cell is set
        // to normal.
        var ground = new ZoneGround(8, 8, normal) { Types = new List<ZoneGround.Type> { normal } };
        for (int x = 0; x < 8; x++)
            for (int y = 0; y < 8; y++)
                ground.SetTypeAt(x, y, x == 2 ? slow : x == 0 && y == 0 ? bush : normal);
        var zone = new Zone { AABB = new Rect2(0, 0, 64, 64), Ground = ground };
        // The hull's corners, ±1 by ±10 about relative position 0.5, 0.5 of the 64-unit zone, give
        // the wall at x 31..33, y 22..42.
        zone.CollisionInformations.Add(new CollisionInformation
        {
            Transformation = new AssetTransformation { HasCollision = true, RelativePositionWithHeight = new Vec3(0.5f, 0.5f, 0), Rotation = Vec3.Zero, Scale = Vec3.One },
            CollisionHull = new[] { new Vec2(-1, -10), new Vec2(1, -10), new Vec2(1, 10), new Vec2(-1, 10) },
            IsHullConvex = true,
            IsLow = true,
        });
        // Only the first node lists a connection (index 1), so the road is one segment from (2,
        // 60) to (62, 60).
        var road = new MapRoads { Nodes = new List<MapRoads.Node> {
            new MapRoads.Node { Position = new Vec2(2, 60), ConnectedViaIndex = new List<int> { 1 } }, new MapRoads.Node { Position = new Vec2(62, 60) } } };
        // The serialized map replaces the copy's map.bin, so the host loads only this zone and
        // road.
        File.WriteAllBytes(Path.Combine(data, "map.bin"), SelleMex.Data.Data.Serialize(new Map { Bounds = new Rect2(0, 0, 64, 64), Zones = { zone }, Roads = new List<MapRoads> { road } }));
        // Speed 5 and the last sector factor, 0.75, give the per-tick steps asserted in the second
        // test. The stuck settings drive dir.IsStuck against the wall.
        File.WriteAllText(Path.Combine(data, "templates", "Walker.ini"),
            "[ACCharacter]\nHealthCurrent = 100\nHealthBaseMax = 100\nMoveSpeedBase = 5\nMoveSpeedEffectiveWithoutDirection = 5\n" +
            "MovementDirectionSectorModifiers = 1,1,0.9,0.9,0.75\n" +
            "[ACFarseer]\nInitialMass = 1000\nInitialRadius = 0.125\nInitialCollisionCategory = CharacterCategory\nInitialCollidesWithCategory = CharacterCollidesWithSoft\n" +
            "[ACMovementDirectional]\nOverTheEdgeDistance = 0.5\nStuckCheckThreshold = 0.2\nStuckCheckTimout = 1\n");
        File.WriteAllText(Path.Combine(data, "templates", "Marker.ini"),
            "[ACPosition]\nRadius = 1\n[ACSpatialGridStatic]\n[ACSpatialRadius]\nRadius = 30\n[ACStatic]\nAsset = rock\n[ACWatcher]\n[ACSpawnPoint]\n");
        File.WriteAllText(Path.Combine(data, "templates", "Rock.ini"),
            "[ACFarseer]\nIsStatic = true\nInitialRadius = 2\nInitialMass = 1\nCollisionCategory = 2\nCollidesWithCategory = 15\n[ACSpatialGridStatic]\n");
        File.AppendAllText(Path.Combine(data, "balancing.ini"), balancing);
        // The save file sits inside the data copy, which lets the first test rebuild a host from
        // Path.GetDirectoryName(SaveFile) alone.
        return new ServerHost(data, Path.Combine(data, "world.sav"));
    }

    /// <summary>
    /// Creates the entity from its template and teleports it, stamping the teleport with the host's
    /// TicksSinceLastRestart.
    /// </summary>
    private static Entity Spawn(ServerHost host, string template, Vec2 pos)
    {
        var e = host.World.EntityFactory.CreateFromTemplate(host.World.EntityWorld, template);
        PositionHelper.TeleportToPosition(e, pos, host.World.TicksSinceLastRestart, Farseer(host), true, true);
        return e;
    }

    /// <summary>
    /// Looked up on every call rather than cached, since the first test swaps in new hosts.
    /// </summary>
    private static ASFarseer Farseer(ServerHost host)
    {
        return host.World.EntityWorld.SystemManager.GetSystem<ASFarseer>();
    }

    // A player's BodyMovement commands, one a tick; returns the tick events.
    private static List<GameEvent> Walk(ServerHost host, Entity player, Vec2 step, int ticks)
    {
        // Each command is numbered one past SeqNrLastAccepted as read before its tick, and exactly
        // one tick runs per command. The events of all ticks are collected in order.
        var ste = player.GetComponent<ACMovementStepped>();
        var events = new List<GameEvent>();
        for (int i = 0; i < ticks; i++)
        {
            ste.UnprocessedMovementCommands.Enqueue(new BodyMovement { SeqNr = ste.SeqNrLastAccepted + 1, PositionChange = step });
            events.AddRange(host.Tick());
        }
        return events;
    }

    [Fact]
    public void PhysicsWorldFromMapHoldsBackCastsAndFindsPaths()
    {
        var host = Start();
        var fs = Farseer(host);
        var player = Spawn(host, "Character", new Vec2(28, 32));

        // Twenty steps of 0.4 would carry the player 8 units, from x 28 to 36, but the wall face
        // at x 31 holds it between 30 and 31.
        Walk(host, player, new Vec2(0.4f, 0), 20);
        Vec2 pos = player.GetPosition();
        Assert.InRange(pos.X, 30f, 31f);

        var hit = new FarseerHelper.RayCastHitInfo();
        // The horizontal ray at y 35 crosses the wall's span y 22..42, so it must stop near the
        // face at x 31.
        Assert.True(fs.RayCast(0, new Vec2(20, 35), new Vec2(40, 35), null, Hard, ref hit));
        Assert.InRange(hit.Position.X, 30.4f, 31.1f);
        // With CharacterCategory as the mask, the cast from 4 left to 4 right of the player
        // ignores the wall and reports the player's own body.
        Assert.True(fs.SphereCast(0, new Vec2(pos.X - 4, pos.Y), new Vec2(pos.X + 4, pos.Y), 0.2f, null, CollisionCategories.CharacterCategory, ref hit));
        Assert.Equal(player, hit.Entity);
        // The player stands left of the wall, whose span ends at y 22, so a 12-unit move down from
        // y 32 meets nothing and ends near y 20.
        fs.MoveSphereBodyWithCollision(player, player.GetComponent<ACFarseer>(), new Vec2(0, -12), Hard);
        Assert.InRange(player.GetPosition().Y, 19.5f, 21f);

        // No entity is excluded (null), so the player's own body fills its position just as the
        // wall fills (32, 32). (20, 50) is open ground.
        Assert.False(fs.IsPositionSphereEmpty(new Vec2(32, 32), 0.5f, null, Hard, 0));
        Assert.False(fs.IsPositionSphereEmpty(player.GetPosition(), 0.5f, null, Hard, 0));
        Assert.True(fs.IsPositionSphereEmpty(new Vec2(20, 50), 0.5f, null, Hard, 0));

        // Start and goal lie on either side of the wall at y 32, so the path must pass below y 22
        // or above y 42 and end exactly on the goal.
        var path = fs.AStarSearch(new Vec2(28, 32), new Vec2(36, 32));
        Assert.Equal(new Vec2(36, 32), path.Last());
        Assert.Contains(path, q => q.Y > 42 || q.Y < 22);
        // Both points lie at y 54, yet the path must climb past y 59, onto the segment along y 60.
        Assert.Contains(fs.AStarSearch(new Vec2(5, 54), new Vec2(60, 54)), q => q.Y > 59);   // the road is cheaper

        // Death takes the body out of Query and resurrection puts it back, with no tick in
        // between.
        EventBus.Broadcast(EventBusEvent.CHARACTER_DIES, player);
        Assert.Empty(fs.Query(player.GetPosition(), 1, 0));
        EventBus.Broadcast(EventBusEvent.CHARACTER_RESURRECTS, player);
        Assert.Equal(new[] { player }, fs.Query(player.GetPosition(), 1, 0));
        // The empty query is asserted only after one tick, giving the deletion that tick to take
        // effect.
        player.Delete();
        host.Tick();
        Assert.Empty(fs.Query(pos, 2, 0));

        // a character beside the wall stays there when the world resumes from a save
        var beside = Spawn(host, "Character", new Vec2(33.3f, 25));
        host.Tick();
        host.Save();
        host = new ServerHost(Path.GetDirectoryName(host.SaveFile), host.SaveFile);
        host.Tick();
        Assert.True(host.World.EntityWorld.EntityManager.GetEntityByUniqueId(beside.UniqueId).GetPosition().DistTo(new Vec2(33.3f, 25)) < 0.5f);

        // without the static grid the walls are bodies, and grid smoothing (on by default) is skipped
        fs = Farseer(Start("FarseerStaticCollisionAsGrid = false\nFarseerIgnoreStaticCollision = false\n"));
        Assert.True(fs.RayCast(0, new Vec2(20, 35), new Vec2(40, 35), null, Hard, ref hit));
    }

    [Fact]
    public void AiAndPlayerMoveWithSpeedModifiersAndSpeedHackIsPenalised()
    {
        // Turns the speed-hack penalty on, with zero minimum detections and a 0.5 s penalty, for
        // the player part of this test.
        var host = Start("SpeedHackPenaltyIsActive = true\nSpeedHackMinDetectionsToGetActive = 0\nSpeedHackPenaltyTime = 0.5\n");
        int cancels = 0;
        // Counts CANCEL_MOVE_ITEM_ACTIONS broadcasts; the walker's first move must raise at least
        // one.
        EventBus.AddListener<Entity>(EventBusEvent.CANCEL_MOVE_ITEM_ACTIONS, e => cancels++);

        var walker = Spawn(host, "Walker", new Vec2(10, 50));
        var dir = walker.GetComponent<ACMovementDirectional>();
        walker.GetComponent<ACCharacter>().LookAt = new Vec2(64, 50);
        dir.MoveDirection = new Vec2(1, 0);
        dir.TargetPosition = new Vec2(19, 50);
        host.Tick();
        // 5 units a second giving 0.5 per tick means one tick is 0.1 s. The later expected steps
        // use the same tick.
        Assert.Equal(10.5f, walker.GetPosition().X, 3);   // 5 a second on plain ground
        Assert.True(cancels > 0);
        // Ticks until the walker is well inside the slow strip that starts at x 16, so the next
        // step is wholly on slow ground: 5 × 0.5 × 0.1 = 0.25.
        while (walker.GetPosition().X < 16.5f)
            host.Tick();
        float x = walker.GetPosition().X;
        host.Tick();
        Assert.Equal(x + 0.25f, walker.GetPosition().X, 3);  // half speed on slow ground
        // Five ticks past IsTargetReached check that MoveDirection was cleared and that the walker
        // stays between 19 and 19.8.
        while (!dir.IsTargetReached)
            host.Tick();
        for (int i = 0; i < 5; i++)
            host.Tick();
        Assert.Equal(Vec2.Zero, dir.MoveDirection);
        Assert.InRange(walker.GetPosition().X, 19f, 19.8f);

        PositionHelper.TeleportToPosition(walker, new Vec2(29, 35), host.World.TicksSinceLastRestart, Farseer(host), true, true);
        walker.GetComponent<ACCharacter>().LookAt = new Vec2(0, 35);   // moving backwards: x0.75
        dir.MoveDirection = new Vec2(1, 0);
        dir.TargetPosition = new Vec2(40, 35);
        host.Tick();
        // Facing away from the move gives 5 × 0.75 × 0.1 = 0.375 per tick, taking the walker from
        // 29 to 29.375.
        Assert.Equal(29.375f, walker.GetPosition().X, 3);
        // The wall at x 31 stands between the walker and target x 40, so IsStuck must turn true
        // within 20 ticks.
        for (int i = 0; i < 20 && !dir.IsStuck; i++)
            host.Tick();
        Assert.True(dir.IsStuck);

        // Steps of 2 per tick are 20 units a second. Exactly one detection is expected from four
        // of them.
        var player = Spawn(host, "Character", new Vec2(10, 10));
        var events = Walk(host, player, new Vec2(2, 0), 4);
        var ste = player.GetComponent<ACMovementStepped>();
        Assert.Equal(1, ste.SpeedHackDetectedCount);
        Vec2 held = player.GetPosition();
        // These two commands span 0.2 s, inside the 0.5 s penalty.
        events.AddRange(Walk(host, player, new Vec2(2, 0), 2));
        Assert.Equal(held, player.GetPosition());   // commands are void during the penalty
        // Eight more ticks outlast the penalty. The popup text is compared with a
        // default-constructed Balancing, so it must be the default text.
        events.AddRange(Walk(host, player, new Vec2(2, 0), 8));
        Assert.Contains(events, e => e.Type == GameEvent.GameEventType.SHOW_POPUP_TO_ENTITY && e.Text == new Balancing().SpeedHackPopupText);

        // bodies moved by collision instead of velocity are measured by their steps too
        Artemis.System.EntitySystem.BlackBoard.GetBalancing().CharacterMovementBasedOnVelocity = false;
        var mover = Spawn(host, "Character", new Vec2(10, 14));
        Walk(host, mover, new Vec2(2, 0), 4);
        Assert.Equal(1, mover.GetComponent<ACMovementStepped>().SpeedHackDetectedCount);
    }

    [Fact]
    public void SpaceIndexFootprintsUnstuckVisibilityAndTracking()
    {
        // A watcher radius of 5 and grid cells of 8 feed the IsWatcherNearby checks further down.
        var host = Start("WatcherRadius = 5\nWatcherGridCellsSize = 8\n");
        var index = host.World.EntityWorld.SystemManager.GetSystem<ASSpatialIndex>();
        var player = Spawn(host, "Character", new Vec2(12, 40));
        var cha = player.GetComponent<ACCharacter>();
        // Marked as a player of clan 7 so that later POSITION_UPDATE events can be matched by
        // ClanId. Footprints last 1 s.
        cha.IsPlayerCharacter = true;
        player.GetComponent<ACOwner>().ClanId = 7;
        player.GetComponent<ACFootsteps>().Duration = 1;
        var found = new UKList<Entity>();
        index.QueryEntities(new Vec2(12, 40), 1, found);
        Assert.Contains(player, found);

        // Ten steps of 0.4 take the player from x 12 to 16. Four footprints are expected, one of
        // them within 1.5 of (14, 40).
        var events = Walk(host, player, new Vec2(0.4f, 0), 10);
        found.Clear();
        index.QueryEntities(player.GetPosition(), 0.5f, found);
        Assert.Equal(new[] { player }, found);
        Assert.Equal(4, index.FootstepIndex.Count);
        var steps = new UKList<SelleMex.Game.Spatial.ISpatialObject>();
        index.FootstepIndex.Index.Query(new Vec2(14, 40), 1.5f, steps);
        Assert.NotEmpty(steps);
        // Eleven ticks are 1.1 s, more than the 1 s Duration, so every footprint must be gone.
        for (int i = 0; i < 11; i++)
            host.Tick();
        Assert.Equal(0, index.FootstepIndex.Count);   // a second later they are gone

        // (32, 30) is inside the wall. One tick with UnstuckRequested must move the player to a
        // spot where its 0.125 body, ignoring itself, has room.
        PositionHelper.TeleportToPosition(player, new Vec2(32, 30), host.World.TicksSinceLastRestart, Farseer(host), true, true);
        cha.UnstuckRequested = true;
        host.Tick();
        Assert.True(Farseer(host).IsPositionSphereEmpty(player.GetPosition(), 0.125f, player, Hard, 0));
        Assert.InRange(player.GetPosition().X, 15.5f, 16.5f);   // the newest footprint (at 16) before the older ones

        var marker = Spawn(host, "Marker", new Vec2(50, 50));
        // The walker starts in the bush cell (x 0..8, y 0..8), which must give it visibility group
        // 1.
        var walker = Spawn(host, "Walker", new Vec2(4, 4));
        for (int i = 0; i < 60; i++)
            events.AddRange(host.Tick());
        Assert.Contains(events, e => e.Type == GameEvent.GameEventType.POSITION_UPDATE && e.ClanId == 7 && e.Position == player.GetPosition());
        Assert.Contains(events, e => e.Type == GameEvent.GameEventType.STATIC_POSITION);
        // The marker at (50, 50) has spatial radius 30. (22, 50) is 28 away and found; (10, 10) is
        // about 56.6 away and not.
        found.Clear();
        index.QueryEntities(new Vec2(22, 50), 1, found);
        Assert.Contains(marker, found);
        found.Clear();
        index.QueryEntities(new Vec2(10, 10), 1, found);
        Assert.DoesNotContain(marker, found);
        Assert.True(host.World.EntityWorld.SystemManager.GetSystem<ASWatcherNearby>().IsWatcherNearby(new Vec2(40, 40)));
        Assert.False(host.World.EntityWorld.SystemManager.GetSystem<ASWatcherNearby>().IsWatcherNearby(new Vec2(2, 2)));
        Assert.Equal(1, walker.GetComponent<ACCharacter>().VisibilityGroup);
        // The player stands outside the bush, so under default balancing the walker inside it is
        // HIDDEN from the player.
        Assert.Equal(VisibilityHelper.VisibilityType.HIDDEN, VisibilityHelper.GetVisibility(player, cha, walker, new Balancing()));
        var monitor = player.GetComponent<ACChangeMonitor>();
        // After more than 50 ticks of standing still no change is recorded. Changing only LookAt
        // must record a change on the very next tick.
        Assert.True(monitor.TickOfLastChange < host.World.Clock.Ticks - 50);   // standing still is no change
        cha.LookAt = player.GetPosition() + new Vec2(0, 5);
        host.Tick();
        Assert.Equal(host.World.Clock.Ticks, monitor.TickOfLastChange);

        // (-20, 10) lies outside the 0..64 map, and the walker must be inactive within 5 ticks.
        PositionHelper.TeleportToPosition(walker, new Vec2(-20, 10), host.World.TicksSinceLastRestart, Farseer(host), true, true);
        for (int i = 0; i < 5; i++)
            host.Tick();
        Assert.False(walker.IsActive);
        // With an ACAccount, the same move off the map leads to a respawn near the marker, the
        // only spawn point.
        player.AddComponent(new ACAccount());
        PositionHelper.TeleportToPosition(player, new Vec2(-20, 10), host.World.TicksSinceLastRestart, Farseer(host), true, true);
        for (int i = 0; i < 5; i++)
            host.Tick();
        Assert.InRange(player.GetPosition().DistTo(marker.GetPosition()), 1f, 4f);   // respawned at the spawn point
    }

    [Fact]
    public void FreePositionSearchesLookAllRoundAndSkipBlockedSpots()
    {
        var host = Start();
        var fs = Farseer(host);
        // the map corner: up and right of (63, 63) all is border, so only a search all round finds room
        Assert.True(PositionHelper.TryToGetFreePositionRandom(fs, new Vec2(63, 63), 3, 0.5f, 60, out Vec2 free, 0));
        // The spot found must not lie beyond 63 on either axis, toward the map border.
        Assert.True(free.X <= 63 && free.Y <= 63);
        // The ring search starts inside the wall and must return a spot outside its x span 31..33.
        // Value throws if the result is null, failing the test.
        Vec2? ring = PositionHelper.TryToFindEmptyPositionIncreasingRadius(new Vec2(32, 32), 0.5f, 6, 6, fs, Hard, 0, 8);
        Assert.True(ring.Value.X < 31 || ring.Value.X > 33);
        // With smaller values, the search finds no free spot and returns null.
        Assert.Null(PositionHelper.TryToFindEmptyPositionIncreasingRadius(new Vec2(32, 32), 0.5f, 0.5f, 3, fs, Hard, 0));
    }

    [Fact]
    public void StaticEntityBlocksBodiesCastsAndPathsUntilRemoved()
    {
        var host = Start();
        var fs = Farseer(host);
        // A rock of radius 2 at (12, 10) covers x 10..14, so the path along y 10 must bend more
        // than 2 units off that line.
        var rock = Spawn(host, "Rock", new Vec2(12, 10));
        var player = Spawn(host, "Character", new Vec2(6, 10));
        var path = fs.AStarSearch(new Vec2(6, 10), new Vec2(18, 10));
        Assert.Contains(path, q => Math.Abs(q.Y - 10) > 2);

        // Twenty steps of 0.4 would take the player 8 units, to x 14; the rock's edge at x 10
        // stops it between 9 and 10.
        Walk(host, player, new Vec2(0.4f, 0), 20);
        Assert.InRange(player.GetPosition().X, 9f, 10f);   // pushed back by the rock's body
        var hit = new FarseerHelper.RayCastHitInfo();
        // A vertical ray through x 12 with the projectile mask reports the rock itself as the hit
        // entity.
        Assert.True(fs.RayCast(0, new Vec2(12, 0), new Vec2(12, 20), null, CollisionCategories.ProjectileCollidesWith, ref hit));
        Assert.Equal(rock, hit.Entity);

        rock.Delete();
        host.Tick();
        // Once the rock is deleted and a tick has run, the path is only its two end points.
        Assert.Equal(2, fs.AStarSearch(new Vec2(6, 10), new Vec2(18, 10)).Count);

        // of two overlapping rocks, the one left keeps the cells they shared blocked
        var first = Spawn(host, "Rock", new Vec2(10, 10));
        Spawn(host, "Rock", new Vec2(12, 10));
        first.Delete();
        host.Tick();
        Assert.Contains(fs.AStarSearch(new Vec2(11, 1), new Vec2(11, 19)), q => q.X < 10 || q.X > 14);
    }
}
