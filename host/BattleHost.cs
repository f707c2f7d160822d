/*
 * Starts one quest on the battle screen and drives it frame by frame, recording every state
 * entered and every battle log played. Start resets the loop and the shared lists, builds the
 * camera, the event system and the game data, removes the stored player data and joins a multiplay
 * room when one is set. It then makes the SceneBattle, hooks its events and starts the quest. Run
 * turns the options into global settings, calls Start, steps frames (tapping for the player unless
 * auto play is on) until the quest is left or the budget runs out, then prints the outcome.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using SRPG;
using UnityEngine;

/// <summary>
/// Starts a quest on the battle screen as the game does: the scene's camera and event system, the game data, the
/// screen's GameObject; then runs frames until the quest is left, printing the states, the logs and the result.
/// </summary>
public static class BattleHost
{
	/// <summary>
	/// Set by each Start; Run hands it to HostPlayer.Act on every manual frame.
	/// </summary>
	public static SceneBattle Scene;
	/// <summary>
	/// Names in entry order, cleared by each Start; QuestLeft and HostPlayer read only the last
	/// one.
	/// </summary>
	public static readonly List<string> States = new List<string>();
	public static readonly List<BattleLog> Logs = new List<BattleLog>();
	/// <summary>
	/// Silences Print when true; Run sets it back to false, so only other callers keep it on.
	/// </summary>
	public static bool Quiet;

	/// <summary>Unity's part: the scene's main camera and event system, the game data and the settings.</summary>
	public static SceneBattle Start(string dataFile, string questID, bool auto)
	{
		EngineLoop.Reset();
		States.Clear();
		Logs.Clear();
		GameObject camera = new GameObject("Main Camera", typeof(Camera));
		camera.tag = "MainCamera";
		new GameObject("EVENTSYSTEM", typeof(SRPG_TouchInputModule));
		GameManager.Instance.LoadGameData(dataFile);
		GameUtility.Config_UseAutoPlay.Value = auto;
		// The file is removed so the closing "player data committed" line in Run can only be true
		// if this run wrote it again.
		if (System.IO.File.Exists(GlobalVars.LocalPlayerDataPath))
		{
			System.IO.File.Delete(GlobalVars.LocalPlayerDataPath);
		}
		// Join returns at once when no room address is set; otherwise it blocks until both players
		// have started, so the room is ready before the quest starts.
		MultiHost.Join(questID);
		Scene = new GameObject("SceneBattle").AddComponent<SceneBattle>();
		Scene.EnableRequiredAssetsPreloading = GameUtility.Config_UseAssetBundles.Value;
		// Both handlers are attached before StartQuest so that the first state and log are caught.
		Scene.StateEntered += name =>
		{
			States.Add(name);
			Print("state " + name);
		};
		Scene.Battle.Logs.Played += log =>
		{
			Logs.Add(log);
			Print("log " + Describe(log));
		};
		// Cleared so that Run can tell, by a non-null title, that this quest start opened a
		// progress window.
		ProgressWindow.Title = null;
		Scene.StartQuest(questID);
		return Scene;
	}

	public static bool QuestLeft
	{
		// True only while the most recent state is the exit state; for example, [...,
		// "State_ExitQuest"] gives true.
		get { return States.Count > 0 && States[States.Count - 1] == "State_ExitQuest"; }
	}

	/// <summary>Runs frames until the condition holds, the quest is left or the budget is spent.</summary>
	public static bool RunUntil(Func<bool> condition, int maxFrames)
	{
		// The loop also stops when the quest is left, so the trailing condition() check makes the
		// result true only if the condition itself holds afterwards.
		return EngineLoop.RunUntil(() => condition() || QuestLeft, maxFrames) && condition();
	}

	public static int Run(Dictionary<string, string> o)
	{
		// A room option hands the whole run to MultiHost, and none of the settings below are
		// applied.
		if (o.ContainsKey("room"))
		{
			return MultiHost.Run(o);
		}
		Quiet = false;
		bool auto = o.ContainsKey("auto");
		// Defaults to 20000 frames; a value that is not a number makes int.Parse throw.
		int frames = o.ContainsKey("frames") ? int.Parse(o["frames"]) : 20000;
		if (o.ContainsKey("party"))
		{
			// Without --party, the index left from earlier stays in place.
			GlobalVars.SelectedPartyIndex = int.Parse(o["party"]);
		}
		GlobalVars.SelectedFriendID = o.ContainsKey("friend") ? o["friend"] : null;
		BattleCore.SuspendFile = o.ContainsKey("suspend") ? o["suspend"] : null;
		GameUtility.Config_AutoRetry.Value = o.ContainsKey("auto-retry");
		GameUtility.Config_UseAssetBundles.Value = o.ContainsKey("bundles");
		AssetManager.AssetRevision = o.ContainsKey("revision") ? int.Parse(o["revision"]) : 0;
		// Both lists are emptied so that the report at the end covers this run only.
		GameServer.Received.Clear();
		AssetManager.LoadedPaths.Clear();
		Start(o["arg0"], o["arg1"], auto);
		PlayerData player = GameManager.Instance.Player;
		// Read before any frame runs so the report can print stamina before and after.
		int stamina = player.Stamina;
		// Waits at most 10 frames for the quest start to set a progress window title.
		EngineLoop.RunUntil(() => ProgressWindow.Title != null, 10);
		Console.WriteLine("progress window: " + ProgressWindow.Title);
		// In manual play each frame taps first and then advances, so a tap is seen by the frame
		// that follows it.
		for (int i = 0; i < frames && !QuestLeft; i++)
		{
			if (!auto)
			{
				HostPlayer.Act(Scene);
			}
			EngineLoop.Frame();
		}
		// Looked up after the loop so that quest.state shows what the run left behind.
		QuestParam quest = GameManager.Instance.FindQuest(o["arg1"]);
		Console.WriteLine(QuestLeft ? "quest left after " + Time.frameCount + " frames" : "frame limit reached");
		Console.WriteLine("result: " + GlobalVars.LastQuestResult.Get());
		Console.WriteLine("stamina: " + stamina + " -> " + player.Stamina + ", quest state: " + quest.state + ", gold: " + player.Gold);
		foreach (KeyValuePair<string, int> kill in player.EnemyKills)
		{
			Console.WriteLine("killed: " + kill.Key + " x" + kill.Value);
		}
		foreach (string request in GameServer.Received)
		{
			Console.WriteLine("server received: " + request);
		}
		if (BattleCore.SuspendFile != null)
		{
			Console.WriteLine("suspend data: " + (System.IO.File.Exists(BattleCore.SuspendFile) ? "kept in " + BattleCore.SuspendFile : "none"));
		}
		if (GameUtility.Config_UseAssetBundles.Value)
		{
			// A missing cache directory gives an empty list rather than an exception.
			string[] cached = System.IO.Directory.Exists(AssetDownloadCache.CachePath) ? System.IO.Directory.GetFiles(AssetDownloadCache.CachePath) : new string[0];
			Console.WriteLine("asset cache: " + string.Join(", ", cached.Select(System.IO.Path.GetFileName).OrderBy(n => n)));
			// Keeps only loaded paths under the cache directory, so assets loaded elsewhere are
			// left out.
			Console.WriteLine("loaded from the cache: " + string.Join(", ", AssetManager.LoadedPaths.Where(p => p.StartsWith(AssetDownloadCache.CachePath)).Select(System.IO.Path.GetFileName)));
		}
		Console.WriteLine("player data committed: " + System.IO.File.Exists(GlobalVars.LocalPlayerDataPath));
		// Returns 0 whatever the quest result was.
		return 0;
	}

	public static void Print(string line)
	{
		if (!Quiet)
		{
			Console.WriteLine("[" + Time.frameCount + "] " + line);
		}
	}

	/// <summary>
	/// Moves and skills are spelled out; for example, one critical hit prints "LogSkill A Slash at
	/// P [B: -30 +0 hp 70 critical]". Every other log prints its type name.
	/// </summary>
	public static string Describe(BattleLog log)
	{
		LogMapMove move = log as LogMapMove;
		if (move != null)
		{
			return "LogMapMove " + move.self.UnitName + " -> (" + move.ex + "," + move.ey + ")";
		}
		LogSkill skill = log as LogSkill;
		if (skill != null)
		{
			string s = "LogSkill " + skill.self.UnitName + " " + skill.skill.Name + " at " + skill.pos;
			foreach (BattleCore.UnitResult r in skill.targets)
			{
				s += string.Format(" [{0}: -{1} +{2} hp {3}{4}{5}{6}]", r.unit.UnitName, r.hp_damage, r.hp_heal, r.unit.CurrentStatus.param.hp,
					r.is_avoid ? " miss" : "", r.is_critical ? " critical" : "", r.is_guard ? " guard" : "");
			}
			return s;
		}
		// Finds only a public instance field named "self"; if it is missing or does not hold a
		// Unit, just the type name is returned.
		System.Reflection.FieldInfo self = log.GetType().GetField("self");
		Unit unit = self != null ? self.GetValue(log) as Unit : null;
		return log.GetType().Name + (unit != null ? " " + unit.UnitName : "");
	}
}
