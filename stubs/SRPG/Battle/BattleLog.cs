// Stand-in for the game's battle log: what the rules did, queued for the screen to play back in order.
using System.Collections.Generic;

namespace SRPG
{
	public abstract class BattleLog
	{
	}

	/// <summary>The logs not yet played back, oldest first.</summary>
	public class BattleLogQueue
	{
		private List<BattleLog> mLogs = new List<BattleLog>();

		/// <summary>Called with each log the screen has played, as it is dropped.</summary>
		public event System.Action<BattleLog> Played;

		/// <summary>The oldest log; null when the queue is empty.</summary>
		public BattleLog Peek { get { return mLogs.Count > 0 ? mLogs[0] : null; } }
		public int Num { get { return mLogs.Count; } }
		public BattleLog this[int index] { get { return mLogs[index]; } }

		public void Add(BattleLog log)
		{
			mLogs.Add(log);
		}

		/// <summary>Drops the oldest log, once the screen has played it.</summary>
		public void RemoveLog()
		{
			if (mLogs.Count > 0)
			{
				BattleLog log = mLogs[0];
				mLogs.RemoveAt(0);
				if (Played != null)
				{
					Played(log);
				}
			}
		}

		public void Clear()
		{
			mLogs.Clear();
		}

		public bool Contains<T>() where T : BattleLog
		{
			return mLogs.Exists(l => l is T);
		}
	}

	/// <summary>The map starts: units stand at their start grids.</summary>
	public class LogMapStart : BattleLog
	{
	}

	/// <summary>self's turn comes next; the screen calls BattleCore.UnitStart when it plays this.</summary>
	public class LogUnitStart : BattleLog
	{
		public Unit self;
	}

	/// <summary>self waits for a command (player input or AI).</summary>
	public class LogMapCommand : BattleLog
	{
		public Unit self;
	}

	/// <summary>One step of self's move, to grid (ex, ey). auto: the move was not made by hand on the screen.</summary>
	public class LogMapMove : BattleLog
	{
		public Unit self;
		public int ex;
		public int ey;
		public bool auto;
	}

	/// <summary>self used skill on grid pos; targets holds what it did to each unit hit.</summary>
	public class LogSkill : BattleLog
	{
		public Unit self;
		public SkillData skill;
		public IntVector2 pos;
		public List<BattleCore.UnitResult> targets = new List<BattleCore.UnitResult>();

		/// <summary>Whether other units joined the attack (the stand-in's rules have no joint attacks).</summary>
		public bool IsRenkei()
		{
			return false;
		}
	}

	/// <summary>self's cast skill goes off; the screen calls BattleCore.CastSkillStart when it plays this.</summary>
	public class LogCastSkillStart : BattleLog
	{
		public Unit self;
		public SkillData skill;
	}

	/// <summary>self's cast skill is over; the screen calls BattleCore.CastSkillEnd when it plays this.</summary>
	public class LogCastSkillEnd : BattleLog
	{
		public Unit self;
	}

	public class LogDead : BattleLog
	{
		public Unit self;
		public DeadTypes type;
	}

	public class LogRevive : BattleLog
	{
		public Unit self;
	}

	/// <summary>self enters the map during the battle.</summary>
	public class LogUnitEntry : BattleLog
	{
		public Unit self;
	}

	/// <summary>self set off the gimmick target on its grid.</summary>
	public class LogMapEvent : BattleLog
	{
		public Unit self;
		public Unit target;
		public EEventType type;
		public int heal;
		public BuffBit buff = new BuffBit();
		public BuffBit debuff = new BuffBit();

		public bool IsBuffEffect()
		{
			for (int i = 0; i < SkillParam.MAX_PARAMTYPES; i++)
			{
				if (buff.CheckBit((ParamTypes)i) || debuff.CheckBit((ParamTypes)i))
				{
					return true;
				}
			}
			return false;
		}
	}

	/// <summary>self's turn is over.</summary>
	public class LogUnitEnd : BattleLog
	{
		public Unit self;
	}

	/// <summary>The battle is decided.</summary>
	public class LogMapEnd : BattleLog
	{
		public BattleCore.QuestResult result;
	}
}
