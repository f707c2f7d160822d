// Replacement of the multiplay room server: TCP on 127.0.0.1, one JSON object per line (UTF-8). It keeps rooms by
// name with their JSON and players, relays each room message to the room's other players in order, and tells them
// when a player leaves. Messages (fields left out when empty):
//   client -> server: {"op":"join","room":NAME,"json":ROOM_JSON,"player":PLAYER_JSON}  {"op":"start"}
//                     {"op":"msg","type":SEND_TYPE,"json":MSG}  {"op":"leave"}
//   server -> client: {"op":"joined","room":NAME,"json":ROOM_JSON,"pid":ID,"idx":INDEX}
//                     {"op":"players","list":[{"pid":ID,"idx":INDEX,"start":true,"json":PLAYER_JSON},...]}
//                     {"op":"msg","pid":SENDER,"type":SEND_TYPE,"json":MSG}  {"op":"left","pid":ID}  {"op":"error","json":TEXT}
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

public class RoomServer
{
	private class Client
	{
		public TcpClient tcp;
		public StreamWriter writer;
		public Room room;
		public int pid;
		public int idx;
		public bool start;
		public string json;
	}

	private class Room
	{
		public string name;
		public string json;
		public List<Client> players = new List<Client>();
	}

	private readonly TcpListener mListener;
	private readonly object mLock = new object();
	private readonly Dictionary<string, Room> mRooms = new Dictionary<string, Room>();
	private readonly List<Client> mClients = new List<Client>();
	private int mLastPlayerID;
	private bool mStopped;

	public int Port { get; private set; }

	/// <summary>Listens on 127.0.0.1:port; 0 takes any free port (see Port).</summary>
	public RoomServer(int port)
	{
		mListener = new TcpListener(IPAddress.Loopback, port);
		mListener.Start();
		Port = ((IPEndPoint)mListener.LocalEndpoint).Port;
		new Thread(Accept) { IsBackground = true, Name = "RoomServer" }.Start();
	}

	/// <summary>Stops listening and drops every client.</summary>
	public void Stop()
	{
		lock (mLock)
		{
			mStopped = true;
			mListener.Stop();
			foreach (Client c in mClients)
			{
				c.tcp.Close();
			}
		}
	}

	private void Accept()
	{
		while (true)
		{
			TcpClient tcp;
			try { tcp = mListener.AcceptTcpClient(); }
			catch (Exception) { return; }
			tcp.NoDelay = true;
			tcp.SendTimeout = 5000;
			Client c = new Client { tcp = tcp, writer = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) };
			lock (mLock)
			{
				if (mStopped)
				{
					tcp.Close();
					return;
				}
				mClients.Add(c);
			}
			new Thread(() => Serve(c)) { IsBackground = true, Name = "RoomServer client" }.Start();
		}
	}

	private void Serve(Client c)
	{
		try
		{
			StreamReader reader = new StreamReader(c.tcp.GetStream(), new UTF8Encoding(false));
			string line;
			while ((line = reader.ReadLine()) != null)
			{
				RoomWire w = RoomWire.Parse(line);
				if (w != null)
				{
					lock (mLock) Handle(c, w);
				}
			}
		}
		catch (Exception) { }
		lock (mLock)
		{
			Leave(c);
			mClients.Remove(c);
		}
		c.tcp.Close();
	}

	private void Handle(Client c, RoomWire w)
	{
		switch (w.op)
		{
			case "join":
				if (c.room != null || string.IsNullOrEmpty(w.room))
				{
					Send(c, new RoomWire { op = "error", json = c.room != null ? "already in a room" : "no room name" });
					return;
				}
				Room room;
				if (!mRooms.TryGetValue(w.room, out room))
				{
					mRooms[w.room] = room = new Room { name = w.room, json = w.json };
				}
				c.pid = ++mLastPlayerID;
				c.idx = 1;
				while (room.players.Exists(p => p.idx == c.idx))
				{
					++c.idx;
				}
				c.json = Stamp(w.player, c.pid, c.idx);
				c.start = false;
				c.room = room;
				room.players.Add(c);
				Send(c, new RoomWire { op = "joined", room = room.name, json = room.json, pid = c.pid, idx = c.idx });
				SendPlayers(room);
				break;
			case "start":
				if (c.room != null && !c.start)
				{
					c.start = true;
					SendPlayers(c.room);
				}
				break;
			case "msg":
				if (c.room != null)
				{
					foreach (Client other in c.room.players)
					{
						if (other != c) Send(other, new RoomWire { op = "msg", pid = c.pid, type = w.type, json = w.json });
					}
				}
				break;
			case "leave":
				Leave(c);
				break;
		}
	}

	/// <summary>Takes the client out of its room; the others hear who left and get the new player list.</summary>
	private void Leave(Client c)
	{
		Room room = c.room;
		if (room == null)
		{
			return;
		}
		room.players.Remove(c);
		c.room = null;
		c.start = false;
		if (room.players.Count == 0)
		{
			mRooms.Remove(room.name);
			return;
		}
		foreach (Client other in room.players)
		{
			Send(other, new RoomWire { op = "left", pid = c.pid });
		}
		SendPlayers(room);
	}

	/// <summary>Everyone in the room gets its players, by playerIndex.</summary>
	private void SendPlayers(Room room)
	{
		List<Client> sorted = new List<Client>(room.players);
		sorted.Sort((a, b) => a.idx.CompareTo(b.idx));
		RoomWire w = new RoomWire { op = "players", list = sorted.ConvertAll(p => new RoomWire { pid = p.pid, idx = p.idx, start = p.start, json = p.json }).ToArray() };
		foreach (Client c in room.players)
		{
			Send(c, w);
		}
	}

	/// <summary>Writes one line; a client that cannot take it is dropped (its reader then ends and it leaves).</summary>
	private static void Send(Client c, RoomWire w)
	{
		try
		{
			c.writer.Write(w.ToLine());
			c.writer.Flush();
		}
		catch (Exception)
		{
			c.tcp.Close();
		}
	}

	/// <summary>The player JSON with the playerID and playerIndex the server gave, when it is a JSON object.</summary>
	private static string Stamp(string json, int pid, int idx)
	{
		try
		{
			JsonObject o = string.IsNullOrEmpty(json) ? new JsonObject() : JsonNode.Parse(json) as JsonObject;
			if (o == null)
			{
				return json;
			}
			o["playerID"] = pid;
			o["playerIndex"] = idx;
			return o.ToJsonString();
		}
		catch (JsonException)
		{
			return json;
		}
	}

	public static void Main(string[] args)
	{
		RoomServer server = new RoomServer(args.Length > 0 ? int.Parse(args[0]) : 5055);
		Console.WriteLine("room server on 127.0.0.1:" + server.Port);
		Thread.Sleep(Timeout.Infinite);
	}
}
