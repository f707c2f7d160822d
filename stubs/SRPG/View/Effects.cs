// Stand-in for the game's small map effects: particles that end on their own, the gem drain particle, the unit cursor, the charge icon and the skill sequence's camera setting.
using UnityEngine;

namespace SRPG
{
	/// <summary>A particle effect played once: its object is destroyed when it has played.</summary>
	public class OneShotParticle : MonoBehaviour
	{
		private const float LIFETIME = 1f;

		private float mTime;

		private void Update()
		{
			mTime += Time.deltaTime;
			if (mTime >= LIFETIME)
			{
				Destroy(gameObject);
			}
		}
	}

	/// <summary>A gem drain particle, kept with the template it was made from.</summary>
	public class GemParticle : MonoBehaviour
	{
		public GemParticle Prefab;
	}

	/// <summary>The ring under the unit in focus, in the side's colour.</summary>
	public class UnitCursor : MonoBehaviour
	{
		public Color Color = Color.white;
	}

	/// <summary>The icon over a unit charging a skill.</summary>
	public class ChargeIcon : MonoBehaviour
	{
		public void Close()
		{
			gameObject.SetActive(false);
		}
	}

	/// <summary>How a skill plays on the map; the stand-in's sequences keep the default camera.</summary>
	public class SkillSequence
	{
		public enum MapCameraTypes { Default, FirstTargetCenter }

		public MapCameraTypes MapCameraType = MapCameraTypes.Default;
	}
}
