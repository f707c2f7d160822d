// Stand-in for the game's skills, abilities and items in battle: their data and the plain checks the screen asks of them.
using System;
using System.Collections.Generic;

namespace SRPG
{
	/// <summary>
	/// A skill's data. Ranges are counted in grid steps (|dx| + |dy|); scope 0 hits the target grid only, scope n the
	/// grids within n steps of it, a negative scope the whole map. A positive cast_time makes it a cast skill.
	/// </summary>
	[Serializable]
	public class SkillParam
	{
		public static readonly int MAX_PARAMTYPES = Enum.GetValues(typeof(ParamTypes)).Length;

		/// <summary>The normal attack of a unit whose data names none: one grid away, power 0.</summary>
		public static readonly SkillParam DefaultAttack = new SkillParam { iname = "attack", name = "Attack", effect_type = SkillEffectTypes.Attack, target = ESkillTarget.EnemySide, range_min = 1, range_max = 1 };

		public string iname;
		public string name;
		public SkillEffectTypes effect_type;
		public ESkillTarget target;
		public int range_min;
		public int range_max;
		public int scope;
		public int effect_value;
		public int hp_cost;
		public int cast_time;
		public ECastTypes cast_type;
		public string defend_effect;
		/// <summary>A heal that works on fallen allies only, bringing them back with effect_value hp (0: all).</summary>
		public bool revive;
		/// <summary>A shield of this much hp, for shield_turn of the target's turns, put on each target.</summary>
		public int shield_value;
		public int shield_turn;

		public bool IsAreaSkill()
		{
			return scope != 0;
		}

		public bool IsSelfTargetSelect()
		{
			return target == ESkillTarget.Self || range_min == 0;
		}

		public bool IsHealSkill()
		{
			return effect_type == SkillEffectTypes.Heal;
		}

		public bool IsDamagedSkill()
		{
			return effect_type == SkillEffectTypes.Attack;
		}
	}

	public partial class SkillData
	{
		private bool mNormalAttack;

		public SkillData(SkillParam param, bool normalAttack = false)
		{
			SkillParam = param;
			mNormalAttack = normalAttack;
		}

		public SkillParam SkillParam { get; private set; }
		public string SkillID { get { return SkillParam.iname; } }
		public string Name { get { return string.IsNullOrEmpty(SkillParam.name) ? SkillParam.iname : SkillParam.name; } }
		public ECastTypes CastType { get { return SkillParam.cast_type; } }
		public SkillEffectTypes EffectType { get { return SkillParam.effect_type; } }

		public bool IsNormalAttack()
		{
			return mNormalAttack;
		}

		public bool IsCastSkill()
		{
			return SkillParam.cast_time > 0;
		}

		public bool IsAllEffect()
		{
			return SkillParam.scope < 0;
		}

		public bool IsAreaSkill()
		{
			return SkillParam.IsAreaSkill();
		}

		public bool IsDamagedSkill()
		{
			return SkillParam.IsDamagedSkill();
		}

		/// <summary>A cast skill aimed at one unit can follow that unit instead of staying on the grid.</summary>
		public bool IsEnableUnitLockTarget()
		{
			return IsCastSkill() && !IsAreaSkill() && SkillParam.target != ESkillTarget.GridNoUnit;
		}

		/// <summary>The hp the skill costs, never more than leaves the user at 1.</summary>
		public int GetHpCost(Unit user)
		{
			return Math.Max(0, Math.Min(SkillParam.hp_cost, user.CurrentStatus.param.hp - 1));
		}
	}

	/// <summary>An ability's data: name, icon, category (empty: none), type and the skills it gives.</summary>
	[Serializable]
	public class AbilityParam
	{
		public string iname;
		public string name;
		public string icon;
		public string category;
		public EAbilityType type;
		public SkillParam[] skills;
	}

	/// <summary>An ability a unit has learnt: a set of skills, shown as one entry of the command window.</summary>
	[Serializable]
	public partial class AbilityData
	{
		public long UniqueID;
		public AbilityParam Param;
		public int Exp;
		private List<SkillData> mSkills;

		public EAbilityType AbilityType { get { return Param != null ? Param.type : EAbilityType.Normal; } }
		public bool IsNoneCategory { get { return Param == null || string.IsNullOrEmpty(Param.category); } }

		public List<SkillData> Skills
		{
			get
			{
				if (mSkills == null)
				{
					mSkills = new List<SkillData>();
					foreach (SkillParam skill in Param != null && Param.skills != null ? Param.skills : new SkillParam[0])
					{
						mSkills.Add(new SkillData(skill));
					}
				}
				return mSkills;
			}
		}

		/// <summary>One uncategorized Normal ability holding the skills of all the given ones, in order.</summary>
		public static AbilityData ToMix(AbilityData[] abilities, string name, string iconName)
		{
			AbilityData mix = new AbilityData();
			mix.Param = new AbilityParam { name = name, icon = iconName, type = EAbilityType.Normal };
			mix.mSkills = new List<SkillData>();
			foreach (AbilityData ability in abilities)
			{
				mix.mSkills.AddRange(ability.Skills);
			}
			return mix;
		}
	}

	/// <summary>An item's data: the skill it uses when used in battle.</summary>
	[Serializable]
	public class ItemParam
	{
		public string iname;
		public string name;
		public SkillParam skill;
	}

	/// <summary>Num items of one kind the player holds.</summary>
	[Serializable]
	public partial class ItemData
	{
		public ItemParam Param;
		public int Num;
		private SkillData mSkill;

		public string ItemID { get { return Param != null ? Param.iname : null; } }

		public SkillData Skill
		{
			get
			{
				if (mSkill == null && Param != null && Param.skill != null && !string.IsNullOrEmpty(Param.skill.iname))
				{
					mSkill = new SkillData(Param.skill);
				}
				return mSkill;
			}
		}
	}

	/// <summary>One bit per ParamTypes: which stats a buff or debuff changed (no rule of the stand-in sets any yet).</summary>
	public partial class BuffBit
	{
		private int mBits;

		public bool CheckBit(ParamTypes type)
		{
			return (mBits & (1 << (int)type)) != 0;
		}
	}
}
