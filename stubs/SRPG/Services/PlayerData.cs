// Stand-in for the game's player data: level, stamina, units, parties, friends' support units, inventory and records.
using System;
using System.Collections.Generic;

namespace SRPG
{
	[Serializable]
	public class PlayerData
	{
		public int Lv = 1;
		public int Stamina;
		public int Gold;
		public List<UnitData> Units = new List<UnitData>();
		public List<PartyData> Partys = new List<PartyData>();
		public List<SupportData> Supports = new List<SupportData>();
		public List<ItemData> Items = new List<ItemData>();
		/// <summary>When the current mission's battle started (the battle's start_at).</summary>
		public long MissionClearAt;
		/// <summary>Enemies defeated, by unit iname.</summary>
		[NonSerialized]
		public Dictionary<string, int> EnemyKills = new Dictionary<string, int>();

		/// <summary>Takes ap from the stamina; false, and nothing taken, when there is not enough.</summary>
		public bool ConsumeStamina(int ap)
		{
			if (ap > Stamina)
			{
				return false;
			}
			Stamina -= ap;
			return true;
		}

		/// <summary>A new quest becomes challenged; challenged and cleared quests stay as they are.</summary>
		public void MarkQuestChallenged(string iname)
		{
			QuestParam quest = GameManager.Instance.FindQuest(iname);
			if (quest != null && quest.state == QuestStates.New)
			{
				quest.state = QuestStates.Challenged;
			}
		}

		public void MarkQuestCleared(string iname)
		{
			QuestParam quest = GameManager.Instance.FindQuest(iname);
			if (quest != null)
			{
				quest.state = QuestStates.Cleared;
			}
		}

		public void SetMissionClearAt(long startAt)
		{
			MissionClearAt = startAt;
		}

		public void OnEnemyKill(string iname, int count)
		{
			if (EnemyKills == null)
			{
				EnemyKills = new Dictionary<string, int>();
			}
			EnemyKills.TryGetValue(iname, out int kills);
			EnemyKills[iname] = kills + count;
		}

		public ItemData FindInventoryByItemID(string iname)
		{
			return Items.Find(i => i.ItemID == iname);
		}
	}

	/// <summary>A party: the unique IDs of the units in its slots, 0 for an empty slot.</summary>
	[Serializable]
	public class PartyData
	{
		public long[] units = new long[0];

		public int MAX_UNIT
		{
			get { return units.Length; }
		}

		/// <summary>How many slots hold a unit.</summary>
		public int Num
		{
			get
			{
				int num = 0;
				foreach (long id in units)
				{
					if (id != 0)
					{
						num++;
					}
				}
				return num;
			}
		}

		public long GetUnitUniqueID(int index)
		{
			return index >= 0 && index < units.Length ? units[index] : 0;
		}
	}

	/// <summary>A friend's unit that can join a quest as help.</summary>
	[Serializable]
	public class SupportData
	{
		public string FUID;
		public UnitData Unit;

		public string UnitID
		{
			get { return Unit.iname; }
		}

		public int UnitLevel
		{
			get { return Unit.lv; }
		}

		public int UnitRarity
		{
			get { return Unit.rare; }
		}
	}
}
