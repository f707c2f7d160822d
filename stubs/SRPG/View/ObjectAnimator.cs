// Stand-in for the game's object animator: moves and turns its object to a pose over a duration along an easing curve.
using UnityEngine;

namespace SRPG
{
	public class ObjectAnimator : MonoBehaviour
	{
		public enum CurveType { Linear, EaseIn, EaseOut, EaseInOut }

		private Vector3 mFromPosition;
		private Quaternion mFromRotation;
		private Vector3 mToPosition;
		private Quaternion mToRotation;
		private float mDuration;
		private float mTime;
		private CurveType mCurve;
		private bool mMoving;

		public bool isMoving { get { return mMoving; } }

		/// <summary>The animator on the component's object, added when there is none.</summary>
		public static ObjectAnimator Get(Component component)
		{
			ObjectAnimator animator = component.GetComponent<ObjectAnimator>();
			return animator != null ? animator : component.gameObject.AddComponent<ObjectAnimator>();
		}

		public void AnimateTo(Vector3 position, Quaternion rotation, float duration, CurveType curve)
		{
			mFromPosition = transform.position;
			mFromRotation = transform.rotation;
			mToPosition = position;
			mToRotation = rotation;
			mDuration = duration;
			mTime = 0f;
			mCurve = curve;
			mMoving = true;
			if (duration <= 0f)
			{
				Apply(1f);
			}
		}

		private void Update()
		{
			if (mMoving)
			{
				mTime += Time.deltaTime;
				Apply(mTime / mDuration);
			}
		}

		private void Apply(float t)
		{
			t = Mathf.Clamp01(t);
			float k = t;
			switch (mCurve)
			{
			case CurveType.EaseIn:
				k = t * t;
				break;
			case CurveType.EaseOut:
				k = t * (2f - t);
				break;
			case CurveType.EaseInOut:
				k = Mathf.SmoothStep(0f, 1f, t);
				break;
			}
			transform.position = Vector3.Lerp(mFromPosition, mToPosition, k);
			transform.rotation = Quaternion.Slerp(mFromRotation, mToRotation, k);
			mMoving = t < 1f;
		}
	}
}
