// Stand-in for the game's target windows: the unit / gimmick detail windows with action and HP previews, and the grid-or-unit choice of cast skills.
using UnityEngine;

namespace SRPG
{
	public class BattleTargetWindow : MonoBehaviour
	{
		public enum ActionTypes
		{
			None,
			Attack,
			Heal,
			Skill,
		}

		/// <summary>
		/// The unit shown and the action previewed for it: the value (damage or heal), critical
		/// and rate figures as the screen passes them.
		/// </summary>
		public Unit Unit;
		public ActionTypes Action;
		public int ActionValue;
		public int Critical;
		public int Rate;
		/// <summary>
		/// HP gauge: the values set, and the HP it shows after UpdateHpGauge.
		/// </summary>
		public EUnitSide GaugeSide;
		public int GaugeHp;
		public int GaugeHpMax;
		public int GaugeDamage;
		public int GaugeHeal;
		public int GaugeValue;
		public ButtonExt NextTargetArrow;
		public ButtonExt PrevTargetArrow;

		public void Open()
		{
			gameObject.SetActive(true);
		}

		public void Close()
		{
			gameObject.SetActive(false);
		}

		public void ForceClose()
		{
			gameObject.SetActive(false);
		}

		public void SetNoAction(Unit unit)
		{
			SetAction(unit, ActionTypes.None, 0, 0, 0);
		}

		public void SetAttackAction(Unit unit, int damage, int critical, int hitRate)
		{
			SetAction(unit, ActionTypes.Attack, damage, critical, hitRate);
		}

		public void SetHealAction(Unit unit, int heal, int critical, int rate)
		{
			SetAction(unit, ActionTypes.Heal, heal, critical, rate);
		}

		public void SetSkillAction(Unit unit, int damage, int critical, int hitRate)
		{
			SetAction(unit, ActionTypes.Skill, damage, critical, hitRate);
		}

		private void SetAction(Unit unit, ActionTypes action, int value, int critical, int rate)
		{
			Unit = unit;
			Action = action;
			ActionValue = value;
			Critical = critical;
			Rate = rate;
		}

		public void SetHpGaugeParam(EUnitSide side, int hp, int hpMax, int damage, int heal)
		{
			GaugeSide = side;
			GaugeHp = hp;
			GaugeHpMax = hpMax;
			GaugeDamage = damage;
			GaugeHeal = heal;
		}

		/// <summary>
		/// The gauge shows hp after damage and heal, kept within 0 and the maximum.
		/// </summary>
		public void UpdateHpGauge()
		{
			GaugeValue = Mathf.Clamp(GaugeHp - GaugeDamage + GaugeHeal, 0, GaugeHpMax);
		}

		public void ResetHpGauge(EUnitSide side, int hp, int hpMax)
		{
			SetHpGaugeParam(side, hp, hpMax, 0, 0);
			UpdateHpGauge();
		}

		public void ActivateNextTargetArrow(ButtonExt.ButtonClickEvent onClick)
		{
			NextTargetArrow = ActivateArrow(NextTargetArrow, "NextTargetArrow", onClick);
		}

		public void ActivatePrevTargetArrow(ButtonExt.ButtonClickEvent onClick)
		{
			PrevTargetArrow = ActivateArrow(PrevTargetArrow, "PrevTargetArrow", onClick);
		}

		public void DeactivateNextTargetArrow(ButtonExt.ButtonClickEvent onClick)
		{
			NextTargetArrow = DeactivateArrow(NextTargetArrow, "NextTargetArrow", onClick);
		}

		public void DeactivatePrevTargetArrow(ButtonExt.ButtonClickEvent onClick)
		{
			PrevTargetArrow = DeactivateArrow(PrevTargetArrow, "PrevTargetArrow", onClick);
		}

		public void SetNextTargetArrowActive(bool active)
		{
			NextTargetArrow = UIUtility.Child(transform, NextTargetArrow, "NextTargetArrow");
			NextTargetArrow.gameObject.SetActive(active);
		}

		public void SetPrevTargetArrowActive(bool active)
		{
			PrevTargetArrow = UIUtility.Child(transform, PrevTargetArrow, "PrevTargetArrow");
			PrevTargetArrow.gameObject.SetActive(active);
		}

		private ButtonExt ActivateArrow(ButtonExt arrow, string name, ButtonExt.ButtonClickEvent onClick)
		{
			arrow = UIUtility.Child(transform, arrow, name);
			arrow.OnClick += onClick;
			arrow.gameObject.SetActive(true);
			return arrow;
		}

		private ButtonExt DeactivateArrow(ButtonExt arrow, string name, ButtonExt.ButtonClickEvent onClick)
		{
			arrow = UIUtility.Child(transform, arrow, name);
			arrow.OnClick -= onClick;
			arrow.gameObject.SetActive(false);
			return arrow;
		}
	}

	public class SkillTargetWindow : MonoBehaviour
	{
		public delegate void CancelEvent();
		public delegate void TargetSelectEvent(bool targetIsGrid);

		/// <summary>
		/// The player's choice: cancel, or the grid (true) or the unit on it (false) as target.
		/// </summary>
		public CancelEvent OnCancel;
		public TargetSelectEvent OnTargetSelect;

		private bool mShown;

		/// <summary>
		/// A new window starts hidden until Show.
		/// </summary>
		private void Awake()
		{
			if (!mShown)
			{
				gameObject.SetActive(false);
			}
		}

		public void Show()
		{
			mShown = true;
			gameObject.SetActive(true);
		}

		public void Hide()
		{
			mShown = false;
			gameObject.SetActive(false);
		}

		public void ForceHide()
		{
			Hide();
		}
	}
}
