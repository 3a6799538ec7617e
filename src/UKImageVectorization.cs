/*
 * Converts a raster image into vector lines and connections, and from them into graph nodes or
 * coloured area outlines. BuildPaths does the main work in stages. It measures each pixel's
 * distance to the region border and labels same-colour regions by flood fill. It then picks
 * candidate cells, which are ridge cells or, in area mode, border cells. Next it grows chains of
 * cells greedily in both directions from the first free cell, drops short chains and simplifies
 * the rest. Finally it links line ends to nearby points of other lines. CreateNodes and
 * CreateAreas take those results and map 2D points into 3D with two axis vectors, while
 * RemoveHoles is a separate in-place cleanup pass on pixel arrays.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using System.Text;

public static class UKImageVectorization {

    /// <summary>
    /// Settings read by BuildPaths; the fields it reads are described where it uses them.
    /// </summary>
    [Serializable]
    public struct RasterConfig {
                public int CellSize;
        public float ExpandCells;
        public int MaxLinePoints;
        public float SimplifyEpsion;
        public float ConnectionDistance;
        public bool IsArea;
        public int CenterMaxCellOverSize;
        public bool FixCrossings;
        public int MinLinePoints;
        public int MaxNeighbours;
                public int ExpandScanDelta;
        public int SimplifyRuns;
        public bool FloodFillAlphaCancelsColor;
        public int FloodFillColorResolution;
    }

    /// <summary>
    /// Counts how many points share the smallest distance (plus the optional extra term). Comparing
    /// against float.Epsilon makes this practically an exact-equality tie test.
    /// </summary>
    private static int CountNearest(List<Vector2> l, Vector2 p, Vector2 preferredDir, Func<Vector2, Vector2, float> additionalDistanceFun = null) {
        float bestDist = float.MaxValue;
        int bestCount = 0;
        l = l.OrderByDescending(other => Vector2.Dot(other - p, preferredDir)).ToList();
        for (int i = 0; i < l.Count; i++) {
            float extraDist = 0f;
            if (additionalDistanceFun != null) {
                extraDist = additionalDistanceFun(p, l[i]);
            }
            var dist = Vector2.Distance(l[i], p) + extraDist;
            if (dist < bestDist) {
                bestDist = dist;
                bestCount = 1;
            }
            else if (Mathf.Abs(dist-bestDist) < float.Epsilon) {
                bestCount++;
            }
        }
        return bestCount;
    }

    /// <summary>
    /// Scores each point as 2·(distance + extra) + (1 − dot(direction to point, preferredDir)) and
    /// returns the lowest; for a unit preferredDir the penalty lies in 0..2. Example: a point 1
    /// ahead scores 2, a point 1 behind scores 4. With a zero preferredDir the penalty is a
    /// constant 1, so this becomes a plain nearest search. An empty list returns 0, and ties keep
    /// the earlier index.
    /// </summary>
    public static int FindNearest(List<Vector2> l, Vector2 p, Vector2 preferredDir, Func<Vector2, Vector2, float> additionalDistanceFun = null) {
        float bestVal = float.MaxValue;
        int bestIndex = 0;

        for (int i = 0; i < l.Count; i++) {
            float extraDist = 0f;
            if (additionalDistanceFun != null) {
                extraDist = additionalDistanceFun(p, l[i]);
            }
            var otherDir = (l[i] - p).normalized;
            float turnAwayFromPreferredPenality = (1f-Vector2.Dot(otherDir, preferredDir));
            var val = (Vector2.Distance(l[i], p) + extraDist)*2f + turnAwayFromPreferredPenality;
            if (val < bestVal) {
                bestIndex = i;
                bestVal = val;
            }
        }

        return bestIndex;
    }


    /// <summary>
    /// Links point PointIndexA of line LineIndexA to point PointIndexB of line LineIndexB; the
    /// indices refer to the line list as BuildPaths returns it.
    /// </summary>
    public struct Connection {
        public int LineIndexA;
        public int LineIndexB;
        public int PointIndexA;
        public int PointIndexB;
        public override string ToString() {
            return $"[Connection LIA={LineIndexA} LIB{LineIndexB} PIA={PointIndexA} PIB{PointIndexB}]";
        }
    }
    /// <summary>
    /// Returns (line index, point index) of the point nearest to p on any line except the ignored
    /// one. If no other line exists, the result stays (0, 0).
    /// </summary>
    public static UKTuple<int, int> FindLineInDist(List<List<Vector2>> lines, int ignoreThisLineIndex, Vector2 p) {
        int index = 0;
        int pointIndex = 0;

        float bestDist = float.MaxValue;
        for (int i = 0; i < lines.Count; i++) {
            if (i != ignoreThisLineIndex) {
                int nearest = FindNearest(lines[i], p, Vector2.zero);
                float dist = Vector2.Distance(p, lines[i][nearest]);
                if (dist < bestDist) {
                    bestDist = dist;
                    index = i;
                    pointIndex = nearest;
                }
            }
        }

        return new UKTuple<int, int>(index, pointIndex);
    }

    /// <summary>
    /// Graph vertex built by CreateNodes; Id is 1-based, and Connected holds neighbours in both
    /// directions.
    /// </summary>
    public class Node {
        public int Id;
        public Vector3 Position;
        public List<Node> Connected;
        public Vector2 OldPosition2D;

        /// <summary>
        /// Returns the first neighbour that is not the given node, or null when there is none.
        /// </summary>
        public Node GetOtherConnected(Node notThisOne) {
            return Connected.FirstOrDefault(it => it != notThisOne);
        }

        public override string ToString() {
            StringBuilder sb = new StringBuilder();
            Connected.ForEach(it => sb.Append($"{it.Id} | "));
            return $"[Node Id={Id} Pos={Position} Conns={sb.ToString()}]";
        }
    }

    public class Area {
        public Color Color;
        public Vector3 Center;
        public List<Vector3> Points;
        public Vector2 CenterOld;
        public List<Vector2> PointsOld;
    }

    /// <summary>
    /// Angle in radians (−π..π via Atan2) of other as seen from center, using the 2D source
    /// positions.
    /// </summary>
    private static float NodeAngle(Node center, Node other) {
        Vector2 d = other.OldPosition2D - center.OldPosition2D;
        return Mathf.Atan2(d.y, d.x);
    }

    public static List<Node> CreateNodes(
        List<List<Vector2>> lines,
        List<Connection> connections,
        Vector3 axisX, Vector3 axisY
        ) {
        List<Node> result = new List<Node>();

        Dictionary<int, Node> lookup = new Dictionary<int, Node>();

        int linePointCount = lines.Select(it => it.Count).Sum();

        for (int i = 0; i < lines.Count; i++) {
            for (int j = 0; j < lines[i].Count; j++) {
                int index = i * linePointCount + j;
                var p = lines[i][j];
                // Ids run 1, 2, 3… in line-then-point order, and each 2D point p maps to p.x·axisX
                // + p.y·axisY.
                Node n = new Node {
                    Id = 1 + result.Count,
                    Position = p.x * axisX + p.y * axisY,
                    OldPosition2D = p,
                    Connected = new List<Node>(),
                };

                lookup[index] = n;

                result.Add(n);
            }
        }

        // Consecutive points of each line are linked in both directions.
        for (int i = 0; i < lines.Count; i++) {
            for (int j = 1; j < lines[i].Count; j++) {
                int index = i * linePointCount + j;

                var before = lookup[index - 1];
                var current = lookup[index];

                before.Connected.Add(current);
                current.Connected.Add(before);
            }
        }

        // Every connection must name existing line and point indices, or the lookup throws. The Id
        // checks skip links that already exist, such as a connection that repeats a line segment
        // or one listed from both ends.
        foreach (var c in connections) {
            var aPoint = lookup[c.LineIndexA * linePointCount + c.PointIndexA];
            var bPoint = lookup[c.LineIndexB * linePointCount + c.PointIndexB];
            if (!aPoint.Connected.Any(it => it.Id == bPoint.Id)) {
                aPoint.Connected.Add(bPoint);
            }
            if (!bPoint.Connected.Any(it => it.Id == aPoint.Id)) {
                bPoint.Connected.Add(aPoint);
            }
        }

        return result;
    }     

    /// <summary>
    /// Only lines with at least 3 points become areas, so area indices can differ from line
    /// indices; colours are still read by line index.
    /// </summary>
    public static List<Area> CreateAreas(
        List<List<Vector2>> lines,
        List<Connection> connections,
        List<Color> colors,
        Vector3 axisX, Vector3 axisY) {
        List<Area> result = new List<Area>();

        for (int i = 0; i < lines.Count; i++) {
            var l = lines[i];
            if (l.Count >= 3) {
                Area a = new Area();
                result.Add(a);
                Vector2 center = Vector2.zero;
                // The last point is left out of the centre average because the line is treated as
                // a closed ring whose last point repeats the first. Example:
                // (0,0),(2,0),(2,2),(0,2),(0,0) gives (4,4)/4 = (1,1).
                for (int j = 0; j < l.Count-1; j++) {
                    center += l[j];
                }
                center /= (l.Count-1);
                a.CenterOld = center;
                a.PointsOld = new List<Vector2>(l);
                a.Center = a.CenterOld.x * axisX + a.CenterOld.y * axisY;
                a.Points = new List<Vector3>(a.PointsOld.Select(it => it.x * axisX + it.y * axisY));
                a.Color = colors[i];
            }
        }

        return result;
    }     

    /// <summary>
    /// Two-pass distance transform. Each in-region pixel gets 1 + the smallest 4-neighbour step
    /// count to a non-region pixel or the image edge, and pixels outside the region get 0. Example:
    /// a 3-pixel-wide strip gets 1, 2, 1 across.
    /// </summary>
    public static int[] CalculateBorderDistance(int w, int h, Func<int, int, bool> IsInRegionFun) {
        int[] result = new int[w * h];

        for (int x = 0; x < w; x++) {
            // Pass one runs left to right, top (y = h−1) down, so the upper and left neighbours
            // are already final for this pass; outside the image counts as 0.
            for (int y = h-1; y >= 0; y--) {
                if (IsInRegionFun(x, y)) {
                    int t = y < h - 1 ? result[(y + 1) * w + x] : 0;
                    int l = x > 0 ? result[y * w + (x - 1)] : 0;
                    result[y * w + x] = 1 + Mathf.Min(t, l);
                } else {
                    result[y * w + x] = 0;
                }
            }
        }

        // Pass two runs in the opposite order, using the lower and right neighbours, and only ever
        // lowers values.
        for (int x = w-1; x >= 0; x--) {
            for (int y = 0; y < h; y++) {
                if (IsInRegionFun(x, y)) {
                    int b = y > 0 ? result[(y - 1) * w + x] : 0;
                    int r = x < w - 1 ? result[y * w + (x + 1)] : 0;
                    int min = Mathf.Min(b, r);
                    result[y * w + x] = Mathf.Min(result[y * w + x], 1 + min);
                } else {
                    result[y * w + x] = 0;
                }
            }
        }

        return result;
    }

    /// <summary>
    /// Maps every pixel to a negative colour index (-1, -2, …) in order of first appearance, so
    /// flood fill can tell unvisited pixels from its positive region ids. Channels are quantised to
    /// 0..colorResolution and packed as digits of base colorResolution + 1.
    /// </summary>
    public static int[] ColorIndexPixels(
        Color[] pixels, int w, int h, int colorResolution = 100, bool alphaCancelsColor = true) {

        Dictionary<int, int> uniqueColors = new Dictionary<int, int>();

        // Powers of the base. At resolution 100 the largest id is 101⁴ − 1 = 104060400, which fits
        // in an int.
        int cr_pow0 = 1;
        int cr_pow1 = colorResolution + 1;
        int cr_pow2 = cr_pow1 * cr_pow1;
        int cr_pow3 = cr_pow2 * cr_pow1;
        
        int[] result = new int[w*h];
        for (int i = 0; i < result.Length; i++) {
            var c = pixels[i];
            if (alphaCancelsColor) {
                // Premultiplying by alpha makes every fully transparent pixel (0,0,0,0), so all of
                // them share one index whatever their RGB.
                c = new Color(c.r*c.a, c.g*c.a, c.b*c.a, c.a);
            }
            // The casts truncate: at resolution 100, 0.999 becomes 99 and 1.0 becomes 100.
            int ccr = (int) (c.r * colorResolution);
            int ccg = (int) (c.g * colorResolution);
            int ccb = (int) (c.b * colorResolution);
            int cca = (int) (c.a * colorResolution);

            // Example with resolution 100 and colour (0.5, 0.2, 0, 1): 50 + 20·101 + 0 +
            // 100·1030301 = 103032170.
            int id = ccr * cr_pow0 + ccg * cr_pow1 + ccb * cr_pow2 + cca * cr_pow3;
            int colorIndex = 0;
            if (!uniqueColors.TryGetValue(id, out colorIndex)) {
                // The first new colour gets −1, the next −2, and so on.
                colorIndex = -(uniqueColors.Count + 1);
                uniqueColors[id] = colorIndex;
            }

            result[i] = colorIndex;
        }

        return result;
    }

    /// <summary>
    /// Turns the negative colour indices into positive region ids 1, 2, … for 4-connected areas of
    /// equal index. Ids are handed out in column order (x outer), and two separate patches of one
    /// colour get different ids. When the scan ends, no entry is negative.
    /// </summary>
    public static int[] CalculateFloodFillRegions(Color[] pixels, int w, int h, int colorResolution = 100, bool alphaCancelsColor = true) {
        int[] buffer = ColorIndexPixels(pixels, w, h, colorResolution, alphaCancelsColor);
        int fillIndex = 1;//0 is reserved as invalid data
        for (int x = 0; x < w; x++) {
            for (int y = 0; y < h; y++) {
                if (buffer[y*w+x] < 0) {
                    CalculateFloodFillRegionsExpand(buffer, w, h, x, y, buffer[y * w + x], fillIndex);
                    fillIndex++;
                }
            }
        }
        return buffer;
    }

    /// <summary>
    /// Scanline fill. replaceId must differ from targetId, or filled pixels keep matching and the
    /// loop never ends.
    /// </summary>
    public static void CalculateFloodFillRegionsExpand(int[] buffer, int width, int height, int x, int y, int targetId, int replaceId) {
        Queue<UKTuple<int, int>> queue = new Queue<UKTuple<int, int>>();
        
        if (buffer[y*width+x] != targetId) {
            return;
        }
        queue.Enqueue(new UKTuple<int, int>(x, y));
        while (queue.Count > 0) {
            var node = queue.Dequeue();
            var left = node;
            var right = node;
            // left stops one pixel before the run and right one pixel past it. A queued pixel
            // already filled by another run leaves both at the node, so the loop below does
            // nothing.
            while (left.x >= 0 && buffer[left.y*width+left.x] == targetId) {
                left = new UKTuple<int, int>(left.x-1, left.y);
            }
            while (right.x < width && buffer[right.y*width+right.x] == targetId) {
                right = new UKTuple<int, int>(right.x+1, right.y);
            }
            // Fills the run and queues pixels directly above and below that still carry targetId.
            for (int rx = left.x+1; rx < right.x; rx++) {
                buffer[left.y*width+rx] = replaceId;
                if ((left.y+1) < height && buffer[(left.y+1)*width+rx] == targetId) {
                    queue.Enqueue(new UKTuple<int, int>(rx, left.y + 1));
                }
                if ((left.y-1) >= 0 && buffer[(left.y-1)*width+rx] == targetId) {
                    queue.Enqueue(new UKTuple<int, int>(rx, left.y - 1));
                }
            }
        }
    }
    /// <summary>
    /// Counts chosen cells in the (2d+1)² box around (x, y), clipped to the image.
    /// </summary>
    private static int CountNonNullCells(Color?[] cells, int x, int y, int w, int h, int d) {
        int count = 0;
        for (int i = x-d; i <= x+d; i++) {
            for (int j = y-d; j <= y+d; j++) {
                if (i >= 0 && i < w && j >= 0 && j < h) {
                    if (cells[j * w + i].HasValue) {
                        count++;
                    }
                }
            }
        }
        return count;
    }

    public static UKTuple<List<List<Vector2>>, List<Connection>, List<Color>> BuildPaths(
        Texture2D tex, RasterConfig config, 
        Action<int[], Color?[]> callbackDebugData,
        Func<int, int, Color, bool> funIsPathPixel) {
        // Unity's GetPixels gives a flat array indexed y·width + x, which matches the indexing
        // used throughout.
        return BuildPaths(tex.GetPixels(), tex.width, tex.height, config, callbackDebugData, funIsPathPixel);
    }
    
    class CellData {
        public int X;
        public int Y;
        public int Index;
        public Vector2 Pos;
        public Color Color;
        public Vector2 Normal;
        public CellData(int x, int y, int index, Vector2 pos, Color color, Vector2 normal) {
            X = x;
            Y = y;
            Index = index;
            Pos = pos;
            Color = color;
            Normal = normal;
        }
        public override string ToString() {
            return $"[CellData X={X} Y={Y} Idx={Index} Pos={Pos}]";
        }
    }

    /// <summary>
    /// Averages the offsets of the 3×3 neighbours that are path pixels or lie outside the image.
    /// The centre counts but adds nothing. The result is a unit vector toward the side with more
    /// such neighbours, or zero when they balance. Example: if this row and the one above are path
    /// pixels and the row below is not, the sum is (0,3), giving (0,1).
    /// </summary>
    private static Vector2 CalculatePixelNormal(Color[] pixels, int w, int h, int x, int y, Func<int, int, Color, bool> funIsPathPixel) {
        var sum = Vector2.zero;
        int sumCount = 0;
        for (int i = -1; i <= 1; i++) {
            for (int j = -1; j <= 1; j++) {
                bool check = false;
                if (x+i < 0 || x+i >= w || y+j < 0 || y+j >= h) {
                    check = true;
                } else {
                    var index = (y+j)*w+(x+i);
                    if (funIsPathPixel(x+i, y+j, pixels[index])) {
                        check = true;
                    }
                }
                if (check) {
                    sumCount++;
                    sum += new Vector2(i, j);
                }
            }
        }
        if (sumCount > 0) {
            return (sum / sumCount).normalized;
        }
        return Vector2.zero;
    }

    public static UKTuple<List<List<Vector2>>, List<Connection>, List<Color>> BuildPaths(
        Color[] pixels, int w, int h, RasterConfig config, 
        Action<int[], Color?[]> callbackDebugData,
        Func<int, int, Color, bool> funIsPathPixel) {

        // Region membership for the distance transform comes from the caller's predicate.
        int[] borderDistance = CalculateBorderDistance(w, h, (x, y) => funIsPathPixel(x, y, pixels[y * w + x]));

        // Region ids later keep each chain inside one colour region.
        int[] floodFillRegions = CalculateFloodFillRegions(pixels, w, h, config.FloodFillColorResolution, config.FloodFillAlphaCancelsColor);

        Color?[] cells = new Color?[w * h];
        Vector2?[] cellNormals = new Vector2?[w*h];
        for (int x = 0; x < w; x++) {
            for (int y = 0; y < h; y ++) {
                int i = y * w + x;
                int maxOver = 0;
                // Outside area mode, a pixel qualifies only if its distance is positive and no
                // pixel in the (2·CenterMaxCellOverSize+1)² window has a larger distance, which
                // keeps the ridge. Example: with window 1 on a strip 1,2,1, only the middle row
                // qualifies.
                if (!config.IsArea) {
                    int d = config.CenterMaxCellOverSize;
                    for (int di = -d; di <= d; di++) {
                        for (int dj = -d; dj <= d; dj++) {
                            int ni = x+di;
                            int nj = y+dj;
                            if (ni >= 0 && ni < w && nj >= 0 && nj < h) {
                                maxOver = Mathf.Max(maxOver, borderDistance[nj*w+ni]);
                            }
                        }
                    }
                }
                // In area mode only pixels next to the border (distance 1) qualify.
                if ((config.IsArea && borderDistance[i] == 1) || (!config.IsArea && borderDistance[i] >= maxOver && borderDistance[i] > 0)) {
                    // Thins the cells. Because the scan runs x outer and y inner, only
                    // already-chosen neighbours in the 3×3 block count, and a MaxNeighbours of 0
                    // or less admits none.
                    if (CountNonNullCells(cells, x, y, w, h, 1) < config.MaxNeighbours) {
                        cells[i] = pixels[i];
                        cellNormals[i] = CalculatePixelNormal(pixels, w, h, x, y, funIsPathPixel);
                    }
                }
            }
        }

        List<List<Vector2>> lines = new List<List<Vector2>>();
        List<Color> lineColors = new List<Color>();

        // Chains consume cells from the copy, so the original stays whole for the debug callback.
        Color?[] cellsCopy = cells.ToArray();//make a copy because we modify the buffer
        
        int count = cellsCopy.Count(it => it.HasValue);

        // Each pass nulls exactly the cells it adds to nextCells, firstCell included, so count
        // reaches 0 once every cell belongs to a chain.
        while (count > 0) {
            CellData firstCell = FindNonFreeCell(cellsCopy, cellNormals, w, h);
            lineColors.Add(firstCell.Color);
            cellsCopy[firstCell.Index] = null;


            List<CellData> nextCells = new List<CellData>();
            nextCells.Add(firstCell);
            // The first call grows forward and appends. Reversing puts firstCell last, so the
            // second call extends the same chain the other way. Example: [first,f1,f2] becomes
            // [f2,f1,first,b1,b2]. MaxLinePoints is checked against the whole list, so the cap is
            // shared by both directions.
            ExpandCell(cellsCopy, cellNormals, w, h, floodFillRegions, firstCell, config.ExpandScanDelta, config.MaxLinePoints, nextCells);
            nextCells.Reverse();
            ExpandCell(cellsCopy, cellNormals, w, h, floodFillRegions, firstCell, config.ExpandScanDelta, config.MaxLinePoints, nextCells);

            count -= nextCells.Count;

            var line = new List<Vector2>(nextCells.Select(it => it.Pos));
            if (config.FixCrossings) {
                RemoveCrossings(line);
            }
            lines.Add(line);
        }

        // Lines and colours are removed together to stay index-aligned, and i-- rechecks the entry
        // that shifted into this slot.
        for (int i = 0; i < lines.Count; i++) {
            if (lines[i].Count < config.MinLinePoints) {
                lines.RemoveAt(i);
                lineColors.RemoveAt(i);
                i--;
            }
        }

        for (int ri = 0; ri < lines.Count; ri++) {
            for (int i = 0; i < config.SimplifyRuns; i++) {
                // SimplifyPolygon is applied SimplifyRuns times with SimplifyEpsion, so 0 runs
                // leaves lines as they are.
                lines[ri] = UKPolygonMath.SimplifyPolygon(lines[ri], config.SimplifyEpsion);
            }
        }

        var connections = new List<Connection>();
        // A single line gets no connections, since FindLineInDist would find no other line.
        for (int i = 0; lines.Count > 1 && i < lines.Count; i++) {
            var l = lines[i];
            var fa = FindLineInDist(lines, i, l[0]);
            float dista = Vector2.Distance(lines[fa.a][fa.b], l[0]);
            var fb = FindLineInDist(lines, i, l[l.Count - 1]);
            float distb = Vector2.Distance(lines[fb.a][fb.b], l[l.Count - 1]);

            // An end connects only if its nearest foreign point is strictly closer than
            // ConnectionDistance.
            bool connectStart = dista < config.ConnectionDistance;
            bool connectEnd = distb < config.ConnectionDistance;
            // When both ends would attach to the same point, only the closer end is kept, and
            // equal distances go to the end. Example: 1.5 versus 2 keeps the start.
            if (connectStart && connectEnd && fa.a == fb.a && fa.b == fb.b) {
                connectStart = (dista < distb);
                connectEnd = !connectStart;
            }
            if (connectStart) {
                connections.Add(new Connection { LineIndexA = i, PointIndexA = 0, LineIndexB = fa.a, PointIndexB = fa.b });
            }
            if (connectEnd) {
                connections.Add(new Connection { LineIndexA = i, PointIndexA = l.Count - 1, LineIndexB = fb.a, PointIndexB = fb.b });
            }
        }

        //remove new crossings
        if (config.FixCrossings) {
            for (int l = 0; l < lines.Count; l++) {
                var line = lines[l];
                for (int i = 0; i < line.Count - 1; i++) {
                    var before = line.GetWrapped(i - 1);
                    var a = line.GetWrapped(i);
                    var b = line.GetWrapped(i + 1);
                    var behind = line.GetWrapped(i + 2);

                    if (UKMathHelper.IntersectLines(before, a, b, behind, true) != null) {
                        line[i] = b;
                        line[i + 1] = a;
                    }
                }
            }
        }

        // The callback gets the untouched cell buffer, not the consumed copy.
        callbackDebugData?.Invoke(borderDistance, cells);

        return new UKTuple<List<List<Vector2>>, List<Connection>, List<Color>>(lines, connections, lineColors);
    }

    /// <summary>
    /// For every pair of non-adjacent segments (i, i+1) and (j, j+1) that intersect, the points
    /// i+1..j are reversed, which undoes that crossing. Lines of 3 or fewer points are left
    /// unchanged.
    /// </summary>
    private static void RemoveCrossings(List<Vector2> line) {
        if (line.Count <= 3) {
            return;
        }
        for (int i = 0; i < line.Count; i++) {
            for (int j = i+2; j < line.Count; j++) {
                var ia = line.GetWrapped(i);
                var ib = line.GetWrapped(i+1);

                var ja = line.GetWrapped(j);
                var jb = line.GetWrapped(j+1);

                var intersect = UKMathHelper.IntersectLines(ia, ib, ja, jb, true);
                if (intersect != null) {
                    FlipPart(line, i+1, j);
                }
            }
        }
        {
            // A final check on the first and last segments swaps the first and last points when
            // they cross.
            var first = line.GetWrapped(0);
            var second = line.GetWrapped(1);
            var last =line.GetWrapped(line.Count-1);
            var secondLast = line.GetWrapped(line.Count-2);
            var intersect = UKMathHelper.IntersectLines(first, second, last, secondLast, true);
            if (intersect != null) {
                var tmp = line[0];
                line[0] = line[line.Count-1];
                line[line.Count-1] = tmp;
            }
        }
    }

    /// <summary>
    /// Reverses line[a..b] in place, both ends included. Example: a=2, b=5 swaps 2↔5 and 3↔4.
    /// </summary>
    private static void FlipPart(List<Vector2> line, int a, int b) {
        for (; a < b; a++, b--) {
            var tmp = line[a];
            line[a] = line[b];
            line[b] = tmp;
        }
    }
    
    /// <summary>
    /// Greedy walk that appends cells to result and nulls them in cells, stopping when no free cell
    /// lies in the scan box or the list reaches maxLineSize. It returns the same list it was given.
    /// </summary>
    private static List<CellData> ExpandCell(Color?[] cells, Vector2?[] cellNormals, int cw, int ch, int[] cellGroups, CellData cellData, int expandScanDelta, int maxLineSize, List<CellData> result) {
        CellData current = cellData;
        while (current != null) {
            CellData bestCell = null;
            float minDist = float.MaxValue;
            float costAcrossDist = 100f;
            float costDirDiff = 1f;
            
            for (int i = -expandScanDelta; i <= expandScanDelta; i++) {
                int ix = current.X + i;
                // continue skips columns left of the image, and break ends the scan because later
                // offsets only move further right; rows are handled the same way.
                if (ix < 0) {
                    continue;
                }
                if (ix >= cw) {
                    break;
                }
                for (int j = -expandScanDelta; j <= expandScanDelta; j++) {
                
                    int jy = current.Y + j;
                    if (jy < 0) {
                        continue;
                    }
                    if (jy >= ch) {
                        break;
                    }
                    int ci = ix + jy * cw;
                    if (cells[ci].HasValue) {
                        // With region ids present, the walk never crosses into another flood-fill
                        // region.
                        if (cellGroups != null) {
                            if (cellGroups[ci] != cellGroups[current.Index]) {
                                continue;
                            }
                        }
                        // Chebyshev ring ×100 plus normal mismatch (0..2), so a nearer ring always
                        // wins and matching normals only break ties within a ring. Example: ring 1
                        // with an opposite normal scores 102, while ring 2 with a matching normal
                        // scores 200. Strict < keeps the first cell found on equal scores.
                        float dist = (Mathf.Max(Mathf.Abs(i), Mathf.Abs(j)) * costAcrossDist + (1f-Vector2.Dot(cellNormals[ci].Value, current.Normal))*costDirDiff);
                        if (dist < minDist) {
                            minDist = dist;
                            bestCell = new CellData(current.X + i, current.Y + j, ci, new Vector2(current.X + i, current.Y + j), cells[ci].Value, cellNormals[ci].Value);
                        }
                    }
                }
            }

            if (bestCell != null) {
                current = bestCell;
                result.Add(current);
                cells[current.Index] = null;
                if (result.Count >= maxLineSize) {
                    current = null;
                }
            }
            else {
                current = null;
            }
        }

        return result;
    }
    

    /// <summary>
    /// Returns the first set cell in column order (x outer), or null if none is set. Every set cell
    /// has a normal because both are assigned together.
    /// </summary>
    private static CellData FindNonFreeCell(Color?[] cells, Vector2?[] cellNormals, int w, int h) {
        for (int x = 0; x < w; x++) {
            for (int y = 0; y < h; y++) {
                int index = x + w*y;
                if (cells[index] != null) {
                    return new CellData(x, y, index, new Vector2(x, y), cells[index].Value, cellNormals[index].Value);
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Tests segment a0–a1 against l's segments starting at lBegin and stopping before min(lEnd,
    /// l.Count−1).
    /// </summary>
    private static bool IsSegmentIntersectingLine(Vector2 a0, Vector2 a1, int lBegin, int lEnd, List<Vector2> l) {
        if (l.Count < 2) {
            return false;
        }
        for (int j = lBegin; j < Mathf.Min(lEnd, l.Count - 1); j++) {
            if (UKMathHelper.IntersectLines(a0, a1, l[j], l[j + 1], true) != null) {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Euclidean RGB or RGBA distance. Example: red against black gives 1.
    /// </summary>
    public static float ColorDist(Color a, Color b, bool ignoreAlpha) {
        float xr = a.r - b.r;
        float xg = a.g - b.g;
        float xb = a.b - b.b;
        float xa = a.a - b.a;
        if (ignoreAlpha) {
            return Mathf.Sqrt(xr * xr + xg * xg + xb * xb);
        }
        return Mathf.Sqrt(xr * xr + xg * xg + xb * xb + xa * xa);
    }
    
    /// <summary>
    /// Strictly closer than epsilon (0.1 by default) counts as equal.
    /// </summary>
    public static bool ColorEq(Color a, Color b, bool ignoreAlpha, float epsilon = 0.1f) {
        return ColorDist(a, b, ignoreAlpha) < epsilon;
    }
    
    /// <summary>
    /// Each pixel not equal to col is set to col when the non-matching pixels in its clipped box,
    /// itself included, number at most closeThreshold. A threshold of 0 therefore never replaces
    /// anything. Edits land in place in row-major order, so later pixels in the same run see them.
    /// Example: box extent 1, threshold 2, and a lone stray pixel surrounded by col counts 1 and
    /// gets replaced.
    /// </summary>
    public static void RemoveHoles(Color[] pixels, int w, int h, Color col, int scanBoxExtend, int closeThreshold, int runs, bool ignoreAlpha) {
        if (ignoreAlpha) {
            col = col.SetA(1f);
        }
        for (int r = 0; r < runs; r++) {
            for (int y = 0; y < h; y++) {
                for (int x = 0; x < w; x++) {
                    int i = y * w + x;
                    if (!ColorEq(pixels[i], col, ignoreAlpha)) {
                        if (RemoveHoles_CountOthers(pixels, x, y, w, h, scanBoxExtend, col, ignoreAlpha) <= closeThreshold) {
                            pixels[i] = col;
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The box is clamped to the image, so edge pixels have fewer neighbours to count.
    /// </summary>
    static int RemoveHoles_CountOthers(Color[] pixels, int px, int py, int w, int h, int scanBoxExtend, Color col, bool ignoreAlpha) {
        int count = 0;
        for (int y = Mathf.Max(0, py - scanBoxExtend); y <= Mathf.Min(h - 1, py + scanBoxExtend); y++) {
            for (int x = Mathf.Max(0, px - scanBoxExtend); x <= Mathf.Min(w - 1, px + scanBoxExtend); x++) {
                int i = y * w + x;
                if (!ColorEq(pixels[i], col, ignoreAlpha)) {
                    count++;
                }
            }
        }
        return count;
    }
}
