/*
 * Shared enumerations for battle code: facings, sides, commands, conditions, parameters, quest and
 * skill kinds. EUnitCondition and EUnitFlag are bit flags meant to be combined.
 */
namespace SRPG
{
	/// <summary>The four facings; index order turns counterclockwise seen from above, from +X.</summary>
	public enum EUnitDirection
	{
		PositiveX,
		PositiveZ,
		NegativeX,
		NegativeZ,
		/// <summary>
		/// North has value 1, the same as PositiveZ, so the two compare equal.
		/// </summary>
		North = PositiveZ,
	}

	public enum EUnitSide { Player, Enemy, Neutral }

	public enum EBattleCommand { None, Attack, Skill, Item, Wait }

	public enum ECastTypes { Chant, Jump }

	/// <summary>
	/// Each condition takes its own bit; for example, Poison|Sleep is 1+8 = 9.
	/// </summary>
	[System.Flags]
	public enum EUnitCondition
	{
		Poison = 1 << 0,
		Paralysed = 1 << 1,
		Stun = 1 << 2,
		Sleep = 1 << 3,
		Charm = 1 << 4,
		Stone = 1 << 5,
		Blindness = 1 << 6,
		DisableSkill = 1 << 7,
		DisableMove = 1 << 8,
		DisableAttack = 1 << 9,
		Zombie = 1 << 10,
		DeathSentence = 1 << 11,
	}

	public enum DeadTypes { Damage, DeathSentence }

	public enum ParamTypes { None, Hp, Mp, Atk, Def, Mag, Mnd, Rec, Dex, Spd, Cri, Luk, Mov, Jmp }

	public enum QuestStates { New, Challenged, Cleared }

	public enum QuestTypes { Story, Free, Event, Tower, Tutorial, Arena, Multi }

	public enum EEventTrigger { None, Stand, ExecuteOnGrid }

	public enum EEventType { None, Treasure, Gem }

	public enum ESkillTarget { Self, SelfSide, EnemySide, UnitAll, NotSelf, GridNoUnit }

	/// <summary>
	/// Flags combine; Moved|Action is 3.
	/// </summary>
	[System.Flags]
	public enum EUnitFlag
	{
		Moved = 1 << 0,
		Action = 1 << 1,
		Searched = 1 << 2,
		ForceMoved = 1 << 3,
	}

	public enum EUnitType { Unit, EventUnit, Gimmick, Treasure, Target }

	public enum EAbilityType { Normal, Support }

	public enum SkillEffectTypes { None, Attack, Heal, Buff, Debuff, Changing }
}
