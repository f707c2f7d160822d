// Stand-in for Unity's RectTransform, Rect and RectTransformUtility: UI rectangles laid out in their parent's rectangle.
namespace UnityEngine
{
	public struct Rect
	{
		public float x, y, width, height;
		public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
		/// <summary>The lower-left corner.</summary>
		public Vector2 position { get { return new Vector2(x, y); } set { x = value.x; y = value.y; } }
	}

	/// <summary>
	/// The rectangle is the parent's rectangle between the anchors, grown by sizeDelta, around the pivot.
	/// anchoredPosition is the pivot's offset from the anchors' reference point; localPosition follows it.
	/// </summary>
	public class RectTransform : Transform
	{
		private Vector2 mAnchorMin = new Vector2(0.5f, 0.5f);
		private Vector2 mAnchorMax = new Vector2(0.5f, 0.5f);
		private Vector2 mPivot = new Vector2(0.5f, 0.5f);
		public Vector2 sizeDelta = new Vector2(100f, 100f);

		internal override void CopyFrom(Transform t)
		{
			base.CopyFrom(t);
			if (t is RectTransform r) { mAnchorMin = r.mAnchorMin; mAnchorMax = r.mAnchorMax; mPivot = r.mPivot; sizeDelta = r.sizeDelta; }
		}

		// Changing anchors or pivot keeps anchoredPosition, as in the engine.
		public Vector2 anchorMin { get { return mAnchorMin; } set { Vector2 p = anchoredPosition; mAnchorMin = value; anchoredPosition = p; } }
		public Vector2 anchorMax { get { return mAnchorMax; } set { Vector2 p = anchoredPosition; mAnchorMax = value; anchoredPosition = p; } }
		public Vector2 pivot { get { return mPivot; } set { Vector2 p = anchoredPosition; mPivot = value; anchoredPosition = p; } }

		public Vector2 anchoredPosition
		{
			get { Vector2 r = AnchorReference(); return new Vector2(localPosition.x - r.x, localPosition.y - r.y); }
			set { Vector2 r = AnchorReference(); localPosition = new Vector3(r.x + value.x, r.y + value.y, localPosition.z); }
		}

		public Rect rect
		{
			get
			{
				Vector2 size = Size();
				return new Rect(-mPivot.x * size.x, -mPivot.y * size.y, size.x, size.y);
			}
		}

		private Rect ParentRect() { return parent is RectTransform p ? p.rect : new Rect(0f, 0f, 0f, 0f); }
		private Vector2 Size()
		{
			Rect p = ParentRect();
			return new Vector2(p.width * (mAnchorMax.x - mAnchorMin.x) + sizeDelta.x, p.height * (mAnchorMax.y - mAnchorMin.y) + sizeDelta.y);
		}
		/// <summary>Where the pivot sits in the parent when anchoredPosition is zero.</summary>
		private Vector2 AnchorReference()
		{
			Rect p = ParentRect();
			float ax = mAnchorMin.x + (mAnchorMax.x - mAnchorMin.x) * mPivot.x, ay = mAnchorMin.y + (mAnchorMax.y - mAnchorMin.y) * mPivot.y;
			return new Vector2(p.x + p.width * ax, p.y + p.height * ay);
		}
	}

	public static class RectTransformUtility
	{
		/// <summary>
		/// Casts the screen point (through the camera, or straight along +z when there is none, as for an overlay
		/// canvas) onto the rectangle's plane and gives the point in the rectangle's local space.
		/// </summary>
		public static bool ScreenPointToLocalPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector2 localPoint)
		{
			localPoint = Vector2.zero;
			Ray ray = cam != null ? cam.ScreenPointToRay(screenPoint) : new Ray(new Vector3(screenPoint.x, screenPoint.y, -100f), Vector3.forward);
			Vector3 normal = rect.rotation * Vector3.back;
			float den = Vector3.Dot(ray.direction, normal);
			if (Mathf.Abs(den) < 1E-06f) return false;
			float distance = Vector3.Dot(rect.position - ray.origin, normal) / den;
			if (distance < 0f) return false;
			localPoint = rect.InverseTransformPoint(ray.GetPoint(distance));
			return true;
		}
	}
}
