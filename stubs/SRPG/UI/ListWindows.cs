// Stand-in for the game's skill and item lists of the battle UI: they keep what they list for; OnSelectSkill / OnSelectItem are the player's pick.
using UnityEngine;

namespace SRPG
{
	public class UnitAbilitySkillList : MonoBehaviour
	{
		public delegate void SelectSkillEvent(SkillData skill);

		public SelectSkillEvent OnSelectSkill;
		/// <summary>
		/// The unit the list was refreshed for, and the ability bound to the list (see DataSource).
		/// </summary>
		public Unit Unit;
		public AbilityData Ability;

		public void Refresh(Unit unit)
		{
			Unit = unit;
			Ability = DataSource.FindDataOfClass<AbilityData>(gameObject, null);
		}
	}

	public class BattleItemWindow : MonoBehaviour
	{
		public delegate void SelectItemEvent(ItemData item);

		public SelectItemEvent OnSelectItem;

		/// <summary>
		/// Nothing is listed or drawn: a host picks by invoking OnSelectItem with the item.
		/// </summary>
		public void Refresh()
		{
		}
	}
}
