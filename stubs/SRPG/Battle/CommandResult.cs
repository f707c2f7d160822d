// Stand-in for the game's command preview: what a skill used from one grid on another would do.
using System.Collections.Generic;

namespace SRPG
{
	public partial class CommandResult
	{
		public CommandResult(SkillData skill, Unit self)
		{
			this.skill = skill;
			self_effect = new BattleCore.UnitResult { unit = self };
		}

		public SkillData skill;
		public List<BattleCore.UnitResult> targets = new List<BattleCore.UnitResult>();
		/// <summary>Counter attacks of the targets (the stand-in's rules have none).</summary>
		public List<BattleCore.UnitResult> reactions = new List<BattleCore.UnitResult>();
		/// <summary>What the skill does to its user.</summary>
		public BattleCore.UnitResult self_effect;
	}

	public partial class BattleCore
	{
		/// <summary>
		/// What an action does to one unit. avoid, critical: the target's miss and the user's critical chances in percent;
		/// is_avoid, is_critical, is_guard: what the use rolled (a miss does no damage, a critical x1.5, a guard halves).
		/// </summary>
		public class UnitResult
		{
			public Unit unit;
			public Unit react_unit;
			public int hp_damage;
			public int hp_heal;
			public int mp_damage;
			public int critical;
			public int avoid;
			public bool is_avoid;
			public bool is_critical;
			public bool is_guard;
		}
	}
}
