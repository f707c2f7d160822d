// Stand-in for the game's network client and its room data: a client of the room server replacement in stubs/RoomServer.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using UnityEngine;

namespace SRPG
{
	/// <summary>The network client's singleton base: one component of T for the whole game, as the game's other singletons.</summary>
	public abstract class PunMonoSingleton<T> : GR.MonoSingleton<T> where T : PunMonoSingleton<T>
	{
	}

	public class MyPhoton : PunMonoSingleton<MyPhoton>
	{
		public enum SEND_TYPE
		{
			Normal,
			Resume,
		}

		public enum EVENT_CODE
		{
			/// <summary>A message another player sent to the room.</summary>
			RoomMessage,
			/// <summary>A player left the room (or lost its link).</summary>
			PlayerLeft,
		}

		/// <summary>The room the client is in.</summary>
		public class MyRoom
		{
			public string name;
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
			/// <summary>The player's parameters (a JSON_MyPhotonPlayerParam, with the server's playerID and playerIndex).</summary>
			public string json;
		}

		/// <summary>Something that arrived from the room.</summary>
		public class MyEvent
		{
			public EVENT_CODE code;
			/// <summary>The sender of a message, the player who left.</summary>
			public int playerID;
			/// <summary>The message.</summary>
			public string json;
			public SEND_TYPE type;
		}

		/// <summary>One connection; lines from an older one are dropped.</summary>
		private class Link
		{
			public TcpClient tcp = new TcpClient();
			public StreamWriter writer;
		}

		/// <summary>The room server, HOST:PORT.</summary>
		public static string ServerAddress = "127.0.0.1:5055";

		/// <summary>Set when the client joins a room; stays for the quest when the link drops.</summary>
		public bool IsMultiPlay;
		public int MyPlayerIndex;
		/// <summary>Set when the room's other players had already started the quest as this client joined: it returns to their running battle.</summary>
		public bool IsRejoin;
		private bool mFirstPlayerList;
		private Link mLink;
		private bool mConnected;
		private MyRoom mRoom;
		private MyPlayer mMyPlayer;
		private List<MyPlayer> mPlayers = new List<MyPlayer>();
		private List<RoomWire> mSendQueue = new List<RoomWire>();
		private List<MyEvent> mEvents = new List<MyEvent>();
		private readonly object mInboxLock = new object();
		private List<KeyValuePair<Link, RoomWire>> mInbox = new List<KeyValuePair<Link, RoomWire>>();

		/// <summary>Connects to ServerAddress in the background; IsConnected tells when it is done.</summary>
		public void StartConnect()
		{
			if (mLink != null)
			{
				return;
			}
			Link link = mLink = new Link();
			mRoom = null;
			string address = ServerAddress;
			int colon = address.LastIndexOf(':');
			string host = address.Substring(0, colon);
			int port = int.Parse(address.Substring(colon + 1));
			new Thread(() => Run(link, host, port)) { IsBackground = true, Name = "MyPhoton" }.Start();
		}

		/// <summary>The background thread: connects, then queues each line read until the link closes.</summary>
		private void Run(Link link, string host, int port)
		{
			try
			{
				link.tcp.NoDelay = true;
				link.tcp.Connect(host, port);
				link.writer = new StreamWriter(link.tcp.GetStream(), new UTF8Encoding(false));
				Post(link, new RoomWire { op = "connected" });
				StreamReader reader = new StreamReader(link.tcp.GetStream(), new UTF8Encoding(false));
				string line;
				while ((line = reader.ReadLine()) != null)
				{
					RoomWire w = RoomWire.Parse(line);
					if (w != null) Post(link, w);
				}
			}
			catch (Exception) { }
			Post(link, new RoomWire { op = "closed" });
		}

		private void Post(Link link, RoomWire w)
		{
			lock (mInboxLock) mInbox.Add(new KeyValuePair<Link, RoomWire>(link, w));
		}

		/// <summary>Applies what arrived (main thread).</summary>
		private void Pump()
		{
			List<KeyValuePair<Link, RoomWire>> inbox;
			lock (mInboxLock)
			{
				if (mInbox.Count == 0) return;
				inbox = mInbox;
				mInbox = new List<KeyValuePair<Link, RoomWire>>();
			}
			foreach (KeyValuePair<Link, RoomWire> item in inbox)
			{
				if (item.Key == mLink) Apply(item.Value);
			}
		}

		private void Apply(RoomWire w)
		{
			if (w.op == "connected")
			{
				mConnected = true;
			}
			else if (w.op == "closed")
			{
				Disconnect();
			}
			else if (w.op == "joined")
			{
				mRoom = new MyRoom { name = w.room, json = w.json, playerCount = 1 };
				mMyPlayer = new MyPlayer { playerID = w.pid, playerIndex = w.idx };
				mPlayers = new List<MyPlayer> { mMyPlayer };
				MyPlayerIndex = w.idx;
				IsMultiPlay = true;
				IsRejoin = false;
				mFirstPlayerList = true;
			}
			else if (w.op == "error")
			{
				Debug.LogWarning("[PUN] room server: " + w.json);
			}
			else if (mRoom == null)
			{
				// Left over from a room the client has left.
			}
			else if (w.op == "players")
			{
				List<MyPlayer> players = new List<MyPlayer>();
				foreach (RoomWire p in w.list ?? new RoomWire[0])
				{
					MyPlayer player = new MyPlayer { playerID = p.pid, playerIndex = p.idx, start = p.start, json = p.json };
					players.Add(player);
					if (mMyPlayer != null && player.playerID == mMyPlayer.playerID) mMyPlayer = player;
				}
				mPlayers = players;
				mRoom.playerCount = players.Count;
				IsRejoin |= mFirstPlayerList && players.Exists(p => p.start && p != mMyPlayer);
				mFirstPlayerList = false;
			}
			else if (w.op == "left")
			{
				mEvents.Add(new MyEvent { code = EVENT_CODE.PlayerLeft, playerID = w.pid });
			}
			else if (w.op == "msg")
			{
				mEvents.Add(new MyEvent { code = EVENT_CODE.RoomMessage, playerID = w.pid, json = w.json, type = (SEND_TYPE)w.type });
			}
		}

		/// <summary>Writes one line; a failed write drops the link.</summary>
		private bool Write(RoomWire w)
		{
			if (!mConnected || mLink == null || mLink.writer == null)
			{
				return false;
			}
			try
			{
				mLink.writer.Write(w.ToLine());
				mLink.writer.Flush();
				return true;
			}
			catch (Exception)
			{
				Disconnect();
				return false;
			}
		}

		public bool IsConnected()
		{
			Pump();
			return mConnected;
		}

		/// <summary>Closes the link; the room's players are gone, the room (as last seen), the own player and MyPlayerIndex stay.</summary>
		public void Disconnect()
		{
			if (mLink != null)
			{
				mLink.tcp.Close();
				mLink = null;
			}
			mConnected = false;
			mPlayers = new List<MyPlayer>();
			mSendQueue.Clear();
		}

		/// <summary>Asks to join the room by name, made with roomJson if new; playerJson is the own JSON_MyPhotonPlayerParam.
		/// The room is there (GetCurrentRoom) once the server answers. False when not connected or in a room.</summary>
		public bool JoinRoom(string roomName, string roomJson, string playerJson)
		{
			return IsConnected() && mRoom == null && Write(new RoomWire { op = "join", room = roomName, json = roomJson, player = playerJson });
		}

		/// <summary>Sets the own start flag; it shows in the player list once the server has it.</summary>
		public bool StartQuest()
		{
			return GetCurrentRoom() != null && Write(new RoomWire { op = "start" });
		}

		/// <summary>What arrived since the last call, in order.</summary>
		public List<MyEvent> GetEvents()
		{
			Pump();
			List<MyEvent> events = mEvents;
			mEvents = new List<MyEvent>();
			return events;
		}

		public MyRoom GetCurrentRoom()
		{
			Pump();
			return mRoom;
		}

		public MyPlayer GetMyPlayer()
		{
			Pump();
			return mMyPlayer;
		}

		/// <summary>The players in the room by playerIndex; empty when in no room or not connected.</summary>
		public List<MyPlayer> GetRoomPlayerList()
		{
			Pump();
			return mRoom == null || !mConnected ? new List<MyPlayer>() : new List<MyPlayer>(mPlayers);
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
					param.playerIndex = player.playerIndex;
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
			MyPlayer me = GetMyPlayer();
			return me != null && me.playerID == GetOldestPlayer();
		}

		/// <summary>The room's host is the player in it longest.</summary>
		public bool IsHost()
		{
			return IsOldestPlayer();
		}

		/// <summary>Queues a message to the room's other players; false when not connected to one. immediate sends it at once.</summary>
		public bool SendRoomMessage(bool immediate, string msg, SEND_TYPE type = SEND_TYPE.Normal)
		{
			if (!IsConnected() || mRoom == null)
			{
				return false;
			}
			mSendQueue.Add(new RoomWire { op = "msg", json = msg, type = (int)type });
			if (immediate)
			{
				SendFlush();
			}
			return mConnected;
		}

		/// <summary>Sends the queued messages, in order.</summary>
		public void SendFlush()
		{
			List<RoomWire> queue = mSendQueue;
			mSendQueue = new List<RoomWire>();
			foreach (RoomWire w in queue)
			{
				if (!Write(w)) break;
			}
		}

		/// <summary>Each frame: applies what arrived and sends what is queued.</summary>
		private void Update()
		{
			Pump();
			SendFlush();
		}

		protected override void Initialize()
		{
		}

		protected override void Release()
		{
			Disconnect();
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
