// Stand-in for Unity's physics queries: rays against box colliders (axis-aligned boxes in world space).
namespace UnityEngine
{
	public struct Ray
	{
		private Vector3 mDirection;
		public Vector3 origin;
		public Ray(Vector3 origin, Vector3 direction) { this.origin = origin; mDirection = direction.normalized; }
		public Vector3 direction { get { return mDirection; } set { mDirection = value.normalized; } }
		public Vector3 GetPoint(float distance) { return origin + mDirection * distance; }
	}

	public struct RaycastHit
	{
		public Vector3 point;
		public float distance;
		public Collider collider;
		public Transform transform { get { return collider != null ? collider.transform : null; } }
	}

	public abstract class Collider : Behaviour
	{
		/// <summary>Distance along the ray to where it enters the collider; a ray starting inside does not hit it.</summary>
		internal abstract bool Intersect(Ray ray, out float distance);
	}

	/// <summary>The box is centred on the transform's position plus center, sized by size, both scaled by lossyScale; rotation is ignored.</summary>
	public class BoxCollider : Collider
	{
		public Vector3 center = Vector3.zero;
		public Vector3 size = Vector3.one;

		internal override bool Intersect(Ray ray, out float distance)
		{
			Vector3 scale = transform.lossyScale;
			Vector3 mid = transform.position + Vector3.Scale(center, scale);
			Vector3 half = Vector3.Scale(size, scale) * 0.5f;
			float enter = float.NegativeInfinity, exit = float.PositiveInfinity;
			distance = 0f;
			for (int i = 0; i < 3; ++i)
			{
				float o = ray.origin[i], d = ray.direction[i], lo = mid[i] - Mathf.Abs(half[i]), hi = mid[i] + Mathf.Abs(half[i]);
				if (Mathf.Abs(d) < 1E-09f)
				{
					if (o < lo || o > hi) return false;
					continue;
				}
				float t0 = (lo - o) / d, t1 = (hi - o) / d;
				enter = Mathf.Max(enter, Mathf.Min(t0, t1));
				exit = Mathf.Min(exit, Mathf.Max(t0, t1));
			}
			if (enter > exit || enter < 0f) return false;
			distance = enter;
			return true;
		}
	}

	public static class Physics
	{
		public const int DefaultRaycastLayers = -5;

		public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
		{
			return Raycast(new Ray(origin, direction), out hitInfo, maxDistance, layerMask);
		}

		/// <summary>The nearest hit among enabled, active colliders on the layers of the mask.</summary>
		public static bool Raycast(Ray ray, out RaycastHit hitInfo, float maxDistance = Mathf.Infinity, int layerMask = DefaultRaycastLayers)
		{
			hitInfo = new RaycastHit();
			bool hit = false;
			foreach (Collider c in Object.FindObjectsOfType<Collider>())
			{
				if (!c.isActiveAndEnabled || ((1 << c.gameObject.layer) & layerMask) == 0) continue;
				if (!c.Intersect(ray, out float d) || d > maxDistance || (hit && d >= hitInfo.distance)) continue;
				hitInfo = new RaycastHit { point = ray.GetPoint(d), distance = d, collider = c };
				hit = true;
			}
			return hit;
		}
	}
}
