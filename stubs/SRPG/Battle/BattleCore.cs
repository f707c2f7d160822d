// Stand-in for the game's battle rules: the battle's units, map, turn order and log queue, and the commands that change them.
using System;
using System.Collections.Generic;

namespace SRPG
{
	/// <summary>
	/// The smallest rule set the battle screen runs on. Every change is also queued as a log for the screen to
	/// play back: MapStart queues LogMapStart and LogUnitStart; playing a LogUnitStart the screen calls UnitStart,
	/// which queues LogMapCommand (or LogCastSkillStart when the unit has a cast pending); the unit then moves
	/// (LogMapMove per step), uses a skill or item (LogSkill, LogDead) and ends its turn with CommandWait
	/// (LogUnitEnd, then LogUnitStart of the next unit, or LogMapEnd once the battle is decided).
	/// </summary>
	public partial class BattleCore
	{
		public enum QuestResult
		{
			Pending,
			Win,
			Lose,
			Retire,
			Draw,
		}

		/// <summary>The grid layers of the map view the rules' maps are shown on.</summary>
		public static class GridLayers
		{
			public const int WALKABLE = 0;
			public const int ATTACK = 1;
		}

		private List<Unit> mAllUnits = new List<Unit>();
		private List<Unit> mUnits = new List<Unit>();
		private List<Unit> mHelperUnits = new List<Unit>();
		private BattleLogQueue mLogs = new BattleLogQueue();
		private BattleMap mMap;
		private QuestParam mQuest;
		private Unit mCurrentUnit;
		private Unit mNextUnit;
		private RandXorshift mRand = new RandXorshift();
		private RandXorshift mRandDamage = new RandXorshift();
		private int mActionCount;
		private int mRound;
		private bool mEnded;
		private string mArenaQuestID;
		private Json_Battle mArenaJson;

		public List<Unit> AllUnits { get { return mAllUnits; } }
		/// <summary>The units on the map (AllUnits without reserves), dead ones included.</summary>
		public List<Unit> Units { get { return mUnits; } }
		/// <summary>Units joining the current unit's attack (the stand-in's rules have no joint attacks).</summary>
		public List<Unit> HelperUnits { get { return mHelperUnits; } }
		public BattleLogQueue Logs { get { return mLogs; } }
		public BattleMap CurrentMap { get { return mMap; } }
		public int MapIndex { get { return 0; } }
		public Unit CurrentUnit { get { return mCurrentUnit; } }
		/// <summary>The current unit's move map from where it stands now.</summary>
		public GridMap<int> MoveMap { get { return CreateMoveMap(mCurrentUnit, 0); } }

		public long BtlID { get; private set; }
		public int Seed { get; set; }
		public int DamageSeed { get; set; }
		public bool AllLoaded { get; private set; }
		/// <summary>Called each time the battle's units are built anew (a quest start, an arena reset).</summary>
		public event Action UnitsBuilt;
		public string[] ArgPreloadingUnitIDs { get; private set; }
		public bool IsMapCommand { get; private set; }
		public bool IsAutoBattle { get; set; }
		public bool RequestAutoBattle { get; set; }

		public bool IsMultiPlay { get; private set; }
		public int MyPlayerIndex { get; private set; }
		public bool EntryBattleMultiPlayTimeUp { get; set; }
		public bool MultiPlayDisconnectAutoBattle { get; set; }
		public bool FinishLoad { get; set; }
		public bool SyncStart { get; set; }
		/// <summary>Whether a player of this battle has to take over its running state.</summary>
		public bool IsResume { get; set; }
		public Network.ResumeStates ResumeState { get; private set; }

		public bool IsArenaCalc { get; private set; }
		public uint ArenaActionCount { get { return (uint)mActionCount; } }
		public QuestResult ArenaCalcResult { get; private set; }

		/// <summary>
		/// Sets the battle up from the quest's map: its grids, the party at the map's start cells (multiplay:
		/// units, owned by ownerPlayerIndex; solo: the party's units by unique id, then the friend's unit) and
		/// its enemies; and the battle's id and seed. resume: a player joins the battle already running.
		/// </summary>
		public bool Deserialize(string questID, Json_Battle json, int myPlayerIndex, UnitData[] units, int[] ownerPlayerIndex, bool resume)
		{
			mQuest = GameManager.Instance.FindQuest(questID);
			if (mQuest == null || mQuest.map == null)
			{
				DebugUtility.LogError("BattleCore: no map for quest " + questID);
				return false;
			}
			QuestMapParam map = mQuest.map;
			mMap = new BattleMap(map);
			mAllUnits.Clear();
			mUnits.Clear();
			mLogs.Clear();
			mCurrentUnit = mNextUnit = null;
			mActionCount = 0;
			mEnded = false;
			Unit.UNIT_CAST_INDEX = 0;
			IsMultiPlay = units != null;
			MyPlayerIndex = myPlayerIndex;
			IsResume = resume;
			ResumeState = resume ? Network.ResumeStates.Waiting : Network.ResumeStates.Success;
			BtlID = json != null ? json.btlid : 0;
			Seed = DamageSeed = json != null && json.btlinfo != null ? json.btlinfo.seed : 0;
			mRand.Seed((uint)Seed);
			mRandDamage.Seed((uint)DamageSeed);

			UnitData[] party = units ?? FindPartyUnits(json);
			for (int i = 0; i < party.Length && map.starts != null && i < map.starts.Length; i++)
			{
				if (party[i] != null)
				{
					QuestMapCell cell = map.starts[i];
					int owner = ownerPlayerIndex != null && i < ownerPlayerIndex.Length ? ownerPlayerIndex[i] : myPlayerIndex;
					AddUnit(new Unit(party[i], EUnitSide.Player, EUnitType.Unit, cell.x, cell.y, (EUnitDirection)cell.dir), owner);
				}
			}
			foreach (QuestEnemyParam enemy in map.enemies ?? new QuestEnemyParam[0])
			{
				Unit unit = new Unit(enemy, enemy.side, enemy.type, enemy.x, enemy.y, (EUnitDirection)enemy.dir);
				unit.EntryTurn = enemy.entryTurn;
				unit.IsEntry = enemy.entryTurn <= 1;
				unit.Drop = enemy.drop != null && enemy.drop.IsEnableDrop() ? enemy.drop : null;
				if (enemy.trigger != EEventTrigger.None)
				{
					unit.EventTrigger = new UnitEventTrigger { Trigger = enemy.trigger, EventType = enemy.eventType, Count = enemy.triggerCount };
				}
				AddUnit(unit, 0);
			}
			List<string> ids = new List<string>();
			foreach (Unit unit in mAllUnits)
			{
				if (!ids.Contains(unit.UnitParam.iname))
				{
					ids.Add(unit.UnitParam.iname);
				}
			}
			ArgPreloadingUnitIDs = ids.ToArray();
			AllLoaded = true;
			if (UnitsBuilt != null)
			{
				UnitsBuilt();
			}
			return true;
		}

		private void AddUnit(Unit unit, int ownerPlayerIndex)
		{
			unit.OwnerPlayerIndex = ownerPlayerIndex;
			mAllUnits.Add(unit);
			mUnits.Add(unit);
		}

		/// <summary>The solo party: the player's units in the battle's slots (null for an empty or unknown slot), then the friend's unit.</summary>
		private static UnitData[] FindPartyUnits(Json_Battle json)
		{
			List<UnitData> party = new List<UnitData>();
			Json_BtlInfo info = json != null ? json.btlinfo : null;
			if (info == null)
			{
				return party.ToArray();
			}
			PlayerData player = GameManager.Instance.Player;
			foreach (Json_BtlUnit slot in info.units ?? new Json_BtlUnit[0])
			{
				party.Add(slot != null && slot.iid != 0 ? player.Units.Find(u => u.UniqueID == slot.iid) : null);
			}
			if (info.help != null && info.help.unit != null)
			{
				long iid = info.help.unit.iid;
				SupportData support = player.Supports.Find(f => f.Unit != null && f.Unit.UniqueID == iid);
				party.Add(support != null ? support.Unit : null);
			}
			return party.ToArray();
		}

		/// <summary>Drops the oldest log, once the screen has played it.</summary>
		public void RemoveLog()
		{
			mLogs.RemoveLog();
		}

		public void SetBattleID(long btlid)
		{
			BtlID = btlid;
		}

		public QuestParam GetQuest()
		{
			return mQuest;
		}

		/// <summary>Starts the map: every unit at its start grid, and the first unit's turn queued.</summary>
		public void MapStart()
		{
			mLogs.Clear();
			mActionCount = 0;
			mRound = 1;
			mEnded = false;
			mCurrentUnit = null;
			IsMapCommand = false;
			mLogs.Add(new LogMapStart());
			QueueNextUnit();
		}

		/// <summary>Starts the turn of the unit the last LogUnitStart named.</summary>
		public void UnitStart()
		{
			if (mNextUnit == null)
			{
				return;
			}
			Unit unit = mCurrentUnit = mNextUnit;
			mNextUnit = null;
			unit.SetUnitFlag(EUnitFlag.Moved | EUnitFlag.Action | EUnitFlag.ForceMoved, false);
			unit.startX = unit.x;
			unit.startY = unit.y;
			unit.startDir = unit.Direction;
			unit.MoveTurn++;
			unit.UpdateShieldTurn();
			IsMapCommand = true;
			if (unit.CastSkill != null)
			{
				mLogs.Add(new LogCastSkillStart { self = unit, skill = unit.CastSkill });
			}
			else
			{
				mLogs.Add(new LogMapCommand { self = unit });
			}
		}

		public void NotifyMapCommand()
		{
			IsMapCommand = mCurrentUnit != null && !mEnded;
		}

		/// <summary>unit gives no more commands this turn (its turn ends with CommandWait).</summary>
		public void MapCommandEnd(Unit unit)
		{
			if (unit == mCurrentUnit)
			{
				IsMapCommand = false;
			}
		}

		public void CommandWait()
		{
			if (mCurrentUnit != null)
			{
				CommandWait(mCurrentUnit.Direction);
			}
		}

		/// <summary>Ends the current unit's turn facing dir and queues the next turn or the end of the battle.</summary>
		public void CommandWait(EUnitDirection dir)
		{
			Unit unit = mCurrentUnit;
			if (unit == null || mEnded)
			{
				return;
			}
			unit.Direction = dir;
			unit.ActionCount++;
			mActionCount++;
			IsMapCommand = false;
			mLogs.Add(new LogUnitEnd { self = unit });
			if (!CheckMapEnd())
			{
				QueueNextUnit();
			}
		}

		/// <summary>Queues LogMapEnd once the battle is decided; true when it is.</summary>
		private bool CheckMapEnd()
		{
			QuestResult result = GetQuestResult();
			if (!mEnded && result != QuestResult.Pending)
			{
				mEnded = true;
				IsMapCommand = false;
				mLogs.Add(new LogMapEnd { result = result });
				ClearSuspendData();
			}
			return mEnded;
		}

		/// <summary>
		/// Revives the units asked for, then queues the turn of the next unit after the current one. Past the last
		/// unit a new round starts: the units due on it enter the map first.
		/// </summary>
		private void QueueNextUnit()
		{
			foreach (Unit unit in mUnits)
			{
				if (unit.ReqRevive && unit.IsDead)
				{
					unit.Revive();
					mLogs.Add(new LogRevive { self = unit });
				}
			}
			mNextUnit = FindTurnUnit(mCurrentUnit != null ? mUnits.IndexOf(mCurrentUnit) + 1 : 0);
			if (mNextUnit == null)
			{
				mRound++;
				EnterUnits();
				mNextUnit = FindTurnUnit(0);
			}
			foreach (Unit unit in mUnits)
			{
				// The unit due next is the charged one (resume info carries it to a returning player).
				unit.ChargeTime = unit == mNextUnit ? 1 : 0;
			}
			if (mNextUnit != null)
			{
				mLogs.Add(new LogUnitStart { self = mNextUnit });
				SaveSuspendData();
			}
			else if (!mEnded)
			{
				mEnded = true;
				mLogs.Add(new LogMapEnd { result = QuestResult.Draw });
			}
		}

		private Unit FindTurnUnit(int start)
		{
			for (int i = start; i < mUnits.Count; i++)
			{
				if (mUnits[i].IsControl && mUnits[i].IsEntry && !mUnits[i].IsSub)
				{
					return mUnits[i];
				}
			}
			return null;
		}

		/// <summary>Units due on this round enter at their grid, or the free grid nearest to it.</summary>
		private void EnterUnits()
		{
			foreach (Unit unit in mUnits)
			{
				if (unit.IsEntry || unit.IsDead || unit.EntryTurn > mRound)
				{
					continue;
				}
				Grid best = null;
				for (int i = 0; i < mMap.Width * mMap.Height; i++)
				{
					Grid g = mMap[i % mMap.Width, i / mMap.Width];
					if (FindUnitAtGrid(g) == null && FindGimmickAtGrid(g) == null && (best == null || Distance(unit.x, unit.y, g.x, g.y) < Distance(unit.x, unit.y, best.x, best.y)))
					{
						best = g;
					}
				}
				if (best != null)
				{
					unit.x = best.x;
					unit.y = best.y;
					unit.IsEntry = true;
					mLogs.Add(new LogUnitEntry { self = unit });
				}
			}
		}

		/// <summary>Moves unit along the shortest path to goal (one LogMapMove per step when writeLog) and faces dir.</summary>
		public bool Move(Unit unit, Grid goal, EUnitDirection dir, bool writeLog, bool auto)
		{
			if (!CheckMove(unit, goal))
			{
				return false;
			}
			Grid[] path = mMap.FindPath(unit.x, unit.y, goal.x, goal.y, unit.DisableMoveGridHeight, CreateMoveMap(unit, 0));
			if (path == null)
			{
				return false;
			}
			for (int i = 1; writeLog && i < path.Length; i++)
			{
				mLogs.Add(new LogMapMove { self = unit, ex = path[i].x, ey = path[i].y, auto = auto });
			}
			unit.x = goal.x;
			unit.y = goal.y;
			unit.Direction = dir;
			unit.SetUnitFlag(EUnitFlag.Moved, true);
			ExecuteEventTriggerOnGrid(unit, EEventTrigger.Stand);
			return true;
		}

		public bool MoveMultiPlayer(Unit unit, int x, int y, EUnitDirection dir)
		{
			return Move(unit, mMap[x, y], dir, true, false);
		}

		/// <summary>unit uses skill on grid (x, y); a cast skill only starts casting and goes off at unit's next turn.</summary>
		public bool UseSkill(Unit unit, int x, int y, SkillData skill, bool unitLockTarget)
		{
			if (unit == null || skill == null || mEnded || !unit.IsEnableActionCondition() || !CreateSelectGridMap(unit, unit.x, unit.y, skill).get(x, y))
			{
				return false;
			}
			unit.SetUnitFlag(EUnitFlag.Action, true);
			unit.CountSkillUse(skill);
			unit.Damage(skill.GetHpCost(unit));
			if (skill.IsCastSkill())
			{
				unit.CastSkill = skill;
				unit.CastTime = skill.SkillParam.cast_time;
				unit.CastIndex = ++Unit.UNIT_CAST_INDEX;
				unit.GridTarget = mMap[x, y];
				unit.UnitTarget = unitLockTarget ? FindUnitAtGrid(mMap[x, y]) : null;
				unit.CastSkillGridMap = CreateScopeGridMap(unit, unit.x, unit.y, x, y, skill);
				return true;
			}
			ExecuteSkill(unit, x, y, skill);
			return true;
		}

		/// <summary>unit uses one of item on grid (x, y): its skill's effect.</summary>
		public bool UseItem(Unit unit, int x, int y, ItemData item)
		{
			if (unit == null || item == null || item.Skill == null || item.Num <= 0 || mEnded || !unit.IsEnableItemCondition(false) || !CreateSelectGridMap(unit, unit.x, unit.y, item.Skill).get(x, y))
			{
				return false;
			}
			unit.SetUnitFlag(EUnitFlag.Action, true);
			item.Num--;
			ExecuteSkill(unit, x, y, item.Skill);
			return true;
		}

		/// <summary>
		/// Applies skill on grid (x, y) as GetCommandResult previews it, each hit rolled for real (RollHit), and logs
		/// it and the deaths and revivals it causes.
		/// </summary>
		private void ExecuteSkill(Unit unit, int x, int y, SkillData skill)
		{
			CommandResult result = GetCommandResult(unit, unit.x, unit.y, x, y, skill);
			SkillParam param = skill.SkillParam;
			LogSkill log = new LogSkill { self = unit, skill = skill, pos = new IntVector2(x, y), targets = result.targets };
			mLogs.Add(log);
			foreach (UnitResult target in result.targets)
			{
				if (param.IsDamagedSkill())
				{
					RollHit(unit, target, param);
				}
				target.hp_damage = target.unit.Damage(target.hp_damage);
				if (param.revive)
				{
					target.unit.Revive(target.hp_heal);
				}
				else
				{
					target.hp_heal = target.unit.Heal(target.hp_heal);
				}
				if (param.shield_value > 0)
				{
					target.unit.AddShield(skill, param.shield_value, param.shield_turn);
				}
				if (target.unit != unit)
				{
					unit.Target = target.unit;
				}
			}
			foreach (UnitResult target in result.targets)
			{
				if (target.unit.IsDead && target.hp_damage > 0)
				{
					mLogs.Add(new LogDead { self = target.unit, type = DeadTypes.Damage });
				}
				else if (param.revive)
				{
					mLogs.Add(new LogRevive { self = target.unit });
				}
			}
			CheckMapEnd();
		}

		/// <summary>The current unit's cast goes off: at the locked unit if it still stands, else at the target grid.</summary>
		public void CastSkillStart()
		{
			Unit unit = mCurrentUnit;
			if (unit == null || unit.CastSkill == null)
			{
				return;
			}
			Grid target = unit.UnitTarget != null && !unit.UnitTarget.IsDead ? mMap[unit.UnitTarget.x, unit.UnitTarget.y] : unit.GridTarget;
			if (target != null)
			{
				ExecuteSkill(unit, target.x, target.y, unit.CastSkill);
			}
			mLogs.Add(new LogCastSkillEnd { self = unit });
		}

		/// <summary>The cast is over; the caster goes on with its turn.</summary>
		public void CastSkillEnd()
		{
			Unit unit = mCurrentUnit;
			if (unit == null)
			{
				return;
			}
			unit.CastSkill = null;
			unit.CastTime = 0;
			unit.CastSkillGridMap = null;
			unit.GridTarget = null;
			unit.UnitTarget = null;
			if (!mEnded && !unit.IsDead)
			{
				mLogs.Add(new LogMapCommand { self = unit });
			}
		}

		/// <summary>Runs a command another player sent for their unit.</summary>
		public void EntryBattleMultiPlay(EBattleCommand command, Unit unit, Unit target, SkillData skill, ItemData item, int gx, int gy, bool unitLockTarget)
		{
			switch (command)
			{
			case EBattleCommand.Attack:
				UseSkill(unit, gx, gy, skill ?? unit.GetAttackSkill(), unitLockTarget);
				break;
			case EBattleCommand.Skill:
				UseSkill(unit, gx, gy, skill, unitLockTarget);
				break;
			case EBattleCommand.Item:
				UseItem(unit, gx, gy, item);
				break;
			case EBattleCommand.Wait:
				MapCommandEnd(unit);
				break;
			}
		}

		/// <summary>Marks unit dead as another player's running battle has it.</summary>
		public void ResumeDead(Unit unit)
		{
			unit.Damage(unit.CurrentStatus.param.hp);
		}

		public void SetResumeWait()
		{
			ResumeState = Network.ResumeStates.Waiting;
		}

		/// <summary>Gives out turns again after a resume (resume: the resumed state is taken over); force queues a turn even if one is queued.</summary>
		public void StartOrder(bool resume, bool force)
		{
			// Resumed: the charged unit's turn comes next.
			Unit charged = resume ? mUnits.Find(u => u.ChargeTime > 0 && u.IsControl && u.IsEntry) : null;
			if (resume)
			{
				ResumeState = Network.ResumeStates.Success;
			}
			if (charged != null && !mEnded)
			{
				mLogs.Clear();
				mCurrentUnit = null;
				mNextUnit = charged;
				mLogs.Add(new LogUnitStart { self = charged });
			}
			else if (!mEnded && (force || !mLogs.Contains<LogUnitStart>()))
			{
				QueueNextUnit();
			}
		}

		/// <summary>The players chose to go on after losing: dead player units revive and turns go on.</summary>
		public void ContinueStart(long btlid, int seed)
		{
			BtlID = btlid;
			Seed = seed;
			mRand.Seed((uint)seed);
			foreach (Unit unit in mUnits)
			{
				if (unit.Side == EUnitSide.Player && unit.IsDead)
				{
					unit.ReqRevive = true;
				}
			}
			mEnded = false;
			QueueNextUnit();
		}

		public RandXorshift CloneRand()
		{
			return mRand.Clone();
		}

		public RandXorshift CloneRandDamage()
		{
			return mRandDamage.Clone();
		}

		public void SetRandSeed(int index, uint value)
		{
			mRand.SetSeed(index, value);
		}

		public void SetRandDamageSeed(int index, uint value)
		{
			mRandDamage.SetSeed(index, value);
		}

		/// <summary>Keeps an arena battle's data so it can be set up again for the replay after the calculation.</summary>
		public void ArenaKeepQuestData(string questID, Json_Battle json)
		{
			mArenaQuestID = questID;
			mArenaJson = json;
		}

		public void ArenaResetQuestData()
		{
			Deserialize(mArenaQuestID, mArenaJson, 0, null, null, false);
		}

		public void ArenaCalcStart()
		{
			IsArenaCalc = true;
			MapStart();
		}

		/// <summary>Plays the battle without the screen up to the end of the next turn; true once it is decided.</summary>
		public bool ArenaCalcStep()
		{
			while (mLogs.Num > 0)
			{
				BattleLog log = mLogs.Peek;
				mLogs.RemoveLog();
				if (log is LogUnitStart)
				{
					UnitStart();
				}
				else if (log is LogMapCommand)
				{
					CommandAI();
				}
				else if (log is LogCastSkillStart)
				{
					CastSkillStart();
				}
				else if (log is LogCastSkillEnd)
				{
					CastSkillEnd();
				}
				else if (log is LogMapEnd)
				{
					return true;
				}
				else if (log is LogUnitEnd)
				{
					return false;
				}
			}
			return true;
		}

		public void ArenaCalcFinish()
		{
			IsArenaCalc = false;
			ArenaCalcResult = GetQuestResult();
			mLogs.Clear();
		}
	}
}
