// Stand-in for the game's battle unit: position, facing, hp, turn flags, skills, cast state, drops and gimmick triggers.
using System;
using System.Collections.Generic;

namespace SRPG
{
	public partial class Unit
	{
		/// <summary>Number of EUnitCondition bits.</summary>
		public const int MAX_UNIT_CONDITION = 12;

		/// <summary>Counts cast skills over the whole battle; each new cast takes the next index.</summary>
		public static int UNIT_CAST_INDEX;

		[Serializable]
		public class UnitDrop
		{
			public int gold;
			public int gems;
			public List<DropItem> items = new List<DropItem>();

			public bool IsEnableDrop()
			{
				return gold > 0 || gems > 0 || items.Count > 0;
			}
		}

		[Serializable]
		public class DropItem
		{
			public ItemParam param;
			public int num;
		}

		public class StatusParam
		{
			public int hp;
			public int atk;
			public int def;
			public int mov;
			public int jmp;
		}

		public class Status
		{
			public StatusParam param = new StatusParam();
		}

		/// <summary>A shield a skill put on the unit.</summary>
		public class UnitShield
		{
			public SkillData skill;
			public int hp;
			public int hpMax;
			public int turn;
			public int turnMax;
		}

		private EUnitFlag mFlags;
		private bool mDead;
		private bool mGimmickDisabled;
		private SkillData mAttackSkill;
		private List<AbilityData> mAbilities = new List<AbilityData>();
		private Dictionary<SkillData, int> mSkillUseCount = new Dictionary<SkillData, int>();

		public int x;
		public int y;
		public int startX;
		public int startY;
		public EUnitDirection startDir;
		public EUnitDirection Direction;

		/// <summary>A unit of data on side, standing at (x, y): its stats, the normal attack and its current job's abilities.</summary>
		public Unit(UnitData data, EUnitSide side, EUnitType type, int x, int y, EUnitDirection dir)
		{
			UnitParam = data;
			Side = side;
			UnitType = type;
			this.x = startX = x;
			this.y = startY = y;
			Direction = startDir = dir;
			IsEntry = true;
			foreach (Status status in new Status[] { MaximumStatus, CurrentStatus })
			{
				status.param.hp = data.hp;
				status.param.atk = data.atk;
				status.param.def = data.def;
				status.param.mov = data.mov;
				status.param.jmp = data.jump;
			}
			mAttackSkill = new SkillData(SkillParam.DefaultAttack, true);
			if (data.CurrentJob != null && data.CurrentJob.LearnAbilitys != null)
			{
				mAbilities.AddRange(data.CurrentJob.LearnAbilitys);
			}
		}

		/// <summary>The data the unit was built from.</summary>
		public UnitData UnitParam { get; private set; }
		public string UnitName { get { return string.IsNullOrEmpty(UnitParam.name) ? UnitParam.iname : UnitParam.name; } }
		public EUnitSide Side { get; private set; }
		public EUnitType UnitType { get; private set; }
		public int OwnerPlayerIndex { get; set; }
		public Status CurrentStatus { get; } = new Status();
		public Status MaximumStatus { get; } = new Status();
		public bool IsDead { get { return mDead; } }
		public bool IsEntry { get; set; }
		public bool IsSub { get; set; }
		public bool IsGimmick { get { return UnitType == EUnitType.Gimmick || UnitType == EUnitType.Treasure; } }
		public bool IsControl { get { return !IsGimmick && !mDead; } }
		/// <summary>A height step of this much or more stops the unit: one more than it can jump.</summary>
		public int DisableMoveGridHeight { get { return CurrentStatus.param.jmp + 1; } }
		public List<AbilityData> BattleAbilitys { get { return mAbilities; } }
		public UnitDrop Drop { get; set; }
		public UnitEventTrigger EventTrigger { get; set; }
		public List<UnitShield> Shields { get; } = new List<UnitShield>();
		public List<BuffAttachment> BuffAttachments { get; } = new List<BuffAttachment>();
		public List<CondAttachment> CondAttachments { get; } = new List<CondAttachment>();
		public bool ReqRevive { get; set; }
		/// <summary>The round it enters the map on (0 or 1: from the start).</summary>
		public int EntryTurn { get; set; }

		// Cast skill: fired at the caster's next turn start, at the locked unit or the target grid.
		public SkillData CastSkill { get; set; }
		public int CastTime { get; set; }
		public int CastIndex { get; set; }
		public GridMap<bool> CastSkillGridMap { get; set; }
		public Grid GridTarget { get; set; }
		public Unit UnitTarget { get; set; }

		// AI and turn counters.
		public Unit Target { get; set; }
		public Unit RageTarget { get; set; }
		public int AIActionIndex { get; set; }
		public int AIActionTurnCount { get; set; }
		public int ChargeTime { get; set; }
		public int DeathCount { get; set; }
		public int Gems { get; set; }
		public int AutoJewel { get; set; }
		public int WaitClock { get; set; }
		public int WaitMoveTurn { get; set; }
		public int ActionCount { get; set; }
		public int MoveTurn { get; set; }

		public bool IsUnitFlag(EUnitFlag flag)
		{
			return (mFlags & flag) != 0;
		}

		public void SetUnitFlag(EUnitFlag flag, bool on)
		{
			mFlags = on ? mFlags | flag : mFlags & ~flag;
		}

		private bool CanAct(bool ignoreFlag)
		{
			return !mDead && IsEntry && !IsGimmick && (ignoreFlag || !IsUnitFlag(EUnitFlag.Action));
		}

		/// <summary>With ignoreFlag false, a unit that already moved this turn cannot move again.</summary>
		public bool IsEnableMoveCondition(bool ignoreFlag = false)
		{
			return !mDead && IsEntry && !IsGimmick && CurrentStatus.param.mov > 0 && (ignoreFlag || !IsUnitFlag(EUnitFlag.Moved));
		}

		public bool IsEnableActionCondition()
		{
			return CanAct(false);
		}

		public bool IsEnableAttackCondition(bool ignoreFlag = false)
		{
			return CanAct(ignoreFlag);
		}

		public bool IsEnableSkillCondition(bool ignoreFlag = false)
		{
			return CanAct(ignoreFlag) && mAbilities.Count > 0;
		}

		public bool IsEnableItemCondition(bool ignoreFlag = false)
		{
			return CanAct(ignoreFlag) && Side == EUnitSide.Player;
		}

		public bool IsEnableSelectDirectionCondition()
		{
			return !mDead && IsEntry && !IsGimmick;
		}

		public bool IsDisableGimmick()
		{
			return mGimmickDisabled || mDead;
		}

		public void DisableGimmick()
		{
			mGimmickDisabled = true;
		}

		public SkillData GetAttackSkill()
		{
			return mAttackSkill;
		}

		public SkillData GetSkillData(string iname)
		{
			if (string.IsNullOrEmpty(iname))
			{
				return null;
			}
			if (mAttackSkill.SkillID == iname)
			{
				return mAttackSkill;
			}
			foreach (AbilityData ability in mAbilities)
			{
				foreach (SkillData skill in ability.Skills)
				{
					if (skill.SkillID == iname)
					{
						return skill;
					}
				}
			}
			return null;
		}

		public Dictionary<SkillData, int> GetSkillUseCount()
		{
			return mSkillUseCount;
		}

		public void CountSkillUse(SkillData skill)
		{
			int count;
			mSkillUseCount.TryGetValue(skill, out count);
			mSkillUseCount[skill] = count + 1;
		}

		/// <summary>Takes hp; at 0 the unit dies (gimmicks are disabled instead). Returns the hp taken.</summary>
		public int Damage(int value)
		{
			int taken = Math.Min(Math.Max(value, 0), CurrentStatus.param.hp);
			CurrentStatus.param.hp -= taken;
			if (CurrentStatus.param.hp <= 0 && !mDead)
			{
				mDead = true;
				DeathCount++;
				CastSkill = null;
				Shields.Clear();
			}
			return taken;
		}

		/// <summary>The damage left once the shields took what they hold, oldest first; apply: they lose it.</summary>
		public int AbsorbShield(int damage, bool apply)
		{
			foreach (UnitShield shield in Shields)
			{
				int taken = Math.Min(shield.hp, damage);
				damage -= taken;
				if (apply)
				{
					shield.hp -= taken;
				}
			}
			return damage;
		}

		/// <summary>Puts skill's shield on the unit, or renews the one it already put there.</summary>
		public void AddShield(SkillData skill, int hp, int turn)
		{
			UnitShield shield = Shields.Find(s => s.skill.SkillParam == skill.SkillParam);
			if (shield == null)
			{
				shield = new UnitShield { skill = skill };
				Shields.Add(shield);
			}
			shield.hp = shield.hpMax = hp;
			shield.turn = shield.turnMax = turn;
		}

		/// <summary>At the unit's turn start its shields count a turn down; spent and broken ones go.</summary>
		public void UpdateShieldTurn()
		{
			foreach (UnitShield shield in Shields)
			{
				shield.turn--;
			}
			Shields.RemoveAll(s => s.turn <= 0 || s.hp <= 0);
		}

		/// <summary>Gives hp up to the maximum. Returns the hp given.</summary>
		public int Heal(int value)
		{
			if (mDead)
			{
				return 0;
			}
			int given = Math.Min(Math.Max(value, 0), MaximumStatus.param.hp - CurrentStatus.param.hp);
			CurrentStatus.param.hp += given;
			return given;
		}

		/// <summary>Back on its feet with hp (0 or less: all its hp).</summary>
		public void Revive(int hp = 0)
		{
			mDead = false;
			ReqRevive = false;
			CurrentStatus.param.hp = hp > 0 ? Math.Min(hp, MaximumStatus.param.hp) : MaximumStatus.param.hp;
		}

		public bool CheckItemDrop()
		{
			if (Drop == null)
			{
				return false;
			}
			foreach (DropItem item in Drop.items)
			{
				if (item != null && item.param != null && item.num > 0)
				{
					return true;
				}
			}
			return false;
		}

		/// <summary>The stand-in has no voice assets to load.</summary>
		public void LoadBattleVoice()
		{
		}

		/// <summary>Takes over the state another player sent for this unit when joining a battle already running.</summary>
		public void SetupResume(MultiPlayResumeUnitData data, Unit target, Unit rageTarget, Unit castTarget, List<MultiPlayResumeSkillData> buffs, List<MultiPlayResumeSkillData> conds)
		{
			CurrentStatus.param.hp = data.hp;
			mDead = !IsGimmick && data.isDead != 0;
			mGimmickDisabled = IsGimmick && data.isDead != 0;
			Gems = data.gem;
			Direction = (EUnitDirection)data.dir;
			x = data.x;
			y = data.y;
			Target = target;
			RageTarget = rageTarget;
			AIActionIndex = data.aiindex;
			AIActionTurnCount = data.aiturn;
			CastSkill = GetSkillData(data.castskill);
			CastTime = data.casttime;
			CastIndex = data.castindex;
			CastSkillGridMap = null;
			if (CastSkill != null && data.castgrid != null && data.grid_w > 0)
			{
				CastSkillGridMap = new GridMap<bool>(data.grid_w, data.grid_h);
				for (int i = 0; i < data.castgrid.Length; i++)
				{
					CastSkillGridMap.set(i % data.grid_w, i / data.grid_w, data.castgrid[i] != 0);
				}
			}
			GridTarget = data.targetgrid;
			UnitTarget = castTarget;
			ChargeTime = data.chargetime;
			DeathCount = data.deathcnt;
			AutoJewel = data.autojewel;
			WaitClock = data.waitturn;
			WaitMoveTurn = data.moveturn;
			ActionCount = data.actcnt;
			SetUnitFlag(EUnitFlag.Searched, data.search != 0);
			if (EventTrigger != null)
			{
				EventTrigger.Count = data.trgcnt;
			}
			mSkillUseCount.Clear();
			for (int i = 0; data.skillname != null && i < data.skillname.Length; i++)
			{
				SkillData skill = GetSkillData(data.skillname[i]);
				if (skill != null)
				{
					mSkillUseCount[skill] = data.skillcnt[i];
				}
			}
			BuffAttachments.Clear();
			for (int i = 0; i < data.buff.Length && i < buffs.Count; i++)
			{
				MultiPlayResumeBuff b = data.buff[i];
				BuffAttachments.Add(new BuffAttachment { user = buffs[i].user, CheckTarget = buffs[i].check, skill = buffs[i].skill, CheckTiming = b.timing, UseCondition = b.condition, turn = b.turn, IsPassive = b.passive, BuffType = b.type, CalcType = b.calc });
			}
			CondAttachments.Clear();
			for (int i = 0; i < data.cond.Length && i < conds.Count; i++)
			{
				MultiPlayResumeBuff c = data.cond[i];
				CondAttachments.Add(new CondAttachment { user = conds[i].user, CheckTarget = conds[i].check, skill = conds[i].skill, CheckTiming = c.timing, UseCondition = c.condition, turn = c.turn, IsPassive = c.passive, CondType = c.type, Condition = (EUnitCondition)c.calc });
			}
		}
	}

	/// <summary>What a gimmick does when a unit triggers it on its grid, and how many times it still can.</summary>
	public class UnitEventTrigger
	{
		public EEventTrigger Trigger;
		public EEventType EventType;
		public int Count;
	}

	/// <summary>What a skill left on a unit: who used it, when it is checked and how long it lasts.</summary>
	public class SkillAttachment
	{
		public Unit user;
		public Unit CheckTarget;
		public int CheckTiming;
		public int UseCondition;
		public int turn;
		public bool IsPassive;
		public SkillData skill;
	}

	/// <summary>A stat buff or debuff a skill left on a unit.</summary>
	public class BuffAttachment : SkillAttachment
	{
		public int BuffType;
		public int CalcType;
	}

	/// <summary>A condition (poison, stun...) a skill left on a unit.</summary>
	public class CondAttachment : SkillAttachment
	{
		public int CondType;
		public EUnitCondition Condition;
	}
}
