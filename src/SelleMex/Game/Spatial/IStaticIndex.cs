/*
 * Contracts for static objects with rectangular bounds and per-point solidity, queried with a
 * circle and a movement that yield a bool and an out position.
 */
using SelleMex.Data.Core;

namespace SelleMex.Game.Spatial {
	public interface IStaticObject {
		Rect2 SpatialBounds();
		bool SpatialIsSolidAt(Vec2 worldPos);
	}

	public interface IStaticIndex {
		void AddObject(IStaticObject o);
		void RemoveObject(IStaticObject o);
		bool Query(Vec2 pos, float radius, Vec2 movement, out Vec2 resolveAfterMovement);
	}
}
