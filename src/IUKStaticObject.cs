/*
 * Static object contract: world bounds, plus a solidity test at a world position.
 */
using UnityEngine;

public interface IUKStaticObject
{
	Bounds SpatialBounds();

	bool SpatialIsSolidAt(Vector3 worldPos);
}
