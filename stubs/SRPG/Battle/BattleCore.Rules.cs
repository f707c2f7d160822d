// Stand-in for the game's battle rules: move, range and scope maps, skill effects and their previews, grid events, the quest result and the AI.
using System;
using System.Collections.Generic;

namespace SRPG
{
	public partial class BattleCore
	{
		private static int Distance(int x0, int y0, int x1, int y1)
		{
			return Math.Abs(x1 - x0) + Math.Abs(y1 - y0);
		}

		private static bool IsFoe(Unit a, Unit b)
		{
			return a.Side != b.Side;
		}

		/// <summary>The living unit standing on (x, y): a gimmick when gimmick is set, else a unit that is not one.</summary>
		private Unit UnitAt(int x, int y, bool gimmick)
		{
			foreach (Unit unit in mUnits)
			{
				if (unit.x == x && unit.y == y && unit.IsEntry && unit.IsGimmick == gimmick && (gimmick ? !unit.IsDisableGimmick() : !unit.IsDead))
				{
					return unit;
				}
			}
			return null;
		}

		public Grid GetUnitGridPosition(Unit unit)
		{
			return mMap[unit.x, unit.y];
		}

		public Unit FindUnitAtGrid(Grid grid)
		{
			return grid != null ? UnitAt(grid.x, grid.y, false) : null;
		}

		public Unit FindGimmickAtGrid(Grid grid)
		{
			return grid != null ? UnitAt(grid.x, grid.y, true) : null;
		}

		/// <summary>
		/// Steps (0 and up) from unit's grid to every grid it can reach within mov steps (0: its own move), -1
		/// elsewhere. Steps honour its height limit and do not pass foes; allies can be passed but not stopped on.
		/// </summary>
		public GridMap<int> CreateMoveMap(Unit unit, int mov)
		{
			GridMap<int> map = new GridMap<int>(mMap.Width, mMap.Height);
			map.fill(-1);
			if (unit == null || mMap[unit.x, unit.y] == null)
			{
				return map;
			}
			int range = mov > 0 ? mov : unit.CurrentStatus.param.mov;
			Queue<Grid> open = new Queue<Grid>();
			open.Enqueue(mMap[unit.x, unit.y]);
			map.set(unit.x, unit.y, 0);
			while (open.Count > 0)
			{
				Grid g = open.Dequeue();
				int steps = map.get(g.x, g.y);
				if (steps >= range)
				{
					continue;
				}
				for (int d = 0; d < 4; d++)
				{
					Grid n = mMap[g.x + BattleMap.StepX(d), g.y + BattleMap.StepY(d)];
					if (n == null || map.get(n.x, n.y) >= 0 || !BattleMap.CanStep(g, n, unit.DisableMoveGridHeight))
					{
						continue;
					}
					Unit other = UnitAt(n.x, n.y, false);
					if (other != null && IsFoe(unit, other))
					{
						continue;
					}
					map.set(n.x, n.y, steps + 1);
					open.Enqueue(n);
				}
			}
			return map;
		}

		/// <summary>Whether unit can end a move on grid: reachable this turn and free (or its own grid).</summary>
		public bool CheckMove(Unit unit, Grid grid)
		{
			if (unit == null || grid == null || mMap == null)
			{
				return false;
			}
			if (unit.x == grid.x && unit.y == grid.y)
			{
				return true;
			}
			if (!unit.IsEnableMoveCondition(false) || CreateMoveMap(unit, 0).get(grid.x, grid.y) < 0)
			{
				return false;
			}
			Unit other = UnitAt(grid.x, grid.y, false);
			return other == null || other == unit;
		}

		/// <summary>The grids skill can be aimed at from (x, y): range_min to range_max steps away (Self: (x, y) only).</summary>
		public GridMap<bool> CreateSelectGridMap(Unit unit, int x, int y, SkillData skill)
		{
			GridMap<bool> map = new GridMap<bool>(mMap.Width, mMap.Height);
			SkillParam param = skill.SkillParam;
			for (int gy = 0; gy < map.h; gy++)
			{
				for (int gx = 0; gx < map.w; gx++)
				{
					int d = Distance(x, y, gx, gy);
					map.set(gx, gy, param.target == ESkillTarget.Self ? d == 0 : param.range_min <= d && d <= param.range_max);
				}
			}
			return map;
		}

		/// <summary>The grids skill aimed at (tx, ty) from (x, y) hits: scope steps around the target, the whole map for a negative scope.</summary>
		public GridMap<bool> CreateScopeGridMap(Unit unit, int x, int y, int tx, int ty, SkillData skill)
		{
			GridMap<bool> map = new GridMap<bool>(mMap.Width, mMap.Height);
			int scope = skill.SkillParam.scope;
			for (int gy = 0; gy < map.h; gy++)
			{
				for (int gx = 0; gx < map.w; gx++)
				{
					map.set(gx, gy, scope < 0 || Distance(tx, ty, gx, gy) <= scope);
				}
			}
			return map;
		}

		/// <summary>Whether skill used by self may affect target, by the skill's target kind (a revive: a fallen ally whose grid is free).</summary>
		public bool CheckSkillTarget(Unit self, Unit target, SkillData skill)
		{
			if (self == null || target == null || skill == null || !target.IsEntry || target.IsSub || target.IsGimmick)
			{
				return false;
			}
			if (skill.SkillParam.revive)
			{
				return target.IsDead && !IsFoe(self, target) && FindUnitAtGrid(mMap[target.x, target.y]) == null;
			}
			if (target.IsDead)
			{
				return false;
			}
			switch (skill.SkillParam.target)
			{
			case ESkillTarget.Self:
				return target == self;
			case ESkillTarget.SelfSide:
				return !IsFoe(self, target);
			case ESkillTarget.EnemySide:
				return IsFoe(self, target);
			case ESkillTarget.UnitAll:
				return true;
			case ESkillTarget.NotSelf:
				return target != self;
			default:
				return false;
			}
		}

		/// <summary>
		/// The units skill can be aimed at from unit's grid. With forAI, only those it would change: foes for
		/// a damaging skill, wounded allies for a heal.
		/// </summary>
		public List<Unit> CreateAttackTargetsAI(Unit unit, SkillData skill, bool forAI)
		{
			List<Unit> targets = new List<Unit>();
			GridMap<bool> select = CreateSelectGridMap(unit, unit.x, unit.y, skill);
			foreach (Unit target in mUnits)
			{
				if (!select.get(target.x, target.y) || !CheckSkillTarget(unit, target, skill))
				{
					continue;
				}
				if (forAI && (skill.IsDamagedSkill() ? !IsFoe(unit, target) : skill.SkillParam.IsHealSkill() && target.CurrentStatus.param.hp >= target.MaximumStatus.param.hp))
				{
					continue;
				}
				targets.Add(target);
			}
			return targets;
		}

		/// <summary>
		/// What self using skill from (x, y) on grid (tx, ty) would do. Damage: user's atk + skill power - target's
		/// def, at least 1, less what the target's shields hold, with the miss and critical chances; heal: the skill's
		/// power, up to the target's missing hp.
		/// </summary>
		public CommandResult GetCommandResult(Unit self, int x, int y, int tx, int ty, SkillData skill)
		{
			if (self == null || skill == null || mMap[tx, ty] == null)
			{
				return null;
			}
			CommandResult result = new CommandResult(skill, self);
			GridMap<bool> scope = CreateScopeGridMap(self, x, y, tx, ty, skill);
			SkillParam param = skill.SkillParam;
			foreach (Unit target in mUnits)
			{
				// The user counts as standing on (x, y).
				int ux = target == self ? x : target.x;
				int uy = target == self ? y : target.y;
				if (!scope.get(ux, uy) || !CheckSkillTarget(self, target, skill))
				{
					continue;
				}
				UnitResult r = new UnitResult { unit = target };
				if (param.IsDamagedSkill())
				{
					r.hp_damage = target.AbsorbShield(BaseDamage(self, target, param), false);
					r.avoid = target.UnitParam.avoid;
					r.critical = self.UnitParam.cri;
				}
				else if (param.IsHealSkill())
				{
					r.hp_heal = Math.Min(param.effect_value, target.MaximumStatus.param.hp - target.CurrentStatus.param.hp);
				}
				result.targets.Add(r);
			}
			return result;
		}

		private static int BaseDamage(Unit self, Unit target, SkillParam param)
		{
			return Math.Max(1, self.CurrentStatus.param.atk + param.effect_value - target.CurrentStatus.param.def);
		}

		/// <summary>Rolls a chance in percent on the battle's random.</summary>
		private bool Roll(int percent)
		{
			return percent > 0 && mRand.Get() % 100 < percent;
		}

		/// <summary>The real hit of self on r's unit: it may miss, be critical (x1.5) or be guarded (halved); shields take it first.</summary>
		private void RollHit(Unit self, UnitResult r, SkillParam param)
		{
			int damage = BaseDamage(self, r.unit, param);
			r.is_avoid = Roll(r.avoid);
			r.is_critical = !r.is_avoid && Roll(r.critical);
			r.is_guard = !r.is_avoid && Roll(r.unit.UnitParam.guard);
			damage = r.is_avoid ? 0 : r.is_critical ? damage * 3 / 2 : damage;
			damage = r.is_guard ? Math.Max(1, damage / 2) : damage;
			r.hp_damage = r.unit.AbsorbShield(damage, true);
		}

		public bool CheckGridEventTrigger(Unit unit, EEventTrigger trigger)
		{
			return unit != null && CheckGridEventTrigger(unit, mMap[unit.x, unit.y], trigger);
		}

		/// <summary>Whether a live gimmick on grid has a trigger of this kind left; a treasure opens for the player's units only.</summary>
		public bool CheckGridEventTrigger(Unit unit, Grid grid, EEventTrigger trigger)
		{
			Unit gimmick = FindGimmickAtGrid(grid);
			UnitEventTrigger ev = gimmick != null ? gimmick.EventTrigger : null;
			return unit != null && ev != null && ev.Trigger == trigger && ev.Count > 0 && (ev.EventType != EEventType.Treasure || unit.Side == EUnitSide.Player);
		}

		/// <summary>
		/// unit sets off the gimmick on its grid: a treasure's drop goes to the player, a gem's gems to unit.
		/// The gimmick is spent once its count runs out.
		/// </summary>
		public bool ExecuteEventTriggerOnGrid(Unit unit, EEventTrigger trigger)
		{
			if (!CheckGridEventTrigger(unit, trigger))
			{
				return false;
			}
			Unit gimmick = FindGimmickAtGrid(mMap[unit.x, unit.y]);
			UnitEventTrigger ev = gimmick.EventTrigger;
			if (ev.EventType == EEventType.Gem && gimmick.Drop != null)
			{
				unit.Gems += gimmick.Drop.gems;
			}
			if (--ev.Count <= 0)
			{
				gimmick.DisableGimmick();
			}
			mLogs.Add(new LogMapEvent { self = unit, target = gimmick, type = ev.EventType });
			return true;
		}

		/// <summary>
		/// Win when no enemy stands (or is still to enter) or the win action count is held out; lose when no player unit
		/// stands or the lose count runs out.
		/// </summary>
		public QuestResult GetQuestResult()
		{
			bool player = false;
			bool enemy = false;
			foreach (Unit unit in mUnits)
			{
				if (!unit.IsDead && (unit.IsEntry || unit.EntryTurn > 0) && !unit.IsGimmick)
				{
					player |= unit.Side == EUnitSide.Player;
					enemy |= unit.Side == EUnitSide.Enemy;
				}
			}
			if (!player || (mMap.LoseMonitorCondition > 0 && mActionCount >= mMap.LoseMonitorCondition))
			{
				return QuestResult.Lose;
			}
			if (!enemy || (mMap.WinMonitorCondition > 0 && mActionCount >= mMap.WinMonitorCondition))
			{
				return QuestResult.Win;
			}
			return QuestResult.Pending;
		}

		/// <summary>Whether an action count condition (BattleMap.WinMonitorCondition / LoseMonitorCondition) is set.</summary>
		public bool CheckEnableRemainingActionCount(int condition)
		{
			return condition > 0;
		}

		/// <summary>Actions left before the condition is met; -1 when it is not set.</summary>
		public int GetRemainingActionCount(int condition)
		{
			return condition > 0 ? Math.Max(0, condition - mActionCount) : -1;
		}

		/// <summary>Whether the AI commands unit: every non-player unit, all units of an arena battle, and the player's own units in auto battle.</summary>
		public bool IsUnitAuto(Unit unit)
		{
			if (unit == null)
			{
				return false;
			}
			if (unit.Side != EUnitSide.Player || mArenaJson != null)
			{
				return true;
			}
			if (IsMultiPlay && unit.OwnerPlayerIndex != MyPlayerIndex)
			{
				return false;
			}
			return IsAutoBattle;
		}

		/// <summary>Items are the player's, and multiplay allows none.</summary>
		public bool CheckDisableItems(Unit unit)
		{
			return IsMultiPlay || unit.Side != EUnitSide.Player;
		}

		public bool CheckDisableAbilities(Unit unit)
		{
			foreach (AbilityData ability in unit.BattleAbilitys)
			{
				if (ability.Skills.Count > 0)
				{
					return false;
				}
			}
			return true;
		}

		/// <summary>The facing closest to (dx, dy) (grid y is world z); unit's own facing for (0, 0).</summary>
		public static EUnitDirection UnitDirectionFromVector(Unit unit, int dx, int dy)
		{
			if (dx == 0 && dy == 0)
			{
				return unit.Direction;
			}
			if (Math.Abs(dx) >= Math.Abs(dy))
			{
				return dx > 0 ? EUnitDirection.PositiveX : EUnitDirection.NegativeX;
			}
			return dy > 0 ? EUnitDirection.PositiveZ : EUnitDirection.NegativeZ;
		}

		/// <summary>
		/// The AI's whole command for the current unit: act from where it stands if it has something worth doing
		/// (ActAI), else move (to a gimmick, or as close to the nearest foe as its farthest-reaching attack needs), set
		/// off the grid's event and act from there; then end the turn facing its target.
		/// </summary>
		public void CommandAI()
		{
			Unit unit = mCurrentUnit;
			if (unit == null || mEnded)
			{
				return;
			}
			if (!ActAI(unit) && unit.IsEnableMoveCondition(false))
			{
				SkillData reach = unit.GetAttackSkill();
				foreach (SkillData skill in SkillsAI(unit))
				{
					reach = skill.IsDamagedSkill() && skill.SkillParam.range_max > reach.SkillParam.range_max ? skill : reach;
				}
				Grid goal = FindApproachGrid(unit, reach);
				if (goal != null && (goal.x != unit.x || goal.y != unit.y))
				{
					Move(unit, goal, unit.Direction, true, true);
				}
				ExecuteEventTriggerOnGrid(unit, EEventTrigger.ExecuteOnGrid);
				ActAI(unit);
			}
			Unit target = unit.Target != null && !unit.Target.IsDead ? unit.Target : NearestFoe(unit, unit.x, unit.y);
			CommandWait(target != null ? UnitDirectionFromVector(unit, target.x - unit.x, target.y - unit.y) : unit.Direction);
		}

		/// <summary>
		/// Uses, from unit's grid, the skill (or, for the player's units, the item) and target that score best
		/// (ScoreAI); false when none scores.
		/// </summary>
		private bool ActAI(Unit unit)
		{
			if (mEnded || !unit.IsEnableActionCondition())
			{
				return false;
			}
			List<SkillData> skills = SkillsAI(unit);
			List<ItemData> items = CheckDisableItems(unit) ? new List<ItemData>() : GameManager.Instance.Player.Items;
			SkillData bestSkill = null;
			ItemData bestItem = null;
			Unit best = null;
			int bestScore = 0;
			for (int i = 0; i < skills.Count + items.Count; i++)
			{
				ItemData item = i < skills.Count ? null : items[i - skills.Count];
				SkillData skill = item != null ? item.Skill : skills[i];
				if (skill == null || (item != null && item.Num <= 0))
				{
					continue;
				}
				foreach (Unit target in CreateAttackTargetsAI(unit, skill, true))
				{
					int score = ScoreAI(unit, target, skill) - (item != null ? 1 : 0);
					if (score > bestScore)
					{
						bestSkill = skill;
						bestItem = item;
						best = target;
						bestScore = score;
					}
				}
			}
			if (best == null)
			{
				return false;
			}
			unit.Target = best;
			return bestItem != null ? UseItem(unit, best.x, best.y, bestItem) : UseSkill(unit, best.x, best.y, bestSkill, false);
		}

		/// <summary>The normal attack, then the skills of unit's abilities when it can use them.</summary>
		private static List<SkillData> SkillsAI(Unit unit)
		{
			List<SkillData> skills = new List<SkillData> { unit.GetAttackSkill() };
			for (int i = 0; unit.IsEnableSkillCondition(true) && i < unit.BattleAbilitys.Count; i++)
			{
				skills.AddRange(unit.BattleAbilitys[i].Skills);
			}
			return skills;
		}

		/// <summary>
		/// How much the AI wants to use skill on target: a revive most, then a heal of an ally below half hp, then a
		/// shield for the unshielded ally a foe can reach soonest, then the hit that deals the most (a kill first; a hit
		/// a shield takes still counts); 0: not at all.
		/// </summary>
		private int ScoreAI(Unit unit, Unit target, SkillData skill)
		{
			SkillParam param = skill.SkillParam;
			if (param.revive)
			{
				return 300;
			}
			if (param.IsHealSkill())
			{
				return target.CurrentStatus.param.hp * 2 < target.MaximumStatus.param.hp ? 200 : 0;
			}
			if (param.shield_value > 0)
			{
				Unit foe = NearestFoe(target, target.x, target.y);
				int d = foe != null ? Distance(target.x, target.y, foe.x, foe.y) : 0;
				return foe != null && target.Shields.Count == 0 && d <= foe.CurrentStatus.param.mov + 1 ? 100 - d : 0;
			}
			if (!param.IsDamagedSkill())
			{
				return 0;
			}
			UnitResult r = GetCommandResult(unit, unit.x, unit.y, target.x, target.y, skill).targets.Find(t => t.unit == target);
			return r == null ? 0 : 50 + r.hp_damage + (r.hp_damage >= target.CurrentStatus.param.hp ? 100 : 0);
		}

		private Unit NearestFoe(Unit unit, int x, int y)
		{
			Unit nearest = null;
			foreach (Unit other in mUnits)
			{
				if (!other.IsDead && other.IsEntry && !other.IsGimmick && IsFoe(unit, other) && (nearest == null || Distance(x, y, other.x, other.y) < Distance(x, y, nearest.x, nearest.y)))
				{
					nearest = other;
				}
			}
			return nearest;
		}

		/// <summary>
		/// A reachable gimmick it can set off first; else the reachable free grid from which a foe is in
		/// skill's range, else the one closest to the nearest foe.
		/// </summary>
		private Grid FindApproachGrid(Unit unit, SkillData skill)
		{
			GridMap<int> moves = CreateMoveMap(unit, 0);
			Grid best = null;
			int bestScore = int.MaxValue;
			for (int gy = 0; gy < moves.h; gy++)
			{
				for (int gx = 0; gx < moves.w; gx++)
				{
					if (moves.get(gx, gy) < 0 || !CheckMove(unit, mMap[gx, gy]))
					{
						continue;
					}
					Unit foe = NearestFoe(unit, gx, gy);
					if (foe == null)
					{
						return null;
					}
					int d = Distance(gx, gy, foe.x, foe.y);
					int score = d >= skill.SkillParam.range_min && d <= skill.SkillParam.range_max ? moves.get(gx, gy) - 1000 : d * 100 + moves.get(gx, gy);
					if (CheckGridEventTrigger(unit, mMap[gx, gy], EEventTrigger.Stand) || CheckGridEventTrigger(unit, mMap[gx, gy], EEventTrigger.ExecuteOnGrid))
					{
						score = moves.get(gx, gy) - 2000;
					}
					if (score < bestScore)
					{
						best = mMap[gx, gy];
						bestScore = score;
					}
				}
			}
			return best;
		}
	}
}
