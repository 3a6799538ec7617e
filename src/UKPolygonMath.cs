/*
 * Provides 2D polygon geometry on Vector2 points, where a polygon is a closed ring whose last
 * point joins back to the first. Polygon caches an axis-aligned Bounds that must be recalculated
 * whenever Points change. Triangulate goes through TriangleNet unless the static override hook is
 * set. Cutting and clipping build on it: a polygon is split into triangles, each triangle is cut
 * by a line, and IntersectPolygonWithAABB cuts along all four rect sides before CollapseTriangles
 * merges the surviving pieces and SimplifyPolygon thins their points.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;

using TriangleNet.Geometry;

public static class UKPolygonMath {
	public class Polygon {
		public List<Vector2> Points;
		/// <summary>
		/// Derived from Points by RecalcBounds; code that edits Points directly must call it again,
		/// since cutting, clipping and merging read Bounds.
		/// </summary>
		public Rect Bounds;
		
		public Polygon(IEnumerable<Vector2> points) {
			Points = new List<Vector2>(points);
			// RecalcBounds uses LINQ Min and Max, so an empty point sequence throws here.
			RecalcBounds();
		}

		public bool IsCornerPoint(Vector2 point, float epsilon) {
			return Points.Any(it => Vector2.Distance(it, point) <= epsilon);
		}

		public void RecalcBounds() {
			Bounds = Rect.MinMaxRect(Points.Min(it => it.x), Points.Min(it => it.y), Points.Max(it => it.x), Points.Max(it => it.y));
		}

		/// <summary>
		/// Callers pass i + 1 and i - 1 past the ends, relying on GetWrapped to map them back onto
		/// the ring so the closing edge is included.
		/// </summary>
		public Vector2 Get(int i) {
			return UKMathHelper.GetWrapped(Points, i);
		}

		public Vector3 Get3D(int i) {
			// Lays the 2D point on the XZ plane at height zero.
			var v = UKMathHelper.GetWrapped(Points, i);
			return new Vector3(v.x, 0, v.y);
		}

		public void DrawAsGizmos(Vector3 root, Color color) {
			Gizmos.color = color;
			for(var i = 0; i < Points.Count; i++) 
				Gizmos.DrawLine(root + Get3D(i), root + Get3D(i + 1));
		}

		/// <summary>
		/// Yields one edge per point, and the last one runs from the final point back to the first.
		/// </summary>
		public IEnumerable<UKTuple<Vector2, Vector2>> EnumEdges() {
			for(var i = 0; i < Points.Count; i++) {
				yield return new UKTuple<Vector2, Vector2>(Get(i), Get(i + 1));
			}
		}

		/// <summary>
		/// Edges match in either direction, within epsilon at both ends.
		/// </summary>
		public bool HasEdge(Vector2 a, Vector2 b, float epsilon) {
			foreach(var edge in EnumEdges()) {
				if(Vector2.Distance(edge.a, a) <= epsilon && Vector2.Distance(edge.b, b) <= epsilon) return true;
				if(Vector2.Distance(edge.a, b) <= epsilon && Vector2.Distance(edge.b, a) <= epsilon) return true;
			}
			return false;
		}

		public bool HasEdgeInCommon(IEnumerable<UKTuple<Vector2, Vector2>> edges, float epsilon) {
			foreach(var edge in edges) {
				if(HasEdge(edge.a, edge.b, epsilon)) return true;
			}
			return false;
		}

		/// <summary>
		/// For each pair of edges, takes the worse endpoint distance under whichever endpoint
		/// pairing fits better, and returns the smallest such value. For example, (0,0)-(1,0)
		/// against (1,0)-(0,0.5) gives max(1, 1.118) and max(0.5, 0), so 0.5. With no edges the
		/// result is float.MaxValue.
		/// </summary>
		public float MinEdgePointsDistance(IEnumerable<UKTuple<Vector2, Vector2>> edges) {
			var result = float.MaxValue;
			foreach(var combi in edges) {
				foreach(var edge in EnumEdges()) {
					var dstA = Mathf.Max( Vector2.Distance(combi.a, edge.a), Vector2.Distance(combi.b, edge.b) );
					var dstB = Mathf.Max( Vector2.Distance(combi.a, edge.b), Vector2.Distance(combi.b, edge.a) );
					var dst = Mathf.Min(dstA, dstB);

					if(dst < result) result = dst;
				}
			}
			
			return result;
		}

		public void Scale(float f) {
			// Scales about the bounds center, not the centroid. For (0,0),(2,0),(2,2) the center
			// is (1,1), and f = 2 gives (-1,-1),(3,-1),(3,3).
			var center = Bounds.center;
			for(var i = 0; i < Points.Count; i++) {
				Points[i] = center + (Points[i] - center) * f;
			}

			RecalcBounds();
		}

		public override string ToString() {
			var result = new StringBuilder();

			foreach(var it in Points)
				result.AppendFormat("{0} | ", it);
			return result.ToString();
		}

		
		public List<Triangle> Triangulate() {
			if(Points.Count < 3) return new List<Triangle>();
			// Exactly three points are used as they are, without the near-duplicate filter below.
			if(Points.Count == 3) return new List<Triangle>() { new Triangle(Points) };

			// Drops each point lying within 0.001 of its predecessor, and index 0 is compared with
			// the last point. In [A, A', B, C] with A' 0.0005 from A, A' is removed.
			var filterResults = Points.Where((p, idx) => Vector2.Distance(p, Get(idx - 1)) > 0.001f).ToList();
			
			if(filterResults.Count < 3) return new List<Triangle>();
			if(filterResults.Count == 3) return new List<Triangle>() { new Triangle(filterResults) };
			
			// The hook only sees filtered lists of four or more points.
			if(OverrideTriangulateAlgorithm != null) 
				return OverrideTriangulateAlgorithm(filterResults);

			var result = new List<Triangle>();

			var inputGeometry = new InputGeometry(filterResults.Count);
			for(int i = 0; i < filterResults.Count; i++)
				inputGeometry.AddPoint(filterResults[i].x, filterResults[i].y);
			// The segments i to (i + 1) % n constrain the mesh to keep the polygon's outline
			// edges.
			for(int i = 0; i < filterResults.Count; i++)
				inputGeometry.AddSegment(i, (i + 1) % filterResults.Count);

			var triangulator = new TriangleNet.Mesh();
			triangulator.Triangulate(inputGeometry);

			foreach(var tri in triangulator.Triangles) {
				// TriangleNet works in doubles, so vertices are narrowed to float, and each
				// Triangle constructor can throw on degenerate input.
				var a = new Vector2((float)tri.GetVertex(0).X, (float)tri.GetVertex(0).Y);
				var b = new Vector2((float)tri.GetVertex(1).X, (float)tri.GetVertex(1).Y);
				var c = new Vector2((float)tri.GetVertex(2).X, (float)tri.GetVertex(2).Y);
				result.Add(new Triangle(a, b, c));
			}

			return result;
		}

		public virtual bool Contains(Vector2 p) {
			// Re-triangulates on every call, which makes repeated tests on one polygon costly.
			return Triangulate().Any(it => it.Contains(p));
		}


	}

	public class Triangle : Polygon {
		/// <summary>
		/// Centroid and the largest centroid-to-vertex distance. This circle holds all three
		/// vertices but need not be the smallest one. For (0,0),(3,0),(0,3) the center is (1,1) and
		/// the radius is sqrt(5), about 2.236.
		/// </summary>
		public Vector2 EnclosingSpherePosition;
		public float EnclosingSphereRadius;

		public Triangle(IEnumerable<Vector2> points) : base(points) {
			Init();
		}
		public Triangle(Vector2 a, Vector2 b, Vector2 c) : base(new List<Vector2>() { a,b,c }) {
			Init();
		}

		public float Area() {
			// Signed area: (0,0),(1,0),(0,1) gives 0.5, and the same points in reverse order give
			// -0.5.
			float result = (Points[1].x - Points[0].x)*(Points[2].y - Points[0].y) - (Points[2].x - Points[0].x)*(Points[1].y - Points[0].y);
			return result*.5f;
		}

		void Init() {
			EnclosingSpherePosition = (Points[0] + Points[1] + Points[2]) / 3; 
			EnclosingSphereRadius = Mathf.Max( 
				Vector2.Distance(EnclosingSpherePosition, Points[0]),
				Vector2.Distance(EnclosingSpherePosition, Points[1]),
				Vector2.Distance(EnclosingSpherePosition, Points[2])
				);

			// Throws only when the width and the height both collapse, so collinear points that
			// still have some extent pass.
			if(Bounds.width <= 0.000001f && Bounds.height <= 0.000001f) throw new Exception("this is not a triangle, this is crap");
		}

		float Contains_sign(Vector2 p1, Vector2 p2, Vector2 p3) {
			// Cross product of (p1 - p3) and (p2 - p3); its sign tells which side of the line
			// through p2 and p3 the point p1 lies on.
			return (p1.x - p3.x) * (p2.y - p3.y) - (p2.x - p3.x) * (p1.y - p3.y);
		}

		public override bool Contains(Vector2 p) {
			var d1 = Contains_sign(p, Points[0], Points[1]);
			var d2 = Contains_sign(p, Points[1], Points[2]);
			var d3 = Contains_sign(p, Points[2], Points[0]);
			var b1 = d1 < 0;
			var b2 = d2 < 0;
			var b3 = d3 < 0;
			
			// The three signs are compared with each other, so the test works for either winding.
			// For (0,0),(1,0),(0,1) and p = (0.25,0.25) the values are 0.25, 0.5 and 0.25, all on
			// one side, so p is inside.
			if(b1 == b2 && b2 == b3) 
				return true;

			// Counts p as inside when the reported distance to any edge is zero or less.
			if(UKMathHelper.MinDistanceToLineSegment(Points[0], Points[1], p) <= 0) return true;
			if(UKMathHelper.MinDistanceToLineSegment(Points[1], Points[2], p) <= 0) return true;
			if(UKMathHelper.MinDistanceToLineSegment(Points[2], Points[0], p) <= 0) return true;


			return false;
		}


		/// <summary>
		/// Checks only whether a vertex of either triangle lies inside the other.
		/// </summary>
		public bool Overlaps(Triangle tri) {
			for(var i = 0; i < 3; i++) {
				if(Contains(tri.Points[i])) return true;
				if(tri.Contains(Points[i])) return true;
			}
			return false;
		}

		public Vector2 OtherPoint(Vector2 a, Vector2 b, float epsilon) {
			// Returns the vertex whose nearer distance to a or b is largest, which is the vertex
			// away from edge a-b.
			return Points
				.OrderByDescending(it => Mathf.Min(Vector2.Distance(it, a), Vector2.Distance(it, b)))
				.First();

		}

	}

	/// <summary>
	/// Overlaps tests every triangle pair, so the cost is the product of the two triangle counts.
	/// </summary>
	public class TriangleSoup {
		public List<Triangle> Triangles;

		public TriangleSoup(IEnumerable<Triangle> tris) {
			Triangles = new List<Triangle>(tris);
		}

		public bool Overlaps(TriangleSoup soup) {
			foreach(var a in Triangles) {
				foreach(var b in soup.Triangles) {
					if(a.Overlaps(b)) return true;
				}
			}
			return false;
		}

		public void DrawAsGizmos(Vector3 root, Color color) {
			foreach(var tri in Triangles) tri.DrawAsGizmos(root, color);
		}
	}

	/// <summary>
	/// Static and shared by all polygons; when it is set, it replaces TriangleNet in Triangulate.
	/// </summary>
	public static Func<List<Vector2>, List<Triangle>> OverrideTriangulateAlgorithm;


	
	// from Wikipedia's pseudocode
	static int ConvexHull_turn(Vector2 p, Vector2 q, Vector2 r) {
		// Vector2 indexes 0 as x and 1 as y. The result is 1 for a counter-clockwise turn p to q
		// to r, -1 for a clockwise turn and 0 when the points are collinear.
		var t = (q[0] - p[0])*(r[1] - p[1]) - (r[0] - p[0])*(q[1] - p[1]);
		if(t < 0) return -1;
		if(t > 0) return 1;
		return 0;
	}

	/// <summary>
	/// One gift-wrapping step: the candidate is replaced whenever q lies clockwise of p to
	/// candidate, or lies on that line and farther out.
	/// </summary>
	static Vector2 ConvexHull_next_hull_pt(List<Vector2> points, Vector2 p) {
		var result = p;
		foreach(var q in points) {
			var t = ConvexHull_turn(p, result, q);
			if(t == -1 || (t == 0 && Vector2.Distance(p, q) > Vector2.Distance(p, result)))
				result = q;
		}
		return result;
	}

	public static List<Vector2> ConvexHull(List<Vector2> points, float epsilon) {
		// Lists of three or fewer points come back as an unchanged copy.
		if(points.Count <= 3) return points.ToList();

		var min = float.MaxValue;
		Vector2 minv = Vector2.zero;
		foreach(var p in points) {
			// The leftmost point is certainly on the hull, which makes it the starting point.
			if(p.x < min) { min = p.x; minv = p; }
		}

		var result = new List<Vector2>() { minv };
		// Each pass appends the next hull point until the walk comes back within epsilon of the
		// start, and the loop never runs more passes than there are input points.
		for(int i = 0; i < result.Count && i < points.Count; i++) {
			var res = ConvexHull_next_hull_pt(points, result[i]);
			if(Vector2.Distance(res, result[0]) > epsilon)
				result.Add(res);
		}
		return result;
	}

	public static bool IsClockwise(List<Vector2> polygon) {
		float sum=0;
		for (int i = 0; i < polygon.Count; i++) {
			var v1 = UKMathHelper.GetWrapped(polygon, i);
			var v2 = UKMathHelper.GetWrapped(polygon, i + 1);
			// Shoelace-style sum. The square (0,0),(0,1),(1,1),(1,0) gives 0 + 2 + 0 + 0 = 2, so
			// true (clockwise with y up). A zero sum also returns true.
			sum += (v2.x - v1.x) * (v2.y + v1.y);
		}
		return sum >= 0;
	}

	public static List<Vector2> SimplifyPolygon(List<Vector2> pointList, float epsilon) {
		// Treats the list as an open polyline from its first to its last point, so both of those
		// are always kept.
		return SimplifyPolygon(pointList, 0, pointList.Count - 1, epsilon);
	}

	public static List<Vector2> SimplifyPolygon(List<Vector2> pointList, int start, int end, float epsilon, int depthLimit = 32) {
		if(pointList == null || pointList.Count <= 2)
			return new List<Vector2>(pointList);
		
		var dmax = 0f;
		var index = -1;

		// Finds the point farthest from the segment between start and end.
		for (var i = start; i <= end; i++)
		{
			var d = UKMathHelper.MinDistanceToLineSegment(pointList[start], pointList[end], pointList[i]);
			if (d > dmax)
			{
				index = i;
				dmax = d;
			}
		}

		// Splits at that point and recurses. The split point ends one half and starts the other,
		// so it is removed once. For (0,0),(1,0.05),(2,0) with epsilon 0.1 only the ends remain;
		// with epsilon 0.01 all three are kept. Past depthLimit a range collapses to its two ends.
		if (dmax > epsilon && depthLimit > 0)
		{
			var recResult1 = SimplifyPolygon(pointList, start, index, epsilon, depthLimit - 1);
			var recResult2 = SimplifyPolygon(pointList, index, end, epsilon, depthLimit - 1);

			recResult1.RemoveAt(recResult1.Count - 1);
			recResult1.AddRange(recResult2);

			return recResult1;
		}
		
		return new List<Vector2>() { pointList[start], pointList[end] };
	}

	/// <summary>
	/// Returns the start index and endpoints of the closest edge, including the closing edge. With
	/// strict &lt;, the first edge wins a tie, and an empty polygon yields the default tuple.
	/// </summary>
	public static UKTuple<int, Vector2, Vector2> FindNearestPolygonEdge(List<Vector2> polygon, Vector2 pos) {
		var result = new UKTuple<int, Vector2, Vector2>();
		var min = float.MaxValue;
		for(var p = 0; p < polygon.Count; p++) {
			var l1 = polygon[ (p       ) % polygon.Count];
			var l2 = polygon[ (p + 1   ) % polygon.Count];

			var dist = UKMathHelper.MinDistanceToLineSegment(l1, l2, pos);
			if(dist < min) { 
				min = dist;
				result.a = p;
				result.b = l1;
				result.c = l2;
			}
		}
		return result;
	}

	public static bool SimplePolygonContainsPoint(List<Vector2> polygon, Vector2 testP) {
		if(polygon == null) return false;
		if(polygon.Count < 3) return false;
		var nvert = polygon.Count;

		int i, j;
		var result = false;
		for(i = 0, j = nvert - 1; i < nvert; j = i++) {
			// Even-odd ray cast toward +x. Only edges that straddle testP.y are tested, so the
			// divisor is never zero.
			if( (polygon[i].y > testP.y) != (polygon[j].y > testP.y) && testP.x < (polygon[j].x - polygon[i].x) * (testP.y - polygon[i].y) / (polygon[j].y - polygon[i].y) + polygon[i].x)
				result = !result;
		}

		return result;
	}

	public static bool HasPolygonIntersections(List<Vector2> polygon, float epsilon) {
		if(polygon == null) return false;
		if(polygon.Count == 0) return false;

		for(int a = 0; a < polygon.Count; a++) {
			for(int b = a + 1; b < polygon.Count; b++) {
				// Tests every pair of edges, adjacent ones included, against each other.
				var intersectPoint = UKMathHelper.IntersectLines(UKMathHelper.GetWrapped(polygon, a), UKMathHelper.GetWrapped(polygon, a + 1), 
					UKMathHelper.GetWrapped(polygon, b), UKMathHelper.GetWrapped(polygon, b + 1), true);
				if(intersectPoint != null) {
					// Hits within epsilon of any of the four endpoints are ignored, so edges
					// meeting at a shared vertex don't count.
					if(Vector2.Distance(intersectPoint.Value, UKMathHelper.GetWrapped(polygon, a)) > epsilon
						&& Vector2.Distance(intersectPoint.Value, UKMathHelper.GetWrapped(polygon, a + 1)) > epsilon
						&& Vector2.Distance(intersectPoint.Value, UKMathHelper.GetWrapped(polygon, b)) > epsilon
						&& Vector2.Distance(intersectPoint.Value, UKMathHelper.GetWrapped(polygon, b + 1)) > epsilon) {
						return true;
					}
				}
			}
		}
		return false;
	}

	public static List<Polygon> CutPolygonWithLine(Polygon p, Vector2 l0, Vector2 l1, float epsilon) {
		// Every result is a triangle or quad piece of one triangle, and pieces are not merged
		// back.
		var tris = p.Triangulate();
		var result = new List<Polygon>();

		foreach(var tri in tris) {
			result.AddRange(CutTriangleWithLine(tri, l0, l1, epsilon));
		}

		return result;
	}
	static IEnumerable<Polygon> CutTriangleWithLine(Triangle tri, Vector2 l0, Vector2 l1, float epsilon) {
		var result = new List<Polygon>();

		// line must be longer than triangle!
		var dir = (l1 - l0).normalized;
		// Extends the segment by ten enclosing radii at both ends so it spans the whole triangle
		// and acts as an infinite line.
		l0 -= dir*tri.EnclosingSphereRadius*10;
		l1 += dir*tri.EnclosingSphereRadius*10;

		
		var iAB = UKMathHelper.IntersectLines(l0, l1, tri.Get(0), tri.Get(1), true);
		var iAC = UKMathHelper.IntersectLines(l0, l1, tri.Get(0), tri.Get(2), true);
		var iBC = UKMathHelper.IntersectLines(l0, l1, tri.Get(1), tri.Get(2), true);

		// Hits at a corner are dropped so a line through a vertex does not create sliver pieces;
		// the line then crosses only the opposite edge.
		if(iAB != null && tri.IsCornerPoint(iAB.Value, epsilon)) iAB = null;
		if(iAC != null && tri.IsCornerPoint(iAC.Value, epsilon)) iAC = null;
		if(iBC != null && tri.IsCornerPoint(iBC.Value, epsilon)) iBC = null;

		var intersectionCount = 0;
		if(iAB != null) intersectionCount++;
		if(iAC != null) intersectionCount++;
		if(iBC != null) intersectionCount++;

		// A single hit means the line passes through the vertex opposite the crossed edge, and
		// that vertex and the hit point split the triangle in two.
		if(intersectionCount == 1) {
			if(iAB != null) {
				result.Add(new Polygon(new[] { tri.Get(0) , iAB.Value, tri.Get(2) }));
				result.Add(new Polygon(new[] { tri.Get(2) , iAB.Value, tri.Get(1) })); 
			} else if(iAC != null) {
				result.Add(new Polygon(new[] { tri.Get(0) , iAC.Value, tri.Get(1) })); 
				result.Add(new Polygon(new[] { tri.Get(1) , iAC.Value, tri.Get(2) })); 
			} else if(iBC != null) {
				result.Add(new Polygon(new[] { tri.Get(0) , iBC.Value, tri.Get(2) })); 
				result.Add(new Polygon(new[] { tri.Get(0) , iBC.Value, tri.Get(1) })); 
			} else
				Debug.LogError("BOOM, this should never happen");

		} else if(intersectionCount == 2) {
			// Two hits cut off the vertex shared by both crossed edges as a triangle and leave a
			// quad on the other side.
			if(iAB == null) {
				result.Add(new Polygon(new[] { tri.Get(0), tri.Get(1), iBC.Value, iAC.Value }));
				result.Add(new Polygon(new[] { iAC.Value, iBC.Value, tri.Get(2) }));
			} else if(iAC == null) {
				result.Add(new Polygon(new[] { tri.Get(0), tri.Get(2), iBC.Value, iAB.Value }));
				result.Add(new Polygon(new[] { iAB.Value, iBC.Value, tri.Get(1) }));
			} else if(iBC == null) {
				result.Add(new Polygon(new[] { tri.Get(1), tri.Get(2), iAC.Value, iAB.Value }));
				result.Add(new Polygon(new[] { iAC.Value, iAB.Value, tri.Get(0) }));
			} else
				Debug.LogError("BOOM, this should never happen");
		} else {
			// Tri is completely on one side of the cutting line
			result.Add(new Polygon(tri.Points));
		}

		// Drops pieces whose bounds have zero width or height.
		return result.Where(it => it.Bounds.width > 0f && it.Bounds.height > 0f).ToList();
	}

	/// <summary>
	/// Cuts a polygon down to the part inside an axis aligned rect and returns the remains.
	/// </summary>
	/// <returns>The clipped polygons.</returns>
	/// <param name="polygon">Polygon - must be convex, but best not doing this with weird shapes.</param>
	/// <param name="rect">Rect.</param>
	/// <param name="maxSteps">Max steps (CollapseTriangle Method)</param>
	public static List<Polygon> IntersectPolygonWithAABB(List<Vector2> polygon, Rect rect, float epsilon, int maxSteps) {
		if(polygon.Count < 3) 
			return new List<Polygon>();
		
		if(polygon.All(it => rect.Contains(it))) 
			return new List<Polygon>() { new Polygon(polygon) };

		// Ordered so that each consecutive pair, wrapping from the last to the first, forms one
		// side of the rect.
		var rectCorners = new List<Vector2>() {
			new Vector2(rect.min.x, rect.min.y),
			new Vector2(rect.min.x, rect.max.y),
			new Vector2(rect.max.x, rect.max.y),
			new Vector2(rect.max.x, rect.min.y)
		};

		var triFilteredPolys = new List<Polygon>();
		// Triangles whose bounds miss the rect are discarded before any cutting.
		triFilteredPolys.AddRange( 
			new Polygon(polygon)
			.Triangulate()
			.Where(it => rect.Overlaps(it.Bounds))
			);

		var clippedPolygons = triFilteredPolys
			.SelectMany( it => CutPolygonWithLine(it, rectCorners[0], rectCorners[1], epsilon) )
			.ToList();

		clippedPolygons = clippedPolygons
			.SelectMany( it => CutPolygonWithLine(it, rectCorners[1], rectCorners[2], epsilon) )
			.ToList();

		clippedPolygons = clippedPolygons
			.SelectMany( it => CutPolygonWithLine(it, rectCorners[2], rectCorners[3], epsilon) )
			.ToList();

		clippedPolygons = clippedPolygons
			.SelectMany( it => CutPolygonWithLine(it, rectCorners[3], rectCorners[0], epsilon) )
			.ToList();
		
		// After the four cuts each piece lies on one side of every rect side, so its bounds center
		// alone tells inside from outside.
		clippedPolygons = clippedPolygons
			.Where( it => rect.Contains(it.Bounds.center) )
			.ToList();

		if(clippedPolygons.Count > 0) {
			// Merges the clipped pieces back into larger polygons, with maxSteps as a cap on the
			// work.
			clippedPolygons = CollapseTriangles(
				clippedPolygons.SelectMany(it => it.Triangulate()), epsilon, maxSteps);
		}

		// Simplifies each ring as an open polyline from first to last point.
		clippedPolygons.ForEach(it => it.Points = SimplifyPolygon(it.Points, epsilon));
		
		return clippedPolygons;
	}

	public static List<Polygon> CollapseTriangles(IEnumerable<Triangle> tris, float epsilon, int maxSteps) {
		var listTris = tris.ToList();
		// Zero triangles or one triangle are returned without merging.
		if(listTris.Count <= 1) {
			return new List<Polygon>(listTris);
		}

		var result = new List<Polygon>();
		var freeTris = new List<Triangle>(listTris);

		// Copies the triangle's points so growing the polygon leaves the triangle unchanged.
		var currentPoly = new Polygon(freeTris[0].Points);
		freeTris.RemoveAt(0);

		while(freeTris.Count > 0 && maxSteps > 0) {
			maxSteps--;
			// maxSteps is decremented before this check, so at most maxSteps - 1 merges or
			// restarts happen.
			if(maxSteps < 1) break;
			// Among triangles sharing an edge with the polygon, picks the one whose edge match is
			// closest.
			var mergeableTri = freeTris
					.Where(it => it.HasEdgeInCommon(currentPoly.EnumEdges(), epsilon))
					.OrderBy(it => it.MinEdgePointsDistance(currentPoly.EnumEdges()))
					.FirstOrDefault();
				
			// When no triangle touches the polygon, the polygon is closed and a new one starts
			// from the next free triangle.
			if(mergeableTri == null) {
				result.Add(currentPoly);
				currentPoly = new Polygon(freeTris[0].Points);
				freeTris.RemoveAt(0);
				continue;
			}

			CollapseTriangles_AddCommonTri(currentPoly, mergeableTri, epsilon);
			freeTris.Remove(mergeableTri);
		}
		result.Add(currentPoly);
		// Triangles left over when the step cap is hit are returned as separate polygons.
		result.AddRange(freeTris);
		
		return result;
	}

	static void CollapseTriangles_AddCommonTri(Polygon poly, Triangle tri, float epsilon) {
		// Triangles this thin are logged and not inserted, leaving poly unchanged.
		if(tri.Bounds.width <= epsilon || tri.Bounds.height <= epsilon) {
			Debug.LogError("this should not happend");
			return;
		}
		
		for(var i = 0; i < poly.Points.Count; i++) {
			var a = poly.Get(i);
			var b = poly.Get(i + 1);
			
			// At the first polygon edge a to b that the triangle shares, inserts the third vertex
			// between a and b. For the square (0,0),(1,0),(1,1),(0,1) and the triangle
			// (1,0),(2,0.5),(1,1), (2,0.5) goes in at index 2.
			if(tri.HasEdge(a, b, epsilon)) {
				var otherPoint = tri.OtherPoint(a, b, epsilon);
				var newIdx = (i + 1) % poly.Points.Count;
				poly.Points.Insert(newIdx, otherPoint);

				poly.RecalcBounds();
				return;
			}
		}
	}

	public static bool IsConvex(List<Vector2> points) {
		// Null input or fewer than three points counts as convex.
		if(points == null || points.Count < 3) return true;

		var wasNeg = false;
		var wasPos = false;

		var len = points.Count;
		for(var i = 0; i < len; i++) {
			var n = (i + 1) % len;
			var o = (n + 1) % len;

			var cpl = IsConvex_CrossProductLength(
				points[i].x, points[i].y,
				points[n].x, points[n].y,
				points[o].x, points[o].y
			);

			// A zero cross product (collinear vertices) sets neither flag, so only a mix of left
			// and right turns returns false.
			if(cpl < 0) wasNeg = true;
			else if(cpl > 0) wasPos = true;
			if(wasNeg && wasPos) return false;
		}
		return true;
	}

	static float IsConvex_CrossProductLength(float Ax, float Ay, float Bx, float By, float Cx, float Cy) {
		// Returns cross product length
		
		//Get direction of the lines
		float BAx = Ax - Bx;
		float BAy = Ay - By;
		float BCx = Cx - Bx;
		float BCy = Cy - By;
		
		// Cross product of BA and BC at vertex B, and its sign gives the turn direction at B.
		return (BAx * BCy - BAy * BCx);
	}
}
