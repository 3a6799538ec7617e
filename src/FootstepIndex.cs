/*
 * Tracks footsteps in a spatial grid for position queries and expires them in two ways. Decay
 * removes steps whose end tick has passed, taking them in the order they were added. GridQueues,
 * built with a per-cell capacity, raises EvObjectDropped for steps it drops, and the handler
 * removes those steps from the index as well.
 */
using System;
using System.Collections.Generic;
using SelleMex.Data.Core;
using SelleMex.Game.Spatial;
using UnityEngine;

/// <summary>
/// Value-type footstep that the spatial index treats as a point with a fixed 0.1 radius.
/// </summary>
public struct Footstep : ISpatialObject, IEquatable<Footstep>
{
    public Vec2 Position;
    public Vec2 Direction;

    public int RelativeTicksStart;
    public int RelativeTicksEnd;

    public byte Type;
    public bool IsLeft;

    public int Dimension;

    public Vec2 SpatialPosition()
    {
        return this.Position;
    }

    public float SpatialRadius()
    {
        return 0.1f;
    }

    public override bool Equals(object obj)
    {
        return obj is Footstep && this == (Footstep)obj;
    }

    /// <summary>
    /// XORs the hashes of the same nine fields that == compares, so equal footsteps hash equally;
    /// swapped values such as X and Y give the same hash.
    /// </summary>
    public override int GetHashCode()
    {
        /* Ignore special case for Equality */
        return
            this.Position.X.GetHashCode() ^
            this.Position.Y.GetHashCode() ^
            this.Direction.X.GetHashCode() ^
            this.Direction.Y.GetHashCode() ^
            this.RelativeTicksStart.GetHashCode() ^
            this.RelativeTicksEnd.GetHashCode() ^
            this.Type.GetHashCode() ^
            this.IsLeft.GetHashCode() ^
            this.Dimension.GetHashCode();
    }

    public bool Equals(Footstep other)
    {
        return this == other;
    }

    /// <summary>
    /// Exact field-by-field comparison with float equality; both Equals overloads delegate to it.
    /// </summary>
    public static bool operator ==(Footstep a, Footstep b)
    {
        /* Ignore special case for Equality */
        return a.Position.X == b.Position.X
               && a.Position.Y == b.Position.Y
               && a.Direction.X == b.Direction.X
               && a.Direction.Y == b.Direction.Y
               && a.RelativeTicksStart == b.RelativeTicksStart
               && a.RelativeTicksEnd == b.RelativeTicksEnd
               && a.Type == b.Type
               && a.IsLeft == b.IsLeft
               && a.Dimension == b.Dimension;
    }

    public static bool operator !=(Footstep a, Footstep b)
    {
        return !(a == b);
    }
}

public class FootstepIndex
{
    private static readonly log4net.ILog log = log4net.LogManager.GetLogger(typeof(FootstepIndex));

    private SpatialIndexGrid index;
    public ISpatialIndex Index { get { return this.index; } }

    /// <summary>
    /// Every added footstep, in insertion order, for Decay to consume from the front; Count reports
    /// its length, which still includes steps the grid queues have dropped.
    /// </summary>
    Queue<Footstep> footsteps = new Queue<Footstep>();

    GridQueues gridQueues;

    public int Count {
        get { return footsteps.Count; }
    }

    public FootstepIndex(float cellSize, int gridSizeInCells, Vec2 root, float stepsPerSqUnit)
    {
        // Capacity is step density times cell area, floored: 2 steps per square unit with a cell
        // size of 3 gives floor(2*3*3) = 18.
        int cellCapacity = Mathf.FloorToInt(stepsPerSqUnit * cellSize * cellSize);
        if (log.IsInfoEnabled)
        {
            log.InfoFormat("cellCapacity {0}", cellCapacity);
        }
        this.index = new SpatialIndexGrid(cellSize, gridSizeInCells, root);
        this.gridQueues = new GridQueues(cellSize, gridSizeInCells, root, cellCapacity);
        // This subscription keeps the spatial index from returning footsteps that the grid queues
        // have discarded.
        this.gridQueues.EvObjectDropped += this.gridQueues_EvObjectDropped;
    }

    void gridQueues_EvObjectDropped(ISpatialObject o)
    {
        index.RemoveObject(o);
    }

    public void AddFootstep(Footstep footstep)
    {
        index.AddObject(footstep);
        footsteps.Enqueue(footstep);
        gridQueues.AddObject(footstep);
    }

    public void Decay(int relativeTickTime)
    {
        // Stops at the first step still alive, so it relies on steps being added in
        // RelativeTicksEnd order; with ends 5, 8 and 12 and a time of 8, the first two are removed
        // and 12 stays.
        while (footsteps.Count > 0 && footsteps.Peek().RelativeTicksEnd <= relativeTickTime)
        {
            Footstep footstep = footsteps.Dequeue();
            this.index.RemoveObject(footstep);
        }
    }
}
