// Stand-in for the game's data service: the player, the master tables and the quests, read from one game-data JSON file.
using System;
using System.Collections.Generic;
using System.IO;
using GR;
using UnityEngine;

namespace SRPG
{
	/// <summary>The root of the game-data JSON file, read with JsonUtility.</summary>
	[Serializable]
	public class GameData
	{
		public PlayerData player;
		public MasterParam master;
		public List<QuestParam> quests;
	}

	public class GameManager : MonoSingleton<GameManager>
	{
		public PlayerData Player = new PlayerData();
		public MasterParam MasterParam = new MasterParam();
		public List<QuestParam> Quests = new List<QuestParam>();
		public bool EnableAnimationFrameSkipping = true;

		protected override void Initialize()
		{
		}

		protected override void Release()
		{
		}

		/// <summary>Replaces the player, master tables and quests with those of the game-data file at path.</summary>
		public void LoadGameData(string path)
		{
			GameData data = JsonUtility.FromJson<GameData>(File.ReadAllText(path));
			Player = data.player ?? new PlayerData();
			MasterParam = data.master ?? new MasterParam();
			Quests = data.quests ?? new List<QuestParam>();
		}

		public QuestParam FindQuest(string iname)
		{
			return Quests.Find(q => q.iname == iname);
		}

		public SkillParam GetSkillParam(string iname)
		{
			return MasterParam.skills.Find(p => p.iname == iname);
		}

		public ItemParam GetItemParam(string iname)
		{
			return MasterParam.items.Find(p => p.iname == iname);
		}
	}

	/// <summary>The master tables: level exp, skills and items.</summary>
	[Serializable]
	public class MasterParam
	{
		/// <summary>Total exp needed to reach each level; entry 0 is level 1.</summary>
		public int[] unitLevelExp = new int[0];
		public List<SkillParam> skills = new List<SkillParam>();
		public List<ItemParam> items = new List<ItemParam>();

		public int GetUnitLevelExp(int lv)
		{
			if (unitLevelExp == null || unitLevelExp.Length == 0)
			{
				return 0;
			}
			return unitLevelExp[Mathf.Clamp(lv - 1, 0, unitLevelExp.Length - 1)];
		}
	}
}
