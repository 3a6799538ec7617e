/*
 * What a spatial index reads from each object: a position, a radius and an integer order.
 */
using UnityEngine;

public interface IUKSpatialObject
{
	Vector3 SpatialPosition();

	float SpatialRadius();

	int SpatialOrder();
}
