// Stand-in for the game's in-battle popups (damage numbers, skill name plate, buff and condition texts): they keep what they are set to and draw nothing; a number goes away on its own.
using UnityEngine;

namespace SRPG
{
	/// <summary>A number shown for a while; then the popup is gone.</summary>
	public class DamagePopup : MonoBehaviour
	{
		private const float SHOW_TIME = 1f;

		private float mTime;

		public int Value;
		public Color DigitColor = Color.white;

		private void Update()
		{
			mTime += Time.deltaTime;
			if (mTime >= SHOW_TIME)
			{
				Destroy(gameObject);
			}
		}
	}

	public class SkillNamePlate : MonoBehaviour
	{
		public string SkillName;

		public void SetSkillName(string skillName)
		{
			SkillName = skillName;
		}

		public void Open()
		{
			gameObject.SetActive(true);
		}

		public void Close()
		{
			gameObject.SetActive(false);
		}
	}

	public class BuffEffectText : MonoBehaviour
	{
		public ParamTypes Type;
		public bool IsDebuff;

		public void SetText(ParamTypes type, bool isDebuff)
		{
			Type = type;
			IsDebuff = isDebuff;
		}
	}

	public class CondEffectText : MonoBehaviour
	{
		public EUnitCondition Condition;

		public void SetText(EUnitCondition condition)
		{
			Condition = condition;
		}
	}

	/// <summary>
	/// Container of popup labels; the game staggers their start, here they simply sit under it.
	/// </summary>
	public class DelayStart : MonoBehaviour
	{
	}
}
