/*
 * Plain value struct bundling a target's entity unique id, position and direction.
 */
using SelleMex.Data.Core;

namespace SelleMex.Game.Skills {
	public struct Target {
		public long EntityUniqueId;
		public Vec2 Position;
		public Vec2 Direction;
	}
}
