// Stand-in for the game's network client and its room data: solo play, no room until the multiplay replacement joins one.
using System.Collections.Generic;
using UnityEngine;

namespace SRPG
{
	/// <summary>One component of T for the whole game, found or made on first use (the network client's singleton base).</summary>
	public abstract class PunMonoSingleton<T> : MonoBehaviour where T : PunMonoSingleton<T>
	{
		private static T sInstance;

		public static T Instance
		{
			get
			{
				if (sInstance == null)
				{
					sInstance = FindObjectOfType<T>();
					if (sInstance == null)
					{
						sInstance = new GameObject(typeof(T).Name).AddComponent<T>();
					}
				}
				return sInstance;
			}
		}

		protected virtual void Awake()
		{
			if (sInstance != null && sInstance != this)
			{
				Destroy(this);
				return;
			}
			sInstance = (T)this;
		}

		protected virtual void OnDestroy()
		{
			if (sInstance == this)
			{
				sInstance = null;
			}
		}
	}

	public class MyPhoton : PunMonoSingleton<MyPhoton>
	{
		public enum SEND_TYPE
		{
			Normal,
			Resume,
		}

		/// <summary>The room the client is in.</summary>
		public class MyRoom
		{
			/// <summary>The room's parameters (a JSON_MyPhotonRoomParam).</summary>
			public string json;
			public int playerCount;
		}

		/// <summary>A player in the room.</summary>
		public class MyPlayer
		{
			/// <summary>Given in the order players join, so the oldest has the smallest.</summary>
			public int playerID;
			public int playerIndex;
			/// <summary>Whether the player has started the quest.</summary>
			public bool start;
			/// <summary>The player's parameters (a JSON_MyPhotonPlayerParam).</summary>
			public string json;
		}

		/// <summary>A message sent to the room, kept until flushed.</summary>
		private class SendData
		{
			public string msg;
			public SEND_TYPE type;
		}

		public bool IsMultiPlay;
		public int MyPlayerIndex;
		private bool mConnected;
		private MyRoom mRoom;
		private MyPlayer mMyPlayer;
		private List<MyPlayer> mPlayers = new List<MyPlayer>();
		private List<SendData> mSendQueue = new List<SendData>();

		public bool IsConnected()
		{
			return mConnected;
		}

		public void Disconnect()
		{
			mConnected = false;
			mRoom = null;
			mPlayers.Clear();
			mSendQueue.Clear();
		}

		public MyRoom GetCurrentRoom()
		{
			return mRoom;
		}

		public MyPlayer GetMyPlayer()
		{
			return mMyPlayer;
		}

		/// <summary>The players in the room; empty when in no room.</summary>
		public List<MyPlayer> GetRoomPlayerList()
		{
			return mRoom == null ? new List<MyPlayer>() : new List<MyPlayer>(mPlayers);
		}

		/// <summary>The parameters of the players in the room who have started.</summary>
		public List<JSON_MyPhotonPlayerParam> GetMyPlayersStarted()
		{
			List<JSON_MyPhotonPlayerParam> list = new List<JSON_MyPhotonPlayerParam>();
			foreach (MyPlayer player in GetRoomPlayerList())
			{
				JSON_MyPhotonPlayerParam param = player.start ? JSON_MyPhotonPlayerParam.Parse(player.json) : null;
				if (param != null)
				{
					param.playerID = player.playerID;
					list.Add(param);
				}
			}
			return list;
		}

		/// <summary>The playerID of the player in the room longest; -1 when in no room.</summary>
		public int GetOldestPlayer()
		{
			int oldest = -1;
			foreach (MyPlayer player in GetRoomPlayerList())
			{
				if (oldest < 0 || player.playerID < oldest)
				{
					oldest = player.playerID;
				}
			}
			return oldest;
		}

		public bool IsOldestPlayer()
		{
			return mMyPlayer != null && mMyPlayer.playerID == GetOldestPlayer();
		}

		/// <summary>The room's host is the player in it longest.</summary>
		public bool IsHost()
		{
			return IsOldestPlayer();
		}

		/// <summary>Queues a message to the room; false when not connected to one. immediate sends it at once.</summary>
		public bool SendRoomMessage(bool immediate, string msg, SEND_TYPE type = SEND_TYPE.Normal)
		{
			if (!mConnected || mRoom == null)
			{
				return false;
			}
			mSendQueue.Add(new SendData { msg = msg, type = type });
			if (immediate)
			{
				SendFlush();
			}
			return true;
		}

		/// <summary>Sends the queued messages (to the room server, once multiplay has one).</summary>
		public void SendFlush()
		{
			mSendQueue.Clear();
		}
	}

	/// <summary>A multiplay room's parameters.</summary>
	[System.Serializable]
	public class JSON_MyPhotonRoomParam
	{
		public string iname;
		/// <summary>How many unit slots each player has, by playerIndex - 1 (player indices start at 1).</summary>
		public int[] unitSlots = new int[0];

		public static JSON_MyPhotonRoomParam Parse(string json)
		{
			return string.IsNullOrEmpty(json) ? null : JsonUtility.FromJson<JSON_MyPhotonRoomParam>(json);
		}

		/// <summary>The units a quest takes in all: one for each start cell of its map.</summary>
		public static int GetTotalUnitNum(QuestParam quest)
		{
			return quest == null || quest.map == null ? 0 : quest.map.starts.Length;
		}

		public int GetUnitSlotNum(int playerIndex)
		{
			int i = playerIndex - 1;
			return i >= 0 && i < unitSlots.Length ? unitSlots[i] : 0;
		}
	}

	/// <summary>A multiplay player's parameters: who it is and the units it brings, by slot.</summary>
	[System.Serializable]
	public class JSON_MyPhotonPlayerParam
	{
		[System.Serializable]
		public class UnitDataElem
		{
			public int slotID;
			public UnitData unit;
		}

		public int playerID;
		public int playerIndex;
		public List<UnitDataElem> units = new List<UnitDataElem>();

		public static JSON_MyPhotonPlayerParam Parse(string json)
		{
			return string.IsNullOrEmpty(json) ? null : JsonUtility.FromJson<JSON_MyPhotonPlayerParam>(json);
		}
	}
}
