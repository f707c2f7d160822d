// Stand-in for the game's quest data: a quest's texts, type, progress, cost and its battle map (size, heights, start cells, enemies).
using System;

namespace SRPG
{
	[Serializable]
	public class QuestParam
	{
		public string iname;
		public string name;
		public string title;
		public QuestTypes type;
		public QuestStates state;
		public string storyTextID;
		/// <summary>The quest's win condition text; empty for none.</summary>
		public string cond;
		/// <summary>The navigation (tutorial) prefab's name; empty for none.</summary>
		public string navigation;
		/// <summary>A scenario quest has story only, no battle.</summary>
		public bool scenario;
		/// <summary>The stamina it costs.</summary>
		public int ap;
		public bool allowAutoPlay;
		/// <summary>Multiplay: how many of the players' units must have fallen before a continue can be offered.</summary>
		public int multiDead;
		public QuestMapParam map;
		/// <summary>The events the quest's event script plays ("PostMapLoad", "Start", "UnitStart", "UnitHPChange", "QuestWin"); none: no script.</summary>
		public string[] events = new string[0];

		public bool IsScenario
		{
			get { return scenario; }
		}

		/// <summary>The stamina a player of level lv pays to start it.</summary>
		public int RequiredApWithPlayerLv(int lv, bool useCampaign)
		{
			return ap;
		}

		public bool CheckAllowedAutoBattle()
		{
			return allowAutoPlay;
		}
	}

	/// <summary>A quest's battle map.</summary>
	[Serializable]
	public class QuestMapParam
	{
		public string mapID;
		public string bgm;
		public int width;
		public int height;
		/// <summary>The height of each cell, row by row: cell (x, y) is heights[y * width + x].</summary>
		public int[] heights = new int[0];
		/// <summary>Where the party's units stand at the start, in party order.</summary>
		public QuestMapCell[] starts = new QuestMapCell[0];
		public QuestEnemyParam[] enemies = new QuestEnemyParam[0];
		/// <summary>Actions after which the player side wins / loses; 0: no such condition.</summary>
		public int winActions;
		public int loseActions;
	}

	/// <summary>A cell and a facing (EUnitDirection) on a quest's map.</summary>
	[Serializable]
	public class QuestMapCell
	{
		public int x;
		public int y;
		public int dir;
	}

	/// <summary>An enemy unit or a gimmick of a quest, with the cell and facing it starts (or enters) at.</summary>
	[Serializable]
	public class QuestEnemyParam : UnitData
	{
		public int x;
		public int y;
		public int dir;
		public EUnitSide side = EUnitSide.Enemy;
		public EUnitType type;
		/// <summary>The round it enters the map on; 0 or 1: there from the start.</summary>
		public int entryTurn;
		/// <summary>A gimmick's trigger, what it does and how many times it can.</summary>
		public EEventTrigger trigger;
		public EEventType eventType;
		public int triggerCount = 1;
		/// <summary>What it leaves when it dies, or gives when picked up.</summary>
		public Unit.UnitDrop drop;
	}
}
