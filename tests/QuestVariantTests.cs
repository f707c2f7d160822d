/*
 * Xunit tests drive whole quests through the BattleTests and BattleHost helpers, then check the
 * recorded state names, battle logs, server requests, player data and files. Quest settings live
 * in static fields that persist between tests, so each test starts by calling Settings. Tests that
 * switch on the suspend file or bundles call it again at the end to put the plain defaults back.
 * Each test varies one path: arena calculation and replay, suspend data, auto retry, asset
 * downloads and the tutorial.
 */
using System.IO;
using System.Linq;
using SRPG;
using UnityEngine;
using Xunit;

/// <summary>The other ways through a quest: arena calculation and replay, suspend data, auto retry, downloads, quest kinds.</summary>
public class QuestVariantTests
{
	/// <summary>
	/// The defaults describe a plain run. Clearing Received and LoadedPaths lets each test assert
	/// the exact requests and loads of its own quest only.
	/// </summary>
	private static void Settings(string suspend = null, bool autoRetry = false, bool bundles = false, int revision = 0)
	{
		BattleCore.SuspendFile = suspend;
		GameUtility.Config_AutoRetry.Value = autoRetry;
		GameUtility.Config_UseAssetBundles.Value = bundles;
		AssetManager.AssetRevision = revision;
		GameServer.Received.Clear();
		AssetManager.LoadedPaths.Clear();
	}

	[Fact]
	public void ArenaCalculatesStepByStepThenReplaysToTheSubmittedResult()
	{
		Settings();
		// It is set false first, so the later assertion proves that starting the arena turned it
		// on.
		GameUtility.NeverSleep = false;
		BattleTests.Start("QE_ARENA");
		Assert.True(BattleHost.RunUntil(() => BattleHost.States.Contains("State_LoadMapV2"), 500));
		Assert.True(GameUtility.NeverSleep);
		Assert.True(GameObjectID.FindGameObject("ARENA_ACTION_COUNT").activeSelf);
		// More than five frames before map load shows the calculation advanced one step a frame,
		// not all at once.
		Assert.True(Time.frameCount > 5, "one calculation step a frame");
		// The win is submitted before the map even loads, and it is the only request.
		Assert.Equal(new[] { "btl/end QE_ARENA Win" }, GameServer.Received);
		// Gold is read after submission, so the replay can be shown to leave it unchanged.
		int gold = GameManager.Instance.Player.Gold;

		Assert.True(BattleHost.RunUntil(() => BattleHost.QuestLeft, 20000));
		Assert.Contains(BattleHost.Logs, l => l is LogDead && ((LogDead)l).self.UnitName == "Rival");
		Assert.Equal(BattleCore.QuestResult.Win, GlobalVars.LastQuestResult.Get());
		Assert.Equal(gold, GameManager.Instance.Player.Gold);
		// The replay passed through the AI command state rather than waiting for player input.
		Assert.Contains("State_MapCommandAI", BattleHost.States);
	}

	[Fact]
	public void SuspendDataStartsTheMapWhereItWasLeftAndAFailedSuspendStartStops()
	{
		string file = Path.GetTempFileName();
		Settings(suspend: file);
		// The second unit entry holds Bob's expected position (3,2) and hp 20.
		File.WriteAllText(file, "{\"quest\":\"QE_1\",\"round\":2,\"actionCount\":4,\"next\":1,\"units\":[" +
			"{\"x\":0,\"y\":1,\"dir\":0,\"hp\":40,\"entry\":true},{\"x\":3,\"y\":2,\"dir\":0,\"hp\":20,\"entry\":true}," +
			"{\"x\":3,\"y\":1,\"dir\":1,\"hp\":25,\"entry\":true},{\"x\":4,\"y\":2,\"dir\":2,\"hp\":35,\"entry\":true}]}");
		BattleTests.Start("QE_1");
		BattleTests.Until("State_MapCommandV2", "Bob");
		Unit bob = BattleTests.UnitNamed("Bob");
		Assert.Equal(new IntVector2(3, 2), new IntVector2(bob.x, bob.y));
		Assert.Equal(20, (int)bob.CurrentStatus.param.hp);
		// This also checks that the scene object was placed, not only the unit data.
		Assert.Equal(new IntVector2(3, 2), BattleHost.Scene.CalcCoord(BattleTests.Controller("Bob").transform.position));

		// This record has one unit and no actionCount; the start is expected to stop before the
		// map loads.
		File.WriteAllText(file, "{\"quest\":\"QE_1\",\"round\":2,\"next\":0,\"units\":[{\"x\":0,\"y\":1}]}");
		BattleTests.Start("QE_1");
		// The condition never holds, so this simply runs 200 frames.
		EngineLoop.RunUntil(() => false, 200);
		Assert.DoesNotContain("State_LoadMapV2", BattleHost.States);
		Settings();
	}

	[Fact]
	public void AutoRetryRequestsTheRetryInsteadOfCommittingPlayerData()
	{
		Settings(autoRetry: true);
		BattleTests.Start("QE_1");
		BattleTests.Until("State_MapCommandV2");
		Assert.Equal(new[] { "btl/auto_retry QE_1" }, GameServer.Received);
		// Auto retry sends only its retry request and writes no local player data file.
		Assert.False(File.Exists(GlobalVars.LocalPlayerDataPath));

		Settings();
		BattleTests.Start("QE_1");
		BattleTests.Until("State_MapCommandV2");
		Assert.Empty(GameServer.Received);
		// A normal start commits player data, including a stamina of 22.
		Assert.Contains("\"Stamina\":22", File.ReadAllText(GlobalVars.LocalPlayerDataPath));
	}

	[Fact]
	public void BundlesWithARevisionDownloadThisQuestAndTheNextAndPreloadFromTheCache()
	{
		// The cache is deleted so the revision 0 run can show that it creates nothing.
		if (Directory.Exists(AssetDownloadCache.CachePath))
		{
			Directory.Delete(AssetDownloadCache.CachePath, true);
		}
		Settings(bundles: true, revision: 0);
		BattleTests.Start("QE_1");
		BattleTests.Until("State_MapCommandV2");
		Assert.False(Directory.Exists(AssetDownloadCache.CachePath));

		Settings(bundles: true, revision: 3);
		BattleTests.Start("QE_1");
		BattleTests.Until("State_MapCommandV2");
		// The listing waits for the downloader to finish.
		Assert.True(EngineLoop.RunUntil(() => !AssetDownloader.isDownloading, 1000));
		string[] cached = Directory.GetFiles(AssetDownloadCache.CachePath).Select(Path.GetFileName).ToArray();
		Assert.Contains("MAP_FOREST", cached);
		Assert.Contains("MAP_CAVE", cached);
		// The enemy asset loads from the cache path, but the player unit asset does not.
		Assert.Contains(AssetDownloadCache.CachePath + "EN_GOBLIN", AssetManager.LoadedPaths);
		Assert.DoesNotContain(AssetDownloadCache.CachePath + "UN_ALICE", AssetManager.LoadedPaths);
		Settings();
	}

	[Fact]
	public void TutorialAllowsNoAutoPlayAndCountsNoKill()
	{
		Settings();
		BattleTests.Start("QE_TUTORIAL", auto: true);
		BattleTests.Until("State_MapCommandV2", "Alice");
		// Auto was requested, yet after 30 frames the game still waits for a command.
		EngineLoop.RunUntil(() => false, 30);
		Assert.Equal("State_MapCommandV2", HostPlayer.State);

		HostPlayer.TapCell(BattleHost.Scene, 1, 1);
		BattleTests.WaitIdle("Alice");
		BattleTests.Commands.OnCommandSelect(UnitCommands.CommandTypes.Attack, null);
		BattleTests.Until("State_SelectTargetV2");
		BattleTests.Commands.OnYesNoSelect(true);
		Assert.True(BattleHost.RunUntil(() => BattleHost.Logs.OfType<LogDead>().Any(), 600));
		Assert.True(BattleHost.RunUntil(() => BattleHost.QuestLeft, 600));
		Assert.Equal(BattleCore.QuestResult.Win, GlobalVars.LastQuestResult.Get());
		// The dummy enemy died, but no kill is recorded for it.
		Assert.False(GameManager.Instance.Player.EnemyKills.ContainsKey("EN_DUMMY"));
	}
}
