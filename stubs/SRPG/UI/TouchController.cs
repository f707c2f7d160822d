// Stand-in for the game's touch input: the touch area turns pointer presses, moves and releases into click and drag calls; the input module reports double taps.
using UnityEngine;

namespace SRPG
{
	public class TouchController : MonoBehaviour
	{
		public delegate void ClickEvent(Vector2 screenPosition);
		public delegate void DragEvent();

		public ClickEvent OnClick;
		public DragEvent OnDragDelegate;
		public DragEvent OnDragEndDelegate;
		/// <summary>
		/// Screen distance a press must move before it counts as a drag rather than a click.
		/// </summary>
		public float DragThreshold = 10f;
		/// <summary>
		/// Where the current drag began, and the pointer's offset from there (screen pixels).
		/// </summary>
		public Vector2 DragStart;
		public Vector2 DragDelta;
		/// <summary>
		/// Pointer speed of the last frame's move, in screen pixels per second; zero once it rests.
		/// </summary>
		public Vector2 Velocity;

		private bool mPressed;
		private bool mDragging;
		private bool mIgnore;
		private bool mMoved;
		private Vector2 mLastPosition;

		/// <summary>
		/// Velocity turned to the map: the camera's right and forward are flattened onto the
		/// ground, screen x and y give world x and z.
		/// </summary>
		public Vector2 WorldSpaceVelocity
		{
			get
			{
				Camera camera = Camera.main;
				if (camera == null)
				{
					return Velocity;
				}
				Vector3 forward = camera.transform.forward;
				Vector3 right = camera.transform.right;
				forward.y = 0f;
				forward.Normalize();
				right.y = 0f;
				right.Normalize();
				return new Vector2(right.x * Velocity.x + forward.x * Velocity.y, right.z * Velocity.x + forward.z * Velocity.y);
			}
		}

		/// <summary>
		/// The press in progress gives neither a click nor drags.
		/// </summary>
		public void IgnoreCurrentTouch()
		{
			mIgnore = true;
			mDragging = false;
		}

		public RectTransform GetRectTransform()
		{
			return GetComponent<RectTransform>();
		}

		public void PointerDown(Vector2 position)
		{
			mPressed = true;
			mDragging = false;
			mIgnore = false;
			DragStart = position;
			DragDelta = Vector2.zero;
			Velocity = Vector2.zero;
			mLastPosition = position;
		}

		public void PointerMove(Vector2 position)
		{
			if (!mPressed || mIgnore)
			{
				return;
			}
			Velocity = (position - mLastPosition) / Mathf.Max(Time.unscaledDeltaTime, 0.001f);
			mMoved = true;
			mLastPosition = position;
			DragDelta = position - DragStart;
			if (!mDragging && DragDelta.magnitude < DragThreshold)
			{
				return;
			}
			mDragging = true;
			if (OnDragDelegate != null)
			{
				OnDragDelegate();
			}
		}

		/// <summary>
		/// Ends a press: a drag ends with OnDragEndDelegate, a press that did not move is a click.
		/// </summary>
		public void PointerUp(Vector2 position)
		{
			if (!mPressed)
			{
				return;
			}
			bool ignored = mIgnore;
			bool dragged = mDragging;
			mPressed = false;
			mDragging = false;
			mIgnore = false;
			Velocity = Vector2.zero;
			if (ignored)
			{
				return;
			}
			if (dragged)
			{
				if (OnDragEndDelegate != null)
				{
					OnDragEndDelegate();
				}
				DragDelta = Vector2.zero;
			}
			else if (OnClick != null)
			{
				OnClick(position);
			}
		}

		private void LateUpdate()
		{
			if (!mMoved)
			{
				Velocity = Vector2.zero;
			}
			mMoved = false;
		}
	}

	public class SRPG_TouchInputModule : MonoBehaviour
	{
		public delegate void DoubleTapEvent(Vector2 screenPosition);

		/// <summary>
		/// Called with the screen position of a double tap; a host double-taps by invoking it.
		/// </summary>
		public DoubleTapEvent OnDoubleTap;
	}
}
