// Stand-in for the game's on-screen virtual stick: its tilt is the drag offset the screen gives it, over its radius.
using UnityEngine;

namespace SRPG
{
	public class VirtualStick : MonoBehaviour
	{
		public static VirtualStick Instance { get; private set; }

		/// <summary>
		/// Offset (screen pixels) at which the stick is fully tilted.
		/// </summary>
		public float Radius = 100f;
		public bool Visible;
		/// <summary>
		/// Screen position of the stick's base, and the knob's offset from it.
		/// </summary>
		public Vector2 Position;
		public Vector2 Delta;

		/// <summary>
		/// Tilt of the knob, length at most 1; zero while the stick is hidden.
		/// </summary>
		public Vector2 Velocity
		{
			get
			{
				if (!Visible || Radius <= 0f)
				{
					return Vector2.zero;
				}
				Vector2 v = Delta / Radius;
				return v.magnitude > 1f ? v.normalized : v;
			}
		}

		private void Awake()
		{
			Instance = this;
		}

		private void OnDestroy()
		{
			if (Instance == this)
			{
				Instance = null;
			}
		}

		public void SetPosition(Vector2 position)
		{
			Position = position;
		}

		/// <summary>
		/// Velocity on the map as seen from the camera: stick x and y give world x and z along the
		/// camera's flattened right and forward.
		/// </summary>
		public Vector2 GetVelocity(Transform camera)
		{
			Vector2 v = Velocity;
			if (camera == null)
			{
				return v;
			}
			Vector3 forward = camera.forward;
			Vector3 right = camera.right;
			forward.y = 0f;
			forward.Normalize();
			right.y = 0f;
			right.Normalize();
			return new Vector2(right.x * v.x + forward.x * v.y, right.z * v.x + forward.z * v.y);
		}
	}
}
