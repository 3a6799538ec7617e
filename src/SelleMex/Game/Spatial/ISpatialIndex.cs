/*
 * Contracts for a dynamic spatial index: objects expose a position and radius, are added, removed
 * or reported moved, and are queried by circle into a supplied list.
 */
using SelleMex.Data.Core;

namespace SelleMex.Game.Spatial {
	public interface ISpatialObject {
		Vec2 SpatialPosition();
		float SpatialRadius();
	}

	public interface ISpatialIndex {
		void AddObject(ISpatialObject o);
		void RemoveObject(ISpatialObject o);
		void NotifyObjectMove(ISpatialObject o, Vec2 oldPosition);
		void Query(Vec2 pos, float radius, UKList<ISpatialObject> result);
	}
}
