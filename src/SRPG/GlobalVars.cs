using System.Collections.Generic;

namespace SRPG
{
	/// <summary>The game's values shared between screens.</summary>
	public static class GlobalVars
	{
		/// <summary>A value other screens read after one screen sets it.</summary>
		public class Value<T>
		{
			private T mValue;

			public void Set(T value)
			{
				mValue = value;
			}

			public T Get()
			{
				return mValue;
			}

			public static implicit operator T(Value<T> v)
			{
				return v.mValue;
			}
		}

		public enum EMultiPlayContinue
		{
			PENDING,
			CONTINUE,
			CANCEL,
		}

		public static string CustomerID;
		public static string SelectedQuestID;
		public static int SelectedPartyIndex;
		public static string SelectedFriendID;
		public static readonly Value<string> LastPlayedQuest = new Value<string>();
		public static readonly Value<QuestStates> LastQuestState = new Value<QuestStates>();
		public static readonly Value<BattleCore.QuestResult> LastQuestResult = new Value<BattleCore.QuestResult>();
		public static EMultiPlayContinue SelectedMultiPlayContinue;
		public static List<int> SelectedMultiPlayerUnitIDs;
		public static Json_Battle MultiPlayBattleCont;

		/// <summary>Writes the player's data that the quest start changed (stamina, challenged quests) to the device.</summary>
		public static void CommitLocalPlayerData()
		{
			System.IO.File.WriteAllText(LocalPlayerDataPath, UnityEngine.JsonUtility.ToJson(GameManager.Instance.Player));
		}

		public static string LocalPlayerDataPath
		{
			get { return System.IO.Path.Combine(UnityEngine.Application.persistentDataPath, "player.json"); }
		}
	}
}
