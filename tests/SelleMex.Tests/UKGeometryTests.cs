/*
 * Checks UKPolygonMath on an L shape and a 2×2 square, UKImageVectorization on 16×16 painted
 * textures, and UKHermitePathAndTime, UKEquation, UKPlayerPrefs and extension methods against
 * small hand-computed values. The static shape lists are only read, so the asserts in one test
 * don't affect another.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

// Polygon math, image vectorization, the Hermite path and the small kit helpers.
public class UKGeometryTests
{
    /// <summary>
    /// The L covers three unit squares, so its area is 3, and its one reflex corner is at (1, 1).
    /// </summary>
    static readonly List<Vector2> LShape = new List<Vector2> { new Vector2(0, 0), new Vector2(2, 0), new Vector2(2, 1), new Vector2(1, 1), new Vector2(1, 2), new Vector2(0, 2) };
    static readonly List<Vector2> Square = new List<Vector2> { new Vector2(0, 0), new Vector2(2, 0), new Vector2(2, 2), new Vector2(0, 2) };

    [Fact]
    public void PolygonMathTriangulatesTestsPointsCutsClipsAndMerges()
    {
        var polygon = new UKPolygonMath.Polygon(LShape);
        var triangles = polygon.Triangulate();
        // Six vertices give 6 − 2 = 4 triangles, and their areas sum to the L's area of 3.
        Assert.Equal(4, triangles.Count);
        Assert.Equal(3f, triangles.Sum(t => Math.Abs(t.Area())), 3);
        // The point (0.5, 1.5) lies in the upper arm, while (1.5, 1.5) lies in the notch cut from
        // the square.
        Assert.True(polygon.Contains(new Vector2(0.5f, 1.5f)));
        Assert.False(polygon.Contains(new Vector2(1.5f, 1.5f)));
        Assert.True(UKPolygonMath.SimplePolygonContainsPoint(LShape, new Vector2(1.5f, 0.5f)));
        Assert.False(UKPolygonMath.SimplePolygonContainsPoint(LShape, new Vector2(1.5f, 1.5f)));
        // The hull drops only the reflex corner (1, 1); ordering by index in LShape makes the
        // comparison independent of the hull's point order.
        Assert.Equal(LShape.Where(p => p != new Vector2(1, 1)), UKPolygonMath.ConvexHull(LShape, 0.001f).OrderBy(p => LShape.IndexOf(p)));

        var wobbly = new List<Vector2> { new Vector2(0, 0), new Vector2(1, 0.01f), new Vector2(2, 0), new Vector2(3, 0.02f), new Vector2(4, 0), new Vector2(4, 2) };
        // The dips of 0.01 and 0.02 fall within the 0.1 tolerance, so the bottom edge collapses to
        // its two end points.
        Assert.Equal(new[] { new Vector2(0, 0), new Vector2(4, 0), new Vector2(4, 2) }, UKPolygonMath.SimplifyPolygon(wobbly, 0.1f));
        // In this vertex order, the edges (0,0)-(2,2) and (2,0)-(0,2) cross.
        Assert.True(UKPolygonMath.HasPolygonIntersections(new List<Vector2> { new Vector2(0, 0), new Vector2(2, 2), new Vector2(2, 0), new Vector2(0, 2) }, 0.001f));
        Assert.False(UKPolygonMath.HasPolygonIntersections(LShape, 0.001f));

        // The vertical line x = 1 cuts the square; two of the returned pieces lie left of it and
        // two right of it, within the 0.001 tolerance.
        var pieces = UKPolygonMath.CutPolygonWithLine(new UKPolygonMath.Polygon(Square), new Vector2(1, -1), new Vector2(1, 3), 0.001f);
        Assert.Equal(2, pieces.Count(p => p.Bounds.xMax <= 1.001f));
        Assert.Equal(2, pieces.Count(p => p.Bounds.xMin >= 0.999f));

        // Clipping to the box from (1,1) to (3,3) leaves the square's upper right quarter, a unit
        // square with bounds 1 to 2 on both axes; rounding to 3 places absorbs float error.
        var clipped = Assert.Single(UKPolygonMath.IntersectPolygonWithAABB(Square, Rect.MinMaxRect(1, 1, 3, 3), 0.001f, 100));
        Assert.Equal(4, clipped.Points.Count);
        var bounds = clipped.Bounds;
        Assert.Equal(new[] { 1f, 1f, 2f, 2f }, new[] { bounds.xMin, bounds.yMin, bounds.xMax, bounds.yMax }.Select(v => (float)Math.Round(v, 3)));

        // Merging the four triangles restores the six corners of the L; both sides are sorted
        // because the point order is not checked.
        var merged = Assert.Single(UKPolygonMath.CollapseTriangles(triangles, 0.001f, 100));
        Assert.Equal(LShape.OrderBy(p => p.x).ThenBy(p => p.y), merged.Points.OrderBy(p => p.x).ThenBy(p => p.y));
    }

    /// <summary>
    /// Paints the given color where inside holds and transparent black elsewhere.
    /// </summary>
    static Texture2D Paint(Color color, Func<int, int, bool> inside)
    {
        var texture = new Texture2D(16, 16);
        for (int y = 0; y < 16; y++)
        {
            for (int x = 0; x < 16; x++)
            {
                texture.SetPixel(x, y, inside(x, y) ? color : new Color(0, 0, 0, 0));
            }
        }
        return texture;
    }

    [Fact]
    public void VectorizationTracesStrokesAndOutlinesOfATexture()
    {
        var config = new UKImageVectorization.RasterConfig
        {
            MaxLinePoints = 100, SimplifyEpsion = 0.5f, ConnectionDistance = 3, CenterMaxCellOverSize = 1, MinLinePoints = 2,
            MaxNeighbours = 3, ExpandScanDelta = 2, SimplifyRuns = 1, FloodFillAlphaCancelsColor = true, FloodFillColorResolution = 100,
        };
        var axisX = new Vector3(1, 0, 0);
        var axisY = new Vector3(0, 0, 1);
        // A T of 3-pixel strokes whose centre lines are y = 8 and x = 8.
        var strokes = Paint(Color.red, (x, y) => (y >= 7 && y <= 9 && x >= 2 && x <= 13) || (x >= 7 && x <= 9 && y >= 2 && y < 7));
        // The result holds the traced lines in a, the connections between lines in b and their
        // colors in c; a pixel counts when its alpha exceeds 0.5.
        var paths = UKImageVectorization.BuildPaths(strokes, config, null, (x, y, c) => c.a > 0.5f);
        // The T yields two centre lines, each lying on y = 8 or x = 8, and one connection joining
        // two different lines.
        Assert.Equal(2, paths.a.Count);
        Assert.All(paths.a.SelectMany(l => l), p => Assert.True(p.x == 8 || p.y == 8));
        Assert.All(paths.c, c => Assert.Equal(1f, c.r));
        var joint = Assert.Single(paths.b);
        Assert.NotEqual(joint.LineIndexA, joint.LineIndexB);
        var nodes = UKImageVectorization.CreateNodes(paths.a, paths.b, axisX, axisY);
        // CreateNodes gives one node per line point, and each link is counted from both ends, so
        // the links number nodes − 1.
        Assert.Equal(paths.a.Sum(l => l.Count), nodes.Count);
        Assert.Equal(nodes.Count - 1, nodes.Sum(n => n.Connected.Count) / 2);

        // A filled square gives one closed outline and no connection of the line to itself.
        config.IsArea = true;
        config.MinLinePoints = 3;
        var outline = UKImageVectorization.BuildPaths(Paint(Color.blue, (x, y) => x >= 4 && x <= 11 && y >= 4 && y <= 11), config, null, (x, y, c) => c.a > 0.5f);
        Assert.Empty(outline.b);
        Assert.All(UKImageVectorization.CreateNodes(outline.a, outline.b, axisX, axisY), n => Assert.DoesNotContain(n, n.Connected));
        var area = Assert.Single(UKImageVectorization.CreateAreas(outline.a, outline.b, outline.c, axisX, axisY));
        Assert.Equal(1f, area.Color.b);
        Assert.All(area.PointsOld, p => Assert.True(p.x == 4 || p.x == 11 || p.y == 4 || p.y == 11));
        // CenterOld is in image x/y, and Center maps it through axisX and axisY, so image y lands
        // on z.
        Assert.Equal(area.CenterOld.x, area.Center.x);
        Assert.Equal(area.CenterOld.y, area.Center.z);

        // Full red and a dark green are different colours, so they are different regions.
        Assert.Equal(new[] { 1, 2 }, UKImageVectorization.CalculateFloodFillRegions(new[] { new Color(1, 0, 0, 1), new Color(0, 0.01f, 0, 1) }, 2, 1));
    }

    [Fact]
    public void HermitePathParabolaPlayerPrefsAndExtensions()
    {
        var path = new UKHermitePathAndTime<string>();
        path.AddPointInTime(0, new Vector3(0, 0, 0), "a");
        path.AddPointInTime(2, new Vector3(2, 0, 0), "c");
        path.AddPointInTime(1, new Vector3(1, 1, 0), "b");
        path.AddPointInTime(3, new Vector3(3, 0, 0), "d");
        // Points added out of time order are kept sorted by time.
        Assert.Equal("abcd", string.Concat(path.EnumPoints().Select(p => p.Param)));
        Assert.Equal(new Vector3(1, 1, 0), path.GetPointAt(1));
        // Halfway from (1,1,0) to (2,0,0), the curve stays above the straight-line height of 0.5,
        // at 0.5625.
        Vector3 between = path.GetPointAt(1.5f);
        Assert.Equal(1.5f, between.x, 4);
        Assert.Equal(0.5625f, between.y, 4);
        // Times outside 0 to 3 clamp to the first and last point.
        Assert.Equal(new Vector3(0, 0, 0), path.GetPointAt(-1));
        Assert.Equal(new Vector3(3, 0, 0), path.GetPointAt(9));

        // This is a parabola of height 2 over a width of 4: it is 0 at x = 0 and x = 4, peaks at 2
        // when x = 2, and gives 2·(1 − 1/4) = 1.5 at x = 1.
        Assert.Equal(new[] { 0f, 1.5f, 2f, 0f }, new[] { 0f, 1f, 2f, 4f }.Select(x => UKEquation.ThrowParable(2, 4, x)));

        UKPlayerPrefs.SetBool("ukkit.music", false);
        Assert.False(UKPlayerPrefs.GetBool("ukkit.music", true));
        // A key that was never set returns the given default.
        Assert.True(UKPlayerPrefs.GetBool("ukkit.unset", true));

        Assert.True(Rect.MinMaxRect(0, 0, 4, 4).ContainsOther(Rect.MinMaxRect(0, 1, 4, 3)));
        Assert.False(Rect.MinMaxRect(0, 0, 4, 4).ContainsOther(Rect.MinMaxRect(3, 3, 5, 5)));
        // Overlapping matches count, so "aa" occurs twice in "aaa", at positions 0 and 1.
        Assert.Equal(2, "aaa".CountSubstring("aa"));
        // Every element is followed by ", ", the last one included.
        Assert.Equal("[1, 2, ]", new[] { 1, 2 }.ContentToString());
        var transform = new Transform { localPosition = new Vector3(1, 2, 3), localScale = new Vector3(2, 2, 2) };
        transform.ResetTransformLocal();
        Assert.Equal(Vector3.zero, transform.localPosition);
        Assert.Equal(Vector3.one, transform.localScale);
    }
}
