// Stand-in for the game's suspend data: the battle as it stood when the last turn began, kept in a file so a quest left part-way can start from there.
using System;
using System.IO;
using UnityEngine;

namespace SRPG
{
	public partial class BattleCore
	{
		/// <summary>Setting: the suspend data file (beside the game data); none: no suspend data is kept.</summary>
		public static string SuspendFile;

		[Serializable]
		public class SuspendData
		{
			public string quest;
			public int round;
			public int actionCount;
			/// <summary>Index in the unit list of the unit whose turn comes next.</summary>
			public int next;
			public SuspendUnit[] units;
		}

		[Serializable]
		public class SuspendUnit
		{
			public int x;
			public int y;
			public int dir;
			public int hp;
			public bool dead;
			public bool entry;
		}

		private SuspendData mSuspend;

		/// <summary>Suspend data may be used for a solo battle that is not an arena battle.</summary>
		public bool CheckEnableSuspendStart()
		{
			return !string.IsNullOrEmpty(SuspendFile) && File.Exists(SuspendFile) && !IsMultiPlay && mArenaJson == null;
		}

		/// <summary>Reads the suspend data; false when it is not of this quest.</summary>
		public bool LoadSuspendData()
		{
			mSuspend = JsonUtility.FromJson<SuspendData>(File.ReadAllText(SuspendFile));
			return mSuspend != null && mSuspend.quest == mQuest.iname;
		}

		/// <summary>Puts the units back as saved and queues the saved next turn; false when the data does not fit the battle.</summary>
		public bool SuspendStart()
		{
			if (mSuspend.units == null || mSuspend.units.Length != mUnits.Count || mSuspend.next < 0 || mSuspend.next >= mUnits.Count)
			{
				return false;
			}
			for (int i = 0; i < mUnits.Count; i++)
			{
				SuspendUnit saved = mSuspend.units[i];
				Unit unit = mUnits[i];
				unit.x = saved.x;
				unit.y = saved.y;
				unit.Direction = (EUnitDirection)saved.dir;
				unit.IsEntry = saved.entry;
				unit.CurrentStatus.param.hp = saved.hp;
				if (saved.dead)
				{
					unit.Damage(unit.CurrentStatus.param.hp);
				}
			}
			mLogs.Clear();
			mRound = mSuspend.round;
			mActionCount = mSuspend.actionCount;
			mEnded = false;
			mCurrentUnit = null;
			mNextUnit = mUnits[mSuspend.next];
			mLogs.Add(new LogMapStart());
			mLogs.Add(new LogUnitStart { self = mNextUnit });
			return true;
		}

		/// <summary>Keeps the battle as it stands when a turn is about to begin.</summary>
		private void SaveSuspendData()
		{
			if (string.IsNullOrEmpty(SuspendFile) || IsMultiPlay || mArenaJson != null || mNextUnit == null)
			{
				return;
			}
			SuspendData data = new SuspendData { quest = mQuest.iname, round = mRound, actionCount = mActionCount, next = mUnits.IndexOf(mNextUnit) };
			data.units = mUnits.ConvertAll(u => new SuspendUnit { x = u.x, y = u.y, dir = (int)u.Direction, hp = u.CurrentStatus.param.hp, dead = u.IsDead, entry = u.IsEntry }).ToArray();
			File.WriteAllText(SuspendFile, JsonUtility.ToJson(data));
		}

		/// <summary>A decided battle leaves no suspend data.</summary>
		private void ClearSuspendData()
		{
			if (!string.IsNullOrEmpty(SuspendFile) && File.Exists(SuspendFile))
			{
				File.Delete(SuspendFile);
			}
		}
	}
}
