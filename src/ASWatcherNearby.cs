using System;
using System.Linq;

using UnityEngine;

using Artemis;
using Artemis.Attributes;
using Artemis.Manager;
using Artemis.System;
using log4net;
using SelleMex.Data;
using SelleMex.Game;
using SelleMex.Game.Helpers;	
using SelleMex.Data.Core;
using SelleMex.Data.Map;
using Assets.Code.Common;

/// <summary>
/// Marks grid cells around each watcher with the current tick, so other systems can ask whether a
/// watcher was near a point recently.
/// </summary>
[ArtemisEntitySystem(GameLoopType = GameLoopType.Update, ExecutionType = ExecutionType.Asynchronous, Layer = 1)]
public class ASWatcherNearby : EntityProcessingSystem {		
	private static readonly ILog log = LogManager.GetLogger(typeof(ASWatcherNearby));
	private Profiler profiler = new Profiler(1, "ASWatcherNearby", BlackBoard.GetTracking());

	
	private WorldRuntime world;
	private Balancing balancing;
	private Rect2 bounds;
	private Vec2 root;
	private int[] grid;
	private int cellsMaxSide;
	private float cellSize;

	public ASWatcherNearby() : base(Aspect.One(typeof(ACWatcher))) {
	}
	
	public override void LoadContent() {
		if(log.IsDebugEnabled) {
			log.Debug("ASWatcherNearby");
		}
		
		balancing = BlackBoard.GetBalancing();
		var map = BlackBoard.GetMap();
		bounds = map.Bounds;
		root = map.Bounds.Min;
		// The grid is square and sized by the longer map side; with a 1000 by 400 map and cell
		// size 30, there are 34 cells per side.
		cellsMaxSide = Mathf.CeilToInt(bounds.Size.Max() / balancing.WatcherGridCellsSize);
		// The cell size is recomputed so the cells exactly span the longer side: 1000 / 34 gives
		// about 29.4.
		cellSize = map.Bounds.Size.Max() / cellsMaxSide;
		grid = new int[cellsMaxSide * cellsMaxSide];			
	}
	
	protected override void Begin() {
		profiler.Begin();
		
		world = BlackBoard.GetWorld();
		balancing = BlackBoard.GetBalancing();
	}
		
	public override void Process(Entity entity) {
		Vec2 pos = PositionHelper.GetPosition(entity);

		ActivateCells(pos, balancing.WatcherRadius);
	}
	
	protected override void End() {
		profiler.End();
	}

	/// <summary>
	/// Activates cells by position and radius in the grid.
	/// </summary>
	/// <param name="pos">Position of entity</param>
	/// <param name="radius">Radius of entity</param>
	private void ActivateCells(Vec2 pos, float radius) {
		Vec2 diff = new Vec2(radius, radius);
		Vec2 start = pos - diff;
		Vec2 end = pos + diff;
		Vec2 diffRoot = pos - root;
		int cellX = Mathf.FloorToInt(diffRoot.X / cellSize);
		int cellY = Mathf.FloorToInt(diffRoot.Y / cellSize);
		// Marks a square of cells around the centre cell, so corners beyond the radius also count
		// as nearby.
		int cellsRadius = Mathf.CeilToInt(radius / cellSize);
		for(int x = cellX - cellsRadius; x <= cellX + cellsRadius; ++x) {
			for(int y = cellY - cellsRadius; y <= cellY + cellsRadius; ++y) {
				if(x >= 0 && x < cellsMaxSide && y >= 0 && y < cellsMaxSide) {
					int idx = this.CalculateIndex(x, y);
					if(idx >= 0) {
						// Stored as tick + 1 so that 0 means the cell was never marked.
						this.grid[idx] = world.TicksSinceLastRestart + 1;
					}
				}
			}
		}			
	}

	/// <summary>
	/// Calculates the index by cell x and y.
	/// </summary>
	/// <returns>The index.</returns>
	/// <param name="x">The x coordinate.</param>
	/// <param name="z">The z coordinate.</param>
	private int CalculateIndex(int x, int z) {
		if(x >= 0 && x < cellsMaxSide && z >= 0 && z < cellsMaxSide) {
			return x + z * cellsMaxSide;
		} else {
			return -1;
		}
	}

	/// <summary>
	/// Determines whether this is a watcher nearby an active watcher in proximity of the given position.
	/// </summary>
	/// <returns><c>true</c> if this is a watcher nearby the specified pos; otherwise, <c>false</c>.</returns>
	/// <param name="pos">Position.</param>
	public bool IsWatcherNearby(Vec2 pos) {
		// False before the first Begin has set world, and for any position outside the map bounds.
		if(!this.bounds.Contains(pos) || world == null || balancing == null) {
			return false;
		}
		Vec2 diffRoot = pos - root;
		int cellX = Mathf.FloorToInt(diffRoot.X / cellSize);
		int cellY = Mathf.FloorToInt(diffRoot.Y / cellSize);
		if(cellX >= 0 && cellX < cellsMaxSide && cellY >= 0 && cellY < cellsMaxSide) {
			int idx = this.CalculateIndex(cellX, cellY);
			if(idx >= 0) {
				int val = this.grid[idx];
				// A cell counts as nearby while fewer than WatcherTickTimeout ticks have passed
				// since a watcher last marked it; a cell never marked holds 0.
				return val != 0 && world.TicksSinceLastRestart + 1 - val < balancing.WatcherTickTimeout;
			}
		}
		return false;
	}
	
}
