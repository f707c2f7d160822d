// Stand-in for the game's scene fade: tints the map toward a colour over a duration (white is untinted), leaving the given units out; it draws nothing.
using UnityEngine;

namespace SRPG
{
	public class FadeController : MonoBehaviour
	{
		private static FadeController sInstance;

		private Color mFromColor = Color.white;
		private Color mToColor = Color.white;
		private Color mColor = Color.white;
		private float mDuration;
		private float mTime;
		private TacticsUnitController[] mExcludedUnits;
		private GameObject[] mExcludedObjects;

		/// <summary>The one fade controller, created on first use.</summary>
		public static FadeController Instance
		{
			get
			{
				if (sInstance == null)
				{
					sInstance = new GameObject("FadeController", typeof(FadeController)).GetComponent<FadeController>();
				}
				return sInstance;
			}
		}

		/// <summary>Tints the scene from its current colour to color over duration seconds; the given units and objects stay unfaded.</summary>
		public void BeginSceneFade(Color color, float duration, TacticsUnitController[] excludedUnits, GameObject[] excludedObjects)
		{
			mFromColor = mColor;
			mToColor = color;
			mDuration = duration;
			mTime = 0f;
			mExcludedUnits = excludedUnits;
			mExcludedObjects = excludedObjects;
			if (duration <= 0f)
			{
				mColor = color;
			}
		}

		private void Update()
		{
			if (mColor != mToColor && mDuration > 0f)
			{
				mTime += Time.deltaTime;
				mColor = Color.Lerp(mFromColor, mToColor, mTime / mDuration);
			}
		}
	}
}
