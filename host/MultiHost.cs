using System;
using System.Collections.Generic;
using System.Threading;
using SRPG;
using UnityEngine;

/// <summary>
/// Unity's part of a multiplay start: connects MyPhoton to the room server, joins the quest's room with the room's
/// parameters (the quest and each player's unit slots) and the party as the player's units, waits for the other player
/// and sets the start flag; the quest then starts as solo does. Frames run at a steady pace; the host taps for its own
/// units (HostPlayer) and answers the room owner's revive and continue windows.
/// </summary>
public static class MultiHost
{
	public const int PLAYERS = 2;

	/// <summary>The room server, HOST:PORT; null: solo.</summary>
	public static string Address;
	/// <summary>The room's name; null: the quest's.</summary>
	public static string RoomName;
	/// <summary>Whether the room owner answers a continue vote with yes (a revive vote is always yes).</summary>
	public static bool AnswerContinue;
	/// <summary>Called once the room is joined, before the other player is waited for.</summary>
	public static Action Joined;
	public static int TimeoutMs = 30000;

	/// <summary>The room's parameters: the quest, and its start cells shared out as unit slots, the first player's first.</summary>
	public static JSON_MyPhotonRoomParam RoomParam(QuestParam quest)
	{
		int total = JSON_MyPhotonRoomParam.GetTotalUnitNum(quest);
		JSON_MyPhotonRoomParam room = new JSON_MyPhotonRoomParam { iname = quest.iname, unitSlots = new int[PLAYERS] };
		for (int i = 0; i < PLAYERS; i++)
		{
			room.unitSlots[i] = total / PLAYERS + (i < total % PLAYERS ? 1 : 0);
		}
		return room;
	}

	/// <summary>Joins the room and waits until every player has started (BattleHost.Start calls it before the quest starts).</summary>
	public static void Join(string questID)
	{
		if (Address == null)
		{
			return;
		}
		PlayerData data = GameManager.Instance.Player;
		JSON_MyPhotonRoomParam room = RoomParam(GameManager.Instance.FindQuest(questID));
		JSON_MyPhotonPlayerParam me = new JSON_MyPhotonPlayerParam();
		PartyData party = data.Partys[GlobalVars.SelectedPartyIndex < data.Partys.Count ? GlobalVars.SelectedPartyIndex : 0];
		foreach (long id in party.units)
		{
			UnitData unit = data.Units.Find(u => u.UniqueID == id);
			if (unit != null)
			{
				me.units.Add(new JSON_MyPhotonPlayerParam.UnitDataElem { slotID = me.units.Count, unit = unit });
			}
		}
		MyPhoton.ServerAddress = Address;
		MyPhoton pt = PunMonoSingleton<MyPhoton>.Instance;
		pt.StartConnect();
		Wait(pt.IsConnected, "the room server at " + Address);
		pt.JoinRoom(RoomName ?? questID, JsonUtility.ToJson(room), JsonUtility.ToJson(me));
		Wait(() => pt.GetCurrentRoom() != null, "the room");
		BattleHost.Print("joined room " + pt.GetCurrentRoom().name + " as player " + pt.MyPlayerIndex + " (id " + pt.GetMyPlayer().playerID + ")" + (pt.IsRejoin ? ", its battle is running" : ""));
		if (Joined != null)
		{
			Joined();
		}
		Wait(() => pt.GetRoomPlayerList().Count >= PLAYERS, "the other player");
		pt.StartQuest();
		Wait(() => pt.GetMyPlayersStarted().Count >= PLAYERS, "the other player's start");
		foreach (JSON_MyPhotonPlayerParam player in pt.GetMyPlayersStarted())
		{
			BattleHost.Print("player " + player.playerIndex + " (id " + player.playerID + ") started with " + string.Join(", ", player.units.ConvertAll(u => u.unit.name)));
		}
	}

	private static void Wait(Func<bool> condition, string what)
	{
		DateTime end = DateTime.Now.AddMilliseconds(TimeoutMs);
		while (!condition())
		{
			if (DateTime.Now > end)
			{
				throw new TimeoutException("no answer from " + what);
			}
			Thread.Sleep(5);
		}
	}

	public static int Run(Dictionary<string, string> o)
	{
		Address = o["room"];
		RoomName = o.ContainsKey("room-name") ? o["room-name"] : null;
		AnswerContinue = o.ContainsKey("continue");
		int number = o.ContainsKey("player") ? int.Parse(o["player"]) : 1;
		int frames = o.ContainsKey("frames") ? int.Parse(o["frames"]) : 30000;
		GlobalVars.SelectedPartyIndex = o.ContainsKey("party") ? int.Parse(o["party"]) : number - 1;
		GlobalVars.SelectedFriendID = null;
		if (o.ContainsKey("auto"))
		{
			// The rules' auto play sends no inputs, so the other screen could not replay it: the host's taps play instead.
			Console.WriteLine("auto: the host taps for this player's units");
		}
		BattleHost.Quiet = false;
		SceneBattle scene = BattleHost.Start(o["arg0"], o["arg1"], false);
		for (int i = 0; i < frames && !BattleHost.QuestLeft && HostPlayer.State != "State_Disconnected"; i++)
		{
			HostPlayer.Act(scene);
			Vote(scene);
			EngineLoop.Frame();
			Thread.Sleep(1);
		}
		Console.WriteLine(BattleHost.QuestLeft ? "quest left after " + Time.frameCount + " frames" : HostPlayer.State == "State_Disconnected" ? "disconnected" : "frame limit reached");
		Console.WriteLine("result: " + scene.Battle.GetQuestResult() + " (recorded: " + GlobalVars.LastQuestResult.Get() + ")");
		foreach (KeyValuePair<string, int> kill in GameManager.Instance.Player.EnemyKills)
		{
			Console.WriteLine("killed: " + kill.Key + " x" + kill.Value);
		}
		PunMonoSingleton<MyPhoton>.Instance.Disconnect();
		return 0;
	}

	/// <summary>The room owner's tap on an open revive or continue window: revive the fallen player units; continue as set.</summary>
	public static void Vote(SceneBattle scene)
	{
		FlowNode_BattleUI_MultiPlay ui = UnityEngine.Object.FindObjectOfType<FlowNode_BattleUI_MultiPlay>();
		if (ui == null || GlobalVars.SelectedMultiPlayContinue != GlobalVars.EMultiPlayContinue.PENDING || !(ui.SelectRevive.activeSelf || ui.SelectContinue.activeSelf))
		{
			return;
		}
		bool revive = ui.SelectRevive.activeSelf;
		bool yes = revive || AnswerContinue;
		(revive ? ui.SelectRevive : ui.SelectContinue).SetActive(false);
		List<int> dead = new List<int>();
		for (int i = 0; revive && i < scene.Battle.AllUnits.Count; i++)
		{
			if (scene.Battle.AllUnits[i].OwnerPlayerIndex > 0 && scene.Battle.AllUnits[i].IsDead)
			{
				dead.Add(i);
			}
		}
		GlobalVars.SelectedMultiPlayerUnitIDs = dead;
		GlobalVars.SelectedMultiPlayContinue = yes ? GlobalVars.EMultiPlayContinue.CONTINUE : GlobalVars.EMultiPlayContinue.CANCEL;
		BattleHost.Print("tap " + (revive ? "Revive" : "Continue") + (yes ? " yes" : " no"));
	}
}
