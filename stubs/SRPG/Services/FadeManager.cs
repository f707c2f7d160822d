// Stand-in for the game's screen fader: a fade in or out lasts its time (in unscaled seconds); nothing is drawn.
using System.Collections;
using GR;
using UnityEngine;

namespace SRPG
{
	public class FadeManager : MonoSingleton<FadeManager>
	{
		private float mFadeEnd;

		protected override void Initialize()
		{
		}

		protected override void Release()
		{
		}

		public bool IsFading
		{
			get { return Time.unscaledTime < mFadeEnd; }
		}

		public void FadeIn(float time)
		{
			mFadeEnd = Time.unscaledTime + time;
		}

		public void FadeOut(float time)
		{
			mFadeEnd = Time.unscaledTime + time;
		}

		/// <summary>The loading screen: waits until the running fade has finished.</summary>
		public IEnumerator Loading()
		{
			while (IsFading)
			{
				yield return null;
			}
		}
	}
}
