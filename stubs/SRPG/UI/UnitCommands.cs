// Stand-in for the game's unit command window: keeps the buttons and abilities the screen sets; its command, yes/no and map-exit delegates are the player's taps.
using UnityEngine;
using UnityEngine.UI;

namespace SRPG
{
	public class UnitCommands : MonoBehaviour
	{
		public enum CommandTypes
		{
			None,
			Move,
			Attack,
			Ability,
			Item,
			Gimmick,
			Map,
			End,
		}

		[System.Flags]
		public enum ButtonTypes
		{
			Move = 1,
			Action = 2,
			Item = 4,
			Attack = 8,
			IsRenkei = 16,
			Skill = 32,
			Misc = 64,
		}

		public delegate void CommandEvent(CommandTypes command, object ability);
		public delegate void YesNoEvent(bool yes);
		public delegate void MapExitEvent();

		/// <summary>
		/// A tap on a command button; ability is the AbilityData for Ability, else null.
		/// </summary>
		public CommandEvent OnCommandSelect;
		/// <summary>
		/// A tap on OK (true) or Cancel (false).
		/// </summary>
		public YesNoEvent OnYesNoSelect;
		public MapExitEvent OnMapExitSelect;
		public GameObject OKButton;
		public GameObject CancelButton;
		/// <summary>
		/// Label and icon of the entry that gathers the uncategorized abilities.
		/// </summary>
		public string OtherSkillName = "Other";
		public string OtherSkillIconName = "";
		/// <summary>
		/// The command buttons on offer.
		/// </summary>
		public ButtonTypes VisibleButtons;

		private AbilityData[] mAbilities = new AbilityData[0];

		private void Awake()
		{
			OKButton = MakeButton(OKButton, "OKButton");
			CancelButton = MakeButton(CancelButton, "CancelButton");
		}

		private GameObject MakeButton(GameObject current, string name)
		{
			GameObject button = UIUtility.Child(transform, current, name);
			if (button.GetComponent<Selectable>() == null)
			{
				button.AddComponent<Selectable>();
			}
			return button;
		}

		public void SetAbilities(AbilityData[] abilities)
		{
			mAbilities = abilities != null ? abilities : new AbilityData[0];
		}
	}
}
