// Host for the Unity helper kit (UK*): does the Unity engine's part (creates the objects, runs the
// frame loop, fills a texture) and prints each kit job's result.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using UnityEngine;

static class Program
{
    // Unity calls a MonoBehaviour's private Update once per frame.
    static readonly MethodInfo RunnerUpdate = typeof(UKCommandRunner).GetMethod("Update", BindingFlags.Instance | BindingFlags.NonPublic);

    class WaitFor : UKCommandWaitConditionCallback
    {
        public WaitFor(Func<bool> condition) : base(condition) { }
    }

    /// <summary>
    /// Steps the runner like a frame loop until its enabled flag turns false or 600 frames pass,
    /// about ten seconds at the 16 ms sleep; returns the number of frames run.
    /// </summary>
    static int RunFrames(UKCommandRunner runner)
    {
        int frames = 0;
        while (runner.enabled && frames < 600)
        {
            // UKUnityThread is pumped ahead of the runner each frame; in Main, only the callback a
            // worker thread hands to UKUnityThread.Run sets loaded.
            UKUnityThread.Update();
            RunnerUpdate.Invoke(runner, null);
            frames++;
            Thread.Sleep(16);
        }
        return frames;
    }

    static string Points(IEnumerable<Vector2> points)
    {
        return string.Join(" ", points.Select(p => p.ToString()));
    }

    static void Main()
    {
        // Command kit driven by the runner's Update.
        var runner = new UKCommandRunner();
        var log = new List<string>();
        bool loaded = false;
        var spark = new GameObject();
        // Steps run in queue order: start the worker thread, wait for loaded, run a 0.2 s wait
        // beside a logging call, destroy spark, then give the destroyed object to the lifetime
        // command.
        runner.CancelAssignAndExecute(new UKCommandQueue()
            .AddCommand(new UKCommandBlockingCall(() => new Thread(() => UKUnityThread.Run(() => loaded = true)).Start()))
            .AddCommand(new WaitFor(() => loaded))
            .AddCommand(new UKCommandParallel()
                .AddCommand(new UKCommandWaitSeconds(0.2f))
                .AddCommand(new UKCommandBlockingCall(() => log.Add("blocking call ran"))))
            .AddCommand(new UKCommandBlockingCall(() => UnityEngine.Object.Destroy(spark)))
            .AddCommand(new UKCommandGameObjectLifetime(spark)));
        int frames = RunFrames(runner);
        Console.WriteLine($"commands: queue (call, wait for a worker thread, parallel wait and call, lifetime of a destroyed object): success={runner.IsFinishedSuccessful()} after {frames} frames, {string.Join(", ", log)}");

        // Kept so its state can be read afterwards: 60 s at 16 ms a frame is about 3750 frames,
        // far past RunFrames' cap of 600, so this wait cannot end on its own here.
        var longWait = new UKCommandWaitSeconds(60);
        runner.CancelAssignAndExecute(new UKCommandParallel()
            .AddCommand(longWait)
            .AddCommand(new UKCommandBlockingCall(() => throw new InvalidOperationException("failed"))));
        RunFrames(runner);
        Console.WriteLine($"commands: parallel with a failing call: error={runner.IsFinishedError()}, 60 s wait cancelled={longWait.IsFinishedError()}");

        var effect = new GameObject();
        runner.CancelAssignAndExecute(new UKCommandGameObjectLifetime(effect));
        // One direct Update steps the runner with the lifetime command assigned before OnDestroy
        // is called; effect == null then uses Unity's comparison, under which a destroyed object
        // equals null.
        RunnerUpdate.Invoke(runner, null);
        runner.OnDestroy();
        Console.WriteLine($"commands: runner destroyed: linked object destroyed={effect == null}");

        // Polygon math on an L shape and a square.
        var shape = new List<Vector2> { new Vector2(0, 0), new Vector2(2, 0), new Vector2(2, 1), new Vector2(1, 1), new Vector2(1, 2), new Vector2(0, 2) };
        var square = new List<Vector2> { new Vector2(0, 0), new Vector2(2, 0), new Vector2(2, 2), new Vector2(0, 2) };
        var polygon = new UKPolygonMath.Polygon(shape);
        var triangles = polygon.Triangulate();
        // Absolute areas keep the triangles' winding from flipping the sign; the sum should be 3,
        // the 2x2 square less its missing top right 1x1 corner.
        Console.WriteLine($"triangulate L shape: {triangles.Count} triangles, area {triangles.Sum(t => Mathf.Abs(t.Area()))}");
        // (0.5,1.5) lies in the L's upper arm and (1.5,1.5) in the missing corner; the inward
        // corner at (1,1) makes the L non-convex and is the one corner off its hull.
        Console.WriteLine($"contains (0.5,1.5)={polygon.Contains(new Vector2(0.5f, 1.5f))} (1.5,1.5)={UKPolygonMath.SimplePolygonContainsPoint(shape, new Vector2(1.5f, 1.5f))}, convex={UKPolygonMath.IsConvex(shape)}");
        Console.WriteLine($"convex hull: {Points(UKPolygonMath.ConvexHull(shape, 0.001f))}");
        // Its bumps of 0.01 and 0.02 off the x axis lie well inside the 0.1 tolerance given to
        // SimplifyPolygon.
        var wobbly = new List<Vector2> { new Vector2(0, 0), new Vector2(1, 0.01f), new Vector2(2, 0), new Vector2(3, 0.02f), new Vector2(4, 0), new Vector2(4, 2) };
        Console.WriteLine($"simplify: {Points(UKPolygonMath.SimplifyPolygon(wobbly, 0.1f))}");
        // Edges (0,0)-(2,2) and (2,0)-(0,2) cross at (1,1); no two edges of the L cross.
        var bowTie = new List<Vector2> { new Vector2(0, 0), new Vector2(2, 2), new Vector2(2, 0), new Vector2(0, 2) };
        Console.WriteLine($"self-intersection: bow tie={UKPolygonMath.HasPolygonIntersections(bowTie, 0.001f)} L shape={UKPolygonMath.HasPolygonIntersections(shape, 0.001f)}");
        // The line x=1 runs from y=-1 to y=3, past the square's height of 0 to 2, so it splits the
        // square into two 1x2 halves; the clip below keeps only the overlap (1,1)-(2,2).
        var halves = UKPolygonMath.CutPolygonWithLine(new UKPolygonMath.Polygon(square), new Vector2(1, -1), new Vector2(1, 3), 0.001f);
        Console.WriteLine($"cut square at x=1: {halves.Count} pieces, {halves.Count(p => p.Bounds.xMax <= 1)} left of the line");
        var clipped = UKPolygonMath.IntersectPolygonWithAABB(square, Rect.MinMaxRect(1, 1, 3, 3), 0.001f, 100);
        Console.WriteLine($"clip square to rect (1,1)-(3,3): {string.Join(" / ", clipped.Select(p => Points(p.Points)))}");
        // Reads merged[0], so at least one polygon must come back; the L's outline has six
        // corners.
        var merged = UKPolygonMath.CollapseTriangles(triangles, 0.001f, 100);
        Console.WriteLine($"merge the L's triangles: {merged.Count} polygon, {merged[0].Points.Count} corners");

        // Vectorization of a texture with a red T stroke and of one with a blue square.
        var config = new UKImageVectorization.RasterConfig
        {
            MaxLinePoints = 100, SimplifyEpsion = 0.5f, ConnectionDistance = 3, CenterMaxCellOverSize = 1, MinLinePoints = 2,
            MaxNeighbours = 3, ExpandScanDelta = 2, SimplifyRuns = 1, FloodFillAlphaCancelsColor = true, FloodFillColorResolution = 100,
        };
        // Bar: x 2 to 13, y 7 to 9; stem: x 7 to 9, y 2 to 6, meeting the bar's lower edge.
        var strokes = Paint(16, 16, Color.red, (x, y) => (y >= 7 && y <= 9 && x >= 2 && x <= 13) || (x >= 7 && x <= 9 && y >= 2 && y < 7));
        var paths = UKImageVectorization.BuildPaths(strokes, config, null, (x, y, c) => c.a > 0.5f);
        var nodes = UKImageVectorization.CreateNodes(paths.a, paths.b, new Vector3(1, 0, 0), new Vector3(0, 0, 1));
        // Halves the summed neighbour counts so that an edge listed at both of its nodes counts
        // once.
        Console.WriteLine($"vectorize T stroke: lines {string.Join(" | ", paths.a.Select(Points))}; {paths.b.Count} connection; {nodes.Count} nodes, {nodes.Sum(n => n.Connected.Count) / 2} edges");
        // config is changed in place after the T run, so these settings apply only to the square,
        // an 8x8 block with x and y from 4 to 11.
        config.IsArea = true;
        config.MinLinePoints = 3;
        var field = Paint(16, 16, Color.blue, (x, y) => x >= 4 && x <= 11 && y >= 4 && y <= 11);
        var outline = UKImageVectorization.BuildPaths(field, config, null, (x, y, c) => c.a > 0.5f);
        var areas = UKImageVectorization.CreateAreas(outline.a, outline.b, outline.c, new Vector3(1, 0, 0), new Vector3(0, 0, 1));
        Console.WriteLine($"vectorize blue square: {areas.Count} area, outline {Points(outline.a[0])}, centre {areas[0].Center}, blue={areas[0].Color.b}");

        // Hermite path, parabola, player prefs and extensions.
        var path = new UKHermitePathAndTime<string>();
        // Added out of time order (2 before 1), so the printed times show the order EnumPoints
        // keeps; 9 lies past the last time, 3.
        path.AddPointInTime(0, new Vector3(0, 0, 0), "start");
        path.AddPointInTime(2, new Vector3(2, 0, 0), "turn");
        path.AddPointInTime(1, new Vector3(1, 1, 0), "top");
        path.AddPointInTime(3, new Vector3(3, 0, 0), "end");
        Console.WriteLine($"Hermite path: times {string.Join(",", path.EnumPoints().Select(p => p.Time))}, at 1 {path.GetPointAt(1)}, at 1.5 {path.GetPointAt(1.5f)}, at 9 {path.GetPointAt(9)}");
        Console.WriteLine($"ThrowParable(height 2, width 4): x=0 {UKEquation.ThrowParable(2, 4, 0)}, x=1 {UKEquation.ThrowParable(2, 4, 1)}, x=2 {UKEquation.ThrowParable(2, 4, 2)}");
        UKPlayerPrefs.SetBool("music", false);
        Console.WriteLine($"player prefs: music={UKPlayerPrefs.GetBool("music", true)}, unset={UKPlayerPrefs.GetBool("unset", true)}");
        var transform = new Transform { localPosition = new Vector3(1, 2, 3), localScale = new Vector3(2, 2, 2) };
        transform.ResetTransformLocal();
        // "aaa" holds "aa" twice if overlapping matches count and once if not, so the output shows
        // which rule applies.
        Console.WriteLine($"extensions: rect contains={Rect.MinMaxRect(0, 0, 4, 4).ContainsOther(Rect.MinMaxRect(1, 1, 3, 3))}, \"aaa\" holds \"aa\" {"aaa".CountSubstring("aa")}x, "
            + $"reset transform {transform.localPosition} {transform.localScale}, list {new[] { 1, 2 }.ContentToString()}");

        // Message channel: receiver A answers "ping" with "pong" from inside its callback.
        var channel = new PrilaRia.Common.Messages.MessageChannelBlocking<string>();
        var delivered = new List<string>();
        // A publishes "pong" while "ping" is still being delivered; the printed order shows
        // whether B gets "ping" before A gets "pong".
        channel.Subscribe(m => { delivered.Add("A " + m); if (m == "ping") channel.Publish("pong"); });
        channel.Subscribe(m => delivered.Add("B " + m));
        channel.Publish("ping");
        Console.WriteLine($"message channel, A answers ping with pong: {string.Join(", ", delivered)}");
    }

    /// <summary>
    /// Fills pixels row by row from y 0: color where inside holds, else transparent black, whose
    /// alpha of 0 fails the a &gt; 0.5 tests in Main.
    /// </summary>
    static Texture2D Paint(int width, int height, Color color, Func<int, int, bool> inside)
    {
        var texture = new Texture2D(width, height);
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                texture.SetPixel(x, y, inside(x, y) ? color : new Color(0, 0, 0, 0));
            }
        }
        return texture;
    }
}
