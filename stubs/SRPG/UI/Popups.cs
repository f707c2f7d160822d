// Stand-in for the game's in-battle popups (damage numbers, skill name plate, buff and condition texts): they keep what they are set to and draw nothing.
using UnityEngine;

namespace SRPG
{
	public class DamagePopup : MonoBehaviour
	{
		public int Value;
		public Color DigitColor = Color.white;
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
