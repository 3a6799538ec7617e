/*
 * Checks A* over a 20 by 20 grid of cost 10: a wall polygon at (10, 10) spans x 9.5 to 10.5 and y
 * 0 to 16, so the path from (5, 5) to (15, 5) must pass above y 16. A cheap road over the wall
 * must not open it, and a blocked line over the full column makes the search return null.
 */
using System.Linq;
using SelleMex.Data.Core;
using SelleMex.Game.Spatial;
using Xunit;

public class GridPathfindingTests
{
    [Fact]
    public void AStarGoesAroundAWallAndFailsWhenItClosesTheMap()
    {
        var grid = new GridPathfinding(new Rect2(0, 0, 20, 20), 20, 20, 10);
        var wall = new[] { new Vec2(-0.5f, -10), new Vec2(0.5f, -10), new Vec2(0.5f, 6), new Vec2(-0.5f, 6) };
        grid.SetGridPolygon(new Vec2(10, 10), 0, Vec2.One, wall, true);
        // a road drawn across the wall afterwards leaves it closed
        grid.SetGridLine(new Vec2(0, 5), new Vec2(20, 5), 1, false);

        var path = grid.AStarSearch(new Vec2(5, 5), new Vec2(15, 5));

        Assert.NotNull(path);
        Assert.Equal(new Vec2(15, 5), path.Last());
        Assert.Contains(path, p => p.Y > 16);
        for (int i = 1; i < path.Count; i++)
        {
            // no leg crosses the wall's column below its top
            var a = path[i - 1];
            var b = path[i];
            Assert.False((a.X < 9.5f && b.X > 10.5f || b.X < 9.5f && a.X > 10.5f) && (a.Y < 16 || b.Y < 16));
        }

        grid.SetGridLine(new Vec2(10, 0), new Vec2(10, 20), GridPathfinding.Blocked, false);
        Assert.Null(grid.AStarSearch(new Vec2(5, 5), new Vec2(15, 5)));
    }
}
