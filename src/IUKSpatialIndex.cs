/*
 * Spatial index contract: add and remove objects, report a move along with the old position, and
 * fill a caller-supplied list from a position-and-radius query.
 */
using UnityEngine;

public interface IUKSpatialIndex
{
	void AddObject(IUKSpatialObject o);

	void RemoveObject(IUKSpatialObject o);

	void NotifyObjectMove(IUKSpatialObject o, Vector3 oldPosition);

	void Query(Vector3 pos, float radius, UKList<IUKSpatialObject> result);

	void OnDrawGizmos();
}
