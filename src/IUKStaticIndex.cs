/*
 * Static object index whose Query returns a bool and gives a resolved position through an out
 * vector.
 */
using UnityEngine;

public interface IUKStaticIndex
{
	void AddObject(IUKStaticObject o);

	void RemoveObject(IUKStaticObject o);

	bool Query(Vector3 pos, float radius, Vector3 movement, out Vector3 resolveAfterMovement);

	void OnDrawGizmos();
}
