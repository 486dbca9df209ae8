using UnityEngine;

public static class GameUtilities
{
	/// <summary>
	/// Squared distance on the ground plane, x and z: y is up, so height does not count.
	/// </summary>
	public static float V3SqrDistance2D(Vector3 a, Vector3 b)
	{
		float dx = a.x - b.x;
		float dz = a.z - b.z;
		return dx * dx + dz * dz;
	}
}
