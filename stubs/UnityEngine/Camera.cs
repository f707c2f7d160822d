// Stand-in for Unity's Camera and Screen: a perspective camera that projects world points to screen pixels and back.
namespace UnityEngine
{
	public static class Screen
	{
		/// <summary>Settings: the screen's size in pixels.</summary>
		public static int width = 1280;
		public static int height = 720;
	}

	/// <summary>
	/// Looks along its transform's forward; screen pixels run from the lower-left corner, and a screen
	/// point's z is the depth in front of the camera, as in the engine.
	/// </summary>
	public class Camera : Behaviour
	{
		/// <summary>Vertical field of view in degrees.</summary>
		public float fieldOfView = 60f;
		public float aspect { get { return (float)Screen.width / Screen.height; } }

		/// <summary>The first enabled camera tagged or named as the main one, else the first enabled camera.</summary>
		public static Camera main
		{
			get
			{
				Camera first = null;
				foreach (Camera c in FindObjectsOfType<Camera>())
				{
					if (!c.isActiveAndEnabled) continue;
					if (c.tag == "MainCamera" || c.name.IndexOf("main", System.StringComparison.OrdinalIgnoreCase) >= 0) return c;
					if (first == null) first = c;
				}
				return first;
			}
		}

		private float HalfHeight() { return Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad); }

		public Vector3 WorldToScreenPoint(Vector3 position)
		{
			Vector3 v = Quaternion.Inverse(transform.rotation) * (position - transform.position);
			float h = HalfHeight();
			float nx = v.x / (v.z * h * aspect), ny = v.y / (v.z * h);
			return new Vector3((nx + 1f) * 0.5f * Screen.width, (ny + 1f) * 0.5f * Screen.height, v.z);
		}

		/// <summary>The ray from the camera's position through the screen point.</summary>
		public Ray ScreenPointToRay(Vector3 position)
		{
			float h = HalfHeight();
			float nx = position.x / Screen.width * 2f - 1f, ny = position.y / Screen.height * 2f - 1f;
			Vector3 dir = transform.rotation * new Vector3(nx * h * aspect, ny * h, 1f);
			return new Ray(transform.position, dir);
		}
	}
}
