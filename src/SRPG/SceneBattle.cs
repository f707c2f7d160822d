/*
 * Runs a battle scene from quest start to map end. StartQuestAsync waits for Start, records the
 * quest state and spends stamina. If no battle data is supplied, it builds that data from the
 * selected party and support unit, assigns multiplayer unit owners and a seed taken from the room,
 * deserializes everything into the battle core and enters the start state. LoadMapAsync replaces
 * the map prefab, waits on the battle, unit and asset loads, places unit controllers and sets
 * mMapReady last. GotoMapStart and GotoMapCommand pick the next state, and the other helpers work
 * on the shared mBattle, mTacticsUnits and mTacticsSceneRoot.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections;
using System.Collections.Generic;
using GR;
using SRPG;
using static SRPG.BattleCore;

namespace SRPG
{
	public partial class SceneBattle : Scene
	{
		public int FirstContact { get { return mFirstContact; } }

		/// <summary>
		/// Coroutine entry for a quest; jsonBtl may be null, in which case a battle description is
		/// assembled locally from the selected party and support unit.
		/// </summary>
		private IEnumerator StartQuestAsync(string questID, Json_Battle jsonBtl)
		{
			// Polls once per frame until mStartCalled is set, so none of the setup below runs
			// before the scene's Start.
			while (mStartCalled == false)
			{
				yield return new WaitForEndOfFrame();
			}

			// Snapshot of the player level taken before stamina is spent or any battle data is
			// built.
			mStartPlayerLevel = GameManager.Instance.Player.Lv;

			if (jsonBtl != null)
			{
				GameManager.Instance.Player.SetMissionClearAt(jsonBtl.btlinfo.start_at);
			}
			
			GlobalVars.SelectedQuestID = questID;
			// The state of the quest that was current before this call is saved before
			// mCurrentQuest is replaced below.
			if (mCurrentQuest != null)
			{
				GlobalVars.LastQuestState.Set(mCurrentQuest.state);
			}

			GlobalVars.LastPlayedQuest.Set(questID);
			PlayerData player = GameManager.Instance.Player;
			mCurrentQuest = GameManager.Instance.FindQuest(questID);
			// A New quest counts as both a first play and a first win, since only Cleared ends the
			// first-win case; GotoQuestStart later clears mRevertQuestNewIfRetire.
			mIsFirstPlay = mCurrentQuest.state == QuestStates.New;
			mIsFirstWin = mCurrentQuest.state != QuestStates.Cleared;
			mRevertQuestNewIfRetire = mIsFirstPlay;

			QuestParam quest = mCurrentQuest;
			// Stamina is charged from the quest's cost at the player's current level before the
			// quest is marked as challenged.
			player.ConsumeStamina(quest.RequiredApWithPlayerLv(player.Lv, true));
			string title = quest.name;
			// Tower quests show the quest title and name joined by a single space; other types
			// show the name alone.
			if (quest.type == QuestTypes.Tower)
			{
				title = quest.title + " " + quest.name;
			}
			ProgressWindow.SetTexts(title, LocalizedText.Get(quest.storyTextID));
			player.MarkQuestChallenged(mCurrentQuest.iname);
			// Read after MarkQuestChallenged, so it reflects any change that call makes to the
			// quest state.
			mStartQuestState = mCurrentQuest.state;
			// Local assembly runs only when no battle data was passed in and a quest ID exists;
			// otherwise the supplied jsonBtl is used as given.
			if (jsonBtl == null && string.IsNullOrEmpty(questID) == false)
			{
				// Create BattleCore.Json_Battle from PartyEditor.

				jsonBtl = new Json_Battle();
				jsonBtl.btlinfo = new Json_BtlInfo();

				// When the party has at least one member, every one of the MAX_UNIT slots gets an
				// entry holding only that slot's unit unique ID; an empty party leaves units null.
				PartyData party = player.Partys[(int)GlobalVars.SelectedPartyIndex];
				int num = party.Num;
				if (0 < num)
				{
					jsonBtl.btlinfo.units = new Json_BtlUnit[party.MAX_UNIT];
					int count = 0;
					for (int i = 0; i < party.MAX_UNIT; i++)
					{
						jsonBtl.btlinfo.units[i] = new Json_BtlUnit();
						jsonBtl.btlinfo.units[i].iid = (int)party.GetUnitUniqueID(i);
						count++;
					}
				}

				// The support unit is matched by friend ID; with no match the help unit stays as
				// constructed.
				SupportData guest = player.Supports.Find(f => f.FUID == GlobalVars.SelectedFriendID);
				if (guest != null)
				{
					jsonBtl.btlinfo.help.unit = new Json_Unit();
					Json_Unit friend = new Json_Unit();

					friend.iid = guest.Unit.UniqueID;
					friend.iname = guest.UnitID;
					// Experience is derived from the support unit's level through the master
					// table, so the rebuilt unit lands on that level.
					friend.exp = GameManager.Instance.MasterParam.GetUnitLevelExp(guest.UnitLevel);
					friend.lv = guest.UnitLevel;
					
					if (guest.Unit.MasterAbility != null)
					{
						friend.abil = new Json_MasterAbility();
						friend.abil.iid = guest.Unit.MasterAbility.UniqueID;
						friend.abil.iname = guest.Unit.MasterAbility.Param.iname;
						friend.abil.exp = guest.Unit.MasterAbility.Exp;
					}

					friend.plus = guest.Unit.AwakeLv;
					friend.rare = guest.UnitRarity;

					friend.select = new Json_UnitSelectable();
					friend.select.job = guest.Unit.CurrentJob.UniqueID;

					// Each job is copied with its rank, equipment, learned abilities, artifacts,
					// selected skin and ability slots; with no jobs, friend.jobs stays unset.
					JobData[] jobs = guest.Unit.Jobs;

					if (0 < jobs.Length)
					{
						friend.jobs = new Json_Job[jobs.Length];

						for (int i = 0; i < jobs.Length; i++)
						{
							JobData job = jobs[i];
							Json_Job jsonjob = new Json_Job();

							jsonjob.iid = job.UniqueID;
							jsonjob.iname = job.JobID;
							jsonjob.rank = job.Rank;

							jsonjob.equips = new Json_Equip[job.Equips.Length];

							for (int j = 0; j < jsonjob.equips.Length; j++)
							{
								jsonjob.equips[j] = new Json_Equip();
								jsonjob.equips[j].iid = job.Equips[j].UniqueID;
								jsonjob.equips[j].iname = job.Equips[j].ItemID;
								jsonjob.equips[j].exp = job.Equips[j].Exp;
							}

							if (job.LearnAbilitys != null && job.LearnAbilitys.Count > 0)
							{
								jsonjob.abils = new Json_Ability[job.LearnAbilitys.Count];

								for (int j = 0; j < job.LearnAbilitys.Count; j++)
								{
									jsonjob.abils[j] = new Json_Ability();
									jsonjob.abils[j].iid = job.LearnAbilitys[j].UniqueID;
									jsonjob.abils[j].iname = job.LearnAbilitys[j].Param.iname;
									jsonjob.abils[j].exp = job.LearnAbilitys[j].Exp;
								}
							}

							// A null artifact slot is skipped and leaves a null entry, so array
							// indices stay aligned with the job's artifact slots.
							if (job.ArtifactDatas != null)
							{
								jsonjob.artis = new Json_Artifact[job.ArtifactDatas.Length];
								for (int j = 0; j < job.ArtifactDatas.Length; j++)
								{
									if (job.ArtifactDatas[j] == null)
									{
										continue;
									}

									jsonjob.artis[j] = new Json_Artifact();
									jsonjob.artis[j].iid = job.ArtifactDatas[j].UniqueID;									
									jsonjob.artis[j].iname = job.ArtifactDatas[j].ArtifactParam.iname;
									jsonjob.artis[j].exp = job.ArtifactDatas[j].Exp;
									jsonjob.artis[j].rare = (int)job.ArtifactDatas[j].Rarity;
									jsonjob.artis[j].okini = job.ArtifactDatas[j].IsFavorite ? 1 : 0;
								}
							}

							if (string.IsNullOrEmpty(job.SelectedSkin) == false)
							{
								jsonjob.cur_skin = job.SelectedSkin;
							}

							jsonjob.select = new Json_JobSelectable();
							jsonjob.select.abils = new long[job.AbilitySlots.Length];
							for (int j = 0; j < jsonjob.select.abils.Length; j++)
							{
								jsonjob.select.abils[j] = job.AbilitySlots[j];
							}
							friend.jobs[i] = jsonjob;
						}
					}
					jsonBtl.btlinfo.help.unit = friend;
				}

				// Locally built data carries no key and a zero seed.
				jsonBtl.btlinfo.key = null;
				jsonBtl.btlinfo.seed = 0;
			}


			// multiplay: determine unit and unit's playerIndex
			int myPlayerIndex = 0;
			UnitData[] units = null;
			int[] ownerPlayerIndex = null;
			MyPhoton pt = PunMonoSingleton<MyPhoton>.Instance;
			if (pt.IsMultiPlay)
			{
				myPlayerIndex = pt.MyPlayerIndex;

				MyPhoton.MyRoom r = pt.GetCurrentRoom();
				JSON_MyPhotonRoomParam rp = (r == null) ? null : JSON_MyPhotonRoomParam.Parse(r.json);
				List<JSON_MyPhotonPlayerParam> startedPlayers = pt.GetMyPlayersStarted();
				// Arrays are sized to the quest's total unit count, and each started player takes
				// a consecutive block of IDs the size of its slot count. For example, with player
				// A at 2 slots then player B at 3, A gets IDs 0-1, B gets 2-4, and B's slot 1
				// becomes ID 3. Slot IDs outside a player's block are dropped, and without a room
				// parameter every block is empty.
				int partyUnitNum = JSON_MyPhotonRoomParam.GetTotalUnitNum(quest);
				units = new UnitData[partyUnitNum];
				ownerPlayerIndex = new int[partyUnitNum];
				int unitIDBaseNext = 0;
				foreach (JSON_MyPhotonPlayerParam startedPlayer in startedPlayers)
				{
					int unitSlotNum = (rp == null) ? 0 : rp.GetUnitSlotNum(startedPlayer.playerIndex);
					int unitIDBase = unitIDBaseNext;
					unitIDBaseNext += unitSlotNum;
					foreach (JSON_MyPhotonPlayerParam.UnitDataElem elem in startedPlayer.units)
					{
						if (elem.slotID < 0 || elem.slotID >= unitSlotNum)
						{
							continue;
						}
						int unitID = unitIDBase + elem.slotID;
						units[unitID] = elem.unit;
						ownerPlayerIndex[unitID] = startedPlayer.playerIndex;
					}
				}
				// The seed is the sum of the room JSON's character codes, so "{}" gives 123 + 125
				// = 248 and every client reading the same room JSON gets the same seed.
				jsonBtl.btlinfo.seed = 0; // use room's json as seed
				MyPhoton.MyRoom room = pt.GetCurrentRoom();
				if (room != null && !string.IsNullOrEmpty(room.json))
				{
					string roomJson = room.json;
					for (int i = 0; i < roomJson.Length; i++)
					{
						char c = roomJson[i];
						jsonBtl.btlinfo.seed += c;
					}
				}
			}


			// Quest assets are downloaded only when asset bundles are enabled and the asset
			// revision is positive.
			if (GameUtility.Config_UseAssetBundles.Value && AssetManager.AssetRevision > 0)
			{
				yield return StartCoroutine(DownloadQuestAsync(quest));
			}

			// Scenario quests set only the battle ID and skip navigation, auto-play and
			// deserialization.
			if (quest.IsScenario)
			{
				Battle.SetBattleID(jsonBtl.btlid);
				GotoState<State_Start>();
				yield break;
			}

			// The navigation prefab is instantiated only once, and its tutorial triggers are
			// gathered from the instance.
			if (mNavigation == null && string.IsNullOrEmpty(quest.navigation) == false)
			{
				GameObject asset_nav = AssetManager.Load<GameObject>(AssetPath.Navigation(quest));
				mNavigation = GameObject.Instantiate(asset_nav) as GameObject;
				mTutorialTriggers = mNavigation.GetComponents<FlowNode_TutorialTrigger>();
			}
			
			// Auto battle follows the user setting only where the quest allows it; arena quests
			// instead keep the device awake and hand the quest ID and data to the battle core.
			if (mCurrentQuest.CheckAllowedAutoBattle())
			{
				mBattle.RequestAutoBattle = GameUtility.Config_UseAutoPlay.Value;
				if (GameUtility.Config_UseAutoPlay.Value)
				{
					GameUtility.SetNeverSleep();
				}
			}
			else if (IsPlayingArenaQuest)
			{
				GameUtility.SetNeverSleep();
				mBattle.ArenaKeepQuestData(questID, jsonBtl);
			}
			
			// On failure the error is logged and the coroutine ends without a state change.
			if (mBattle.Deserialize(questID, jsonBtl, myPlayerIndex, units, ownerPlayerIndex, false) == false)
			{
				DebugUtility.LogError("BattleCore::Deserialize Failed");
				yield break;
			}

			// Multiplayer objects are created only after deserialization succeeds.
			if (pt.IsMultiPlay)
			{
				CreateMultiPlayer();
			}

			SetupGoodJob();
			GotoState<State_Start>();
		}

		public void PlayBGM()
		{
			MySound sound = MonoSingleton<MySound>.Instance;
			sound.PlayBGM(mBattle.CurrentMap.BGMName, null);
		}

		/// <summary>
		/// Passing a null name to PlayBGM stops the music.
		/// </summary>
		public void StopBGM()
		{
			MySound sound = MonoSingleton<MySound>.Instance;
			sound.PlayBGM(null, null);
		}

		/// <summary>
		/// Stops the music when the current map has no BGM name and plays it otherwise.
		/// </summary>
		private void UpdateBGM()
		{
			if (string.IsNullOrEmpty(mBattle.CurrentMap.BGMName))
			{
				StopBGM();
				return;
			}

			PlayBGM();
		}

		/// <summary>
		/// Once the quest-start state is entered, retiring no longer reverts the quest to New.
		/// </summary>
		private void GotoQuestStart()
		{
			mRevertQuestNewIfRetire = false;
			GotoState_WaitSignal<State_QuestStartV2>();
		}

		/// <summary>
		/// Heights are sampled at cell centers, so cell (2,3) is sampled at (2.5,3.5).
		/// </summary>
		private void CalcGridHeights()
		{
			mHeightMap = new GridMap<float>(mBattle.CurrentMap.Width, mBattle.CurrentMap.Height);

			for (int y = 0; y < mBattle.CurrentMap.Height; y++)
			{
				for (int x = 0; x < mBattle.CurrentMap.Width; x++)
				{
					mHeightMap.set(x, y, CalcHeight(x + 0.5f, y + 0.5f));
				}
			}
		}

		/// <summary>
		/// mMapReady is cleared before the coroutine starts, and LoadMapAsync sets it only at its
		/// very end, so callers can poll it.
		/// </summary>
		private void BeginLoadMapAsync()
		{
			mMapReady = false;
			StartCoroutine(LoadMapAsync());
		}

		/// <summary>
		/// Any previous map root is destroyed first so that only one map instance exists.
		/// </summary>
		private IEnumerator LoadMapAsync()
		{
			BattleMap currentMap = Battle.CurrentMap;
			if (mTacticsSceneRoot != null)
			{
				Object.Destroy(mTacticsSceneRoot.gameObject);
				mTacticsSceneRoot = null;
			}

			GameObject prefab = AssetManager.Load<GameObject>(AssetPath.TacticsMap(currentMap.MapID));
			GameObject instance = GameObject.Instantiate(prefab) as GameObject;
			mTacticsSceneRoot = instance.GetComponent<TacticsSceneRoot>();
			mCameraController = instance.GetComponent<TacticsCameraController>();

			// Grid lines are disabled only after the battle core reports all loads done.
			while (Battle.AllLoaded == false)
			{
				yield return new WaitForEndOfFrame();
			}

			if (mTacticsSceneRoot != null)
			{
				mTacticsSceneRoot.DisableGridLines();
			}


			// Preloading unloads the filtered assets, waits for the preload ID list and then for
			// the downloader to go idle, and loads an entry only if it is cached and its file
			// exists.
			if (EnableRequiredAssetsPreloading)
			{
				GameParameter.UnloadAllAssetsFilterByCategory(EUnitDirection.North);

				if (AssetManager.Loader is AssetBundleSceneLoader)
				{
					while (Battle.ArgPreloadingUnitIDs == null)
					{
						yield return new WaitForEndOfFrame();
					}

					string[] paths = Battle.ArgPreloadingUnitIDs;

					yield return new WaitUntil(() => AssetDownloader.isDownloading == false);

					foreach (string item in paths)
					{
						string assetPath = AssetDownloadCache.CachePath + item;
						if (AssetDownloadCache.HasCache(item) && System.IO.File.Exists(assetPath))
						{
							AssetManager.Load<GameObject>(assetPath);
						}
					}

					paths = null;
				}
			}

			CalcGridHeights();
			// The root is placed at half the center of the far-corner cell; on a 10x8 map that is
			// CalcGridCenter(9,7) * 0.5.
			Vector3 mapCenter = CalcGridCenter(mBattle.CurrentMap.Width - 1, mBattle.CurrentMap.Height - 1) * 0.5f;
			mTacticsSceneRoot.transform.position = mapCenter;
			mTacticsSceneRoot.ResetGridLine();
			mTacticsSceneRoot.RetrieveAllRends();
			mTacticsSceneRoot.SkyboxCubeMapLightingBlend = 0;
			mTacticsSceneRoot.CurrentSkyboxMode = TacticsSceneRoot.SkyboxMode.Day;

			// Each controller waits for its own load, then is snapped to its grid cell and
			// reparented under the actor root while keeping its world position.
			foreach (TacticsUnitController unitController in mTacticsUnits)
			{
				if (unitController == null)
				{
					continue;
				}

				while (unitController.IsLoading)
				{
					yield return new WaitForEndOfFrame();
				}

				ResetUnitPosition(unitController);
				unitController.transform.SetParent(mTacticsSceneRoot.ActorRoot.transform, true);
                unitController.AssignDependentResource();
			}

			// Parented with worldPositionStays false, so the navigation object takes its local
			// transform under the navigation root.
			if (mNavigation != null && mTacticsSceneRoot.NavigationRoot != null)
			{
				mNavigation.transform.SetParent(mTacticsSceneRoot.NavigationRoot.transform, false);
			}

			if (mCanvas != null)
			{
				mCanvas.sortingLayerName = TacticsSceneRoot.LAYER_NAME_ACTOR;
				mCanvas.sortingOrder = 0;
			}

			// The menu mask's material stencil is set to the scene's menu reference so it masks
			// against the map's stencil setup.
			if (mMenuMask != null)
			{
				CanvasRenderer component = mMenuMask.GetComponent<CanvasRenderer>();
				if (component != null)
				{
					Material material = component.GetMaterial();
					if (material != null)
					{
						material.SetFloat("_Stencil", (float)TacticsSceneRoot.STENCIL_REF_MENU);
					}
				}
				mMenuMask.sortingLayerName = TacticsSceneRoot.LAYER_NAME_NAVI;
				mMenuMask.sortingOrder = 0;
			}

			UpdateBGM();

			// Waits for every unit and every pending asset load to finish before the loading fade
			// runs.
			while (IsUnitLoading)
			{
				yield return new WaitForEndOfFrame();
			}

			while (AssetManager.IsLoadingAssets)
			{
				yield return new WaitForEndOfFrame();
			}

			yield return StartCoroutine(FadeManager.Instance.Loading());

			// Both branches end by setting mMapReady and closing any splash screen; an auto retry
			// first waits for requestAutoRetry, and otherwise local player data is committed
			// first.
			System.Action finishMapAsync = () =>
			{
				mMapReady = true;
				if (mSplashScreen != null)
				{
					mSplashScreen.Close();
					mSplashScreen = null;
				}
			};
			if (mIsAutoRetry)
			{
				yield return StartCoroutine(requestAutoRetry());
				finishMapAsync.Invoke();
			}
			else
			{
				GlobalVars.CommitLocalPlayerData();
				finishMapAsync.Invoke();
			}
		}

		/// <summary>
		/// True as soon as any controller in mTacticsUnits is still loading.
		/// </summary>
		private bool IsUnitLoading
		{
			get
			{
				for (int i = 0; i < mTacticsUnits.Count; i++)
				{
					if (mTacticsUnits[i].IsLoading)
					{
						return true;
					}
				}
				return false;
			}
		}

		/// <summary>
		/// Moves a controller to the center of its unit's grid cell and resets its rotation.
		/// </summary>
		private void ResetUnitPosition(TacticsUnitController controller)
		{
			Vector3 position = CalcGridCenter(mBattle.GetUnitGridPosition(controller.Unit));
			controller.transform.position = position;
			controller.ResetRotation();
		}

		/// <summary>
		/// Arena replays skip the suspend and MapStart paths entirely.
		/// </summary>
		private void GotoMapStart()
		{
			ArenaActionCountEnable(IsPlayingArenaQuest);
			
			if (IsPlayingArenaQuest)
			{
				// アリーナを再生したときはデータが初回ロード時から最新になっているのでロードし直さない
				GotoState<State_ArenaCalc>();
				return;
			}

			// リスタート情報があるなら、レジュームで開始
			if (Battle.CheckEnableSuspendStart() && Battle.LoadSuspendData())
			{
				if (!Battle.SuspendStart())
				{
					return;
				}
			}
			else
			{
				Battle.MapStart();
			}

			bool winTurnsEnabled = false;
			bool loseUTurnsEnabled = false;
			int remWinTurns = 0;
			int remTurns = 0;
			BattleMap currentMap = Battle.CurrentMap;
			if (currentMap != null)
			{
				winTurnsEnabled = Battle.CheckEnableRemainingActionCount(currentMap.WinMonitorCondition);
				remWinTurns = Battle.GetRemainingActionCount(currentMap.WinMonitorCondition);
				loseUTurnsEnabled = Battle.CheckEnableRemainingActionCount(currentMap.LoseMonitorCondition);
				remTurns = Battle.GetRemainingActionCount(currentMap.LoseMonitorCondition);

				// A remaining count of -1 turns off that counter's display, and both counts are
				// then passed on as unsigned values.
				if (remWinTurns == -1)
					winTurnsEnabled = false;
				if (remTurns == -1)
					loseUTurnsEnabled = false;
			}
			RemainingActionCountEnable(winTurnsEnabled, loseUTurnsEnabled);
			RemainingActionCountSet((uint)remWinTurns, (uint)remTurns);

			GotoState<State_LoadMapV2>();
		}

		/// <summary>
		/// Picks the unit whose on-screen position lies within a radius of half the screen width
		/// per map column; for example, 1280 pixels over 10 columns gives 64 pixels. Among the
		/// hits, the smallest screen depth, which is nearest the camera, wins, and null is returned
		/// when nothing is in range.
		/// </summary>
		private Unit RayPickUnit(Vector2 pos)
		{
			Camera camera = Camera.main;
			Vector3 cameraPosition = camera.transform.position;
			float picRadius = UnityEngine.Screen.width / mBattle.CurrentMap.Width * 0.5f;
			Unit unit = null;
			float z = float.MaxValue;
			for (int j = 0; j < mBattle.Units.Count; j++)
			{
				Unit battleUnit = mBattle.Units[j];
				TacticsUnitController controller = FindUnitController(battleUnit);
				if (controller == null)
				{
					continue;
				}
				Vector3 p = GameUtility.DeformPosition(controller.transform.position, cameraPosition.z);
				Vector3 screenPos = camera.WorldToScreenPoint(p);
				Vector2 d = pos;
				d.x -= screenPos.x;
				d.y -= screenPos.y;
				if (d.magnitude <= picRadius && screenPos.z < z)
				{
					unit = battleUnit;
					z = screenPos.z;
				}
			}
			return unit;
		}

		private void ShowUnitCursor(Unit unit)
		{
			if (unit == null)
			{
				return;
			}

			GameSettings settings = GameSettings.Instance;

			// Player-side units get the player color, and every other side gets the enemy color.
			ShowUnitCursor(unit, unit.Side == EUnitSide.Player ? settings.Colors.Player : settings.Colors.Enemy);
		}

		private void ShowUnitCursor(Unit unit, Color color)
		{
			if (unit == null)
			{
				return;
			}

			TacticsUnitController controller = FindUnitController(unit);
			if (controller == null)
			{
				return;
			}

			controller.ShowCursor(UnitCursor, color);
		}

		private void HideUnitCursor(Unit unit)
		{
			if (unit == null)
			{
				return;
			}

			TacticsUnitController controller = FindUnitController(unit);
			if (controller == null)
			{
				return;
			}

			controller.HideCursor(false);
		}

		private void HideUnitCursors(bool immediate)
		{
			// Hides every controller's cursor, walking the list from its end.
			for (int i = mTacticsUnits.Count - 1; i >= 0; i--)
			{
				mTacticsUnits[i].HideCursor(immediate);
			}
		}

		/// <summary>
		/// Force-closes target windows, detaches the selection callbacks from the command, item and
		/// skill windows, and resets HP gauges to normal. It then clears all input callbacks,
		/// markers and grid layers.
		/// </summary>
		private void CloseBattleUI()
		{
			if (mBattleUI != null)
			{
				mBattleUI.OnInputTimeLimit();
				if (mBattleUI.TargetMain != null)
				{
					mBattleUI.TargetMain.ForceClose();
				}
				if (mBattleUI.TargetSub != null)
				{
					mBattleUI.TargetSub.ForceClose();
				}
                if (mBattleUI.TargetObjectSub != null)
                {
                    mBattleUI.TargetObjectSub.ForceClose();
                }
				if (mBattleUI.CommandWindow != null)
				{
					mBattleUI.CommandWindow.OnCommandSelect = null;
				}
				if (mBattleUI.ItemWindow != null)
				{
					mBattleUI.ItemWindow.OnSelectItem = null;
				}
				if (mBattleUI.SkillWindow != null)
				{
					mBattleUI.SkillWindow.OnSelectSkill = null;
				}
				if (mSkillTargetWindow != null)
				{
					mSkillTargetWindow.ForceHide();
				}

				if (mTacticsUnits != null)
				{
					for (int i = 0; i < mTacticsUnits.Count; i++)
					{
						if (mTacticsUnits[i] == null)
						{
							continue;
						}
						mTacticsUnits[i].SetHPGaugeMode(TacticsUnitController.HPGaugeModes.Normal, null, null);
					}
				}
			}
			mOnUnitFocus = null;
			mOnUnitClick = null;
			mOnRequestStateChange = null;
			mOnGridClick = null;
			mOnScreenClick = null;


			HideUnitMarkers(false);

			HideGrid(); // 開始直後にスキルのガイドが残らないように

			if(mCloseBattleUIWindow != null)
			{
				mCloseBattleUIWindow.CloseAll();
			}
		}

		/// <summary>
		/// Marks only the cells on the unit's own row and column, from 1 to range steps away. For
		/// example, a unit at (3,3) with range 2 marks (1,3), (2,3), (4,3), (5,3), (3,1), (3,2),
		/// (3,4) and (3,5). A non-zero difffloor also drops cells whose height differs by more than
		/// that amount.
		/// </summary>
		private void HighlightTargetGrid(Unit current, int range, int difffloor)
		{
			if (range <= 0)
			{
				return;
			}
			BattleMap map = mBattle.CurrentMap;
			Grid base_grid = map[current.x, current.y];
			GridMap<bool> grids = new GridMap<bool>(map.Width, map.Height);
			for (int y = 0; y < grids.h; y++)
			{
				for (int x = 0; x < grids.w; x++)
				{
					// 十字状に上下左右のみON
					if (x != current.x && y != current.y)
					{
						continue;
					}

					int dist = Mathf.Max(Mathf.Abs(x - current.x), Mathf.Abs(y - current.y));
					if (dist <= 0 || dist > range)
					{
						continue;
					}

					if (difffloor != 0) 
					{
						Grid g = map[x, y];
						if (g == null)
						{
							continue;
						}

						int difference = Mathf.Abs(base_grid.height - g.height);
						if (difference > difffloor)
						{
							continue;
						}
					}

					grids.set(x, y, true);
				}
			}
			mTacticsSceneRoot.ShowGridLayer(0, grids, GameSettings.Instance.Colors.AttackArea, false);
		}

		private void GotoInputMovement()
		{
			mBattleUI.OnInputMoveStart();
			GotoState_WaitSignal<State_MapMoveSelect_Stick>();
		}

		/// <summary>
		/// Scores each candidate as dot - 1 - distance, so a target straight ahead at distance 1
		/// scores -1 and one directly behind scores -3. Walking from the end, a tie keeps the unit
		/// found first. The command-result check runs only for a unit that beats the current best,
		/// and it must hit at least one target. The position comes from the controller, not from
		/// the unit's recorded cell.
		/// </summary>
		private Unit FindTarget(Unit current, SkillData skill, GridMap<bool> map, EUnitSide targetSide)
		{
			TacticsUnitController controller = FindUnitController(current);
			IntVector2 currentPosition = CalcCoord(controller.CenterPosition);
			Vector3 forward = controller.transform.forward;
			Vector2 dir = new Vector2(forward.x, forward.z);
			float maxValue = float.MinValue;
			Unit unit = null;
			for (int i = mBattle.Units.Count - 1; i >= 0; i--)
			{
				Unit x = mBattle.Units[i];
				if (x.IsDead || !x.IsEntry || x.IsSub)
				{
					continue;
				}

				if (x.Side != targetSide || !map.isValid(x.x, x.y) || !map.get(x.x, x.y))
				{
					continue;
				}

				int targetX = x.x;
				int targetY = x.y;
				Vector2 toTarget = new Vector2((float)(targetX - current.x), (float)(targetY - current.y));
				float magnitude = toTarget.magnitude;
				toTarget.Normalize();
				float dot = Vector2.Dot(dir, toTarget);
				float score = dot - 1f - magnitude;
				if (maxValue >= score)
				{
					continue;
				}
				CommandResult result = mBattle.GetCommandResult(current, currentPosition.x, currentPosition.y, x.x, x.y, skill);
				if (result == null || result.targets == null || result.targets.Count <= 0)
				{
					continue;
				}
				unit = x;
				maxValue = score;
			}
			return unit;
		}

		/// <summary>
		/// The unit's coordinates are temporarily set to the controller's cell so the AI target
		/// list is computed from where the model stands, then restored. Scoring matches FindTarget,
		/// except the self is skipped and a tie keeps the earlier list entry.
		/// </summary>
		private void GotoSelectAttackTarget()
		{
			Unit current = mBattle.CurrentUnit;
			TacticsUnitController controller = FindUnitController(current);
			IntVector2 currentPosition = CalcCoord(controller.CenterPosition);
			SkillData attackSkill = mBattle.CurrentUnit.GetAttackSkill();

			int currentX = current.x;
			int currentY = current.y;
			current.x = currentPosition.x;
			current.y = currentPosition.y;
			List<Unit> targets = mBattle.CreateAttackTargetsAI(current, attackSkill, false);

			Vector3 forward = controller.transform.forward;
			Vector2 dir = new Vector2(forward.x, forward.z);
			float maxValue = float.MinValue;
			Unit unit = null;
			for (int i = 0; i < targets.Count; i++)
			{
				if (current == targets[i])
				{
					continue;
				}

				int targetX = targets[i].x;
				int targetY = targets[i].y;
				Vector2 toTarget = new Vector2((float)(targetX - current.x), (float)(targetY - current.y));
				float magnitude = toTarget.magnitude;
				toTarget.Normalize();
				float dot = Vector2.Dot(dir, toTarget);
				float score = dot - 1f - magnitude;
				if (maxValue < score)
				{
					unit = targets[i];
					maxValue = score;
				}
			}

			current.x = currentX;
			current.y = currentY;

			GotoSelectTarget(attackSkill, delegate ()
			{
				GotoMapCommand();
			}, OnSelectAttackTarget, unit, true);
		}

		/// <summary>
		/// Runs only for a unit that has not moved yet. On a new cell, test mode just reports
		/// whether the move is allowed; otherwise the move is made and the grid and move-end inputs
		/// are sent. On the same cell, only the facing is updated. Returns true when there is
		/// nothing to do.
		/// </summary>
		private bool ApplyUnitMovement(bool test = false)
		{
			Unit current = mBattle.CurrentUnit;
			TacticsUnitController controller = FindUnitController(current);
			if (controller != null && !current.IsUnitFlag(EUnitFlag.Moved))
			{
				IntVector2 currentPosition = CalcCoord(controller.CenterPosition);
				EUnitDirection dir = controller.CalcUnitDirectionFromRotation();
				if (current.x != currentPosition.x || current.y != currentPosition.y)
				{
					Grid grid = mBattle.CurrentMap[currentPosition.x, currentPosition.y];
					if (test)
					{
						return mBattle.CheckMove(current, grid);
					}
					if (!Battle.Move(Battle.CurrentUnit, grid, dir, true, false))
					{
						DebugUtility.LogError("移動に失敗");
						return false;
					}
					SendInputGridXY(Battle.CurrentUnit, currentPosition.x, currentPosition.y, current.Direction);
					SendInputMoveEnd(Battle.CurrentUnit, false);
				}
				else if (current.Direction != dir)
				{
					Battle.CurrentUnit.Direction = dir;
				}
			}
			return true;
		}

		/// <summary>
		/// In multiplay the attack entry is sent before the skill is used locally; if movement
		/// fails, no skill is used and the state stays as it is.
		/// </summary>
		private void OnSelectAttackTarget(int x, int y, SkillData skill, bool bUnitLockTarget)
		{
			HideAllHPGauges();
			HideAllUnitOwnerIndex();

			Unit u = mBattle.CurrentUnit;
			if (ApplyUnitMovement())
			{
				if (Battle.IsMultiPlay)
				{
					SendInputEntryBattle(EBattleCommand.Attack, Battle.CurrentUnit, mSelectedTarget, null, null, x, y, bUnitLockTarget);
				}

				if (!Battle.UseSkill(u, x, y, skill, bUnitLockTarget))
				{
					DebugUtility.LogError("failed use skill. Unit:" + u.UnitName + ", x:" + x + ", y:" + y + ", skill:" + u.GetAttackSkill());
					return;
				}
				GotoState<State_WaitForLog>();
			}
		}

		/// <summary>
		/// Counts the cells with a value of zero or more; negative values mark cells that cannot be
		/// reached.
		/// </summary>
		private int CountAccessibleGrids(GridMap<int> grids)
		{
			int count = 0;
			for (int i = 0; i < grids.h; i++)
			{
				for (int j = 0; j < grids.w; j++)
				{
					if (grids.get(j, i) >= 0)
					{
						count++;
					}
				}
			}
			return count;
		}

		/// <summary>
		/// Returns the current unit's controller to its recorded cell without touching its
		/// rotation.
		/// </summary>
		private void ResetUnitPosition()
		{
			Unit current = mBattle.CurrentUnit;
			TacticsUnitController controller = FindUnitController(current);
			if (controller != null)
			{
				Grid gridPosition = mBattle.GetUnitGridPosition(current);
				controller.transform.position = CalcGridCenter(gridPosition);
			}
		}

		/// <summary>
		/// Converts the map's grid path to world cell centers, or returns null when no path is
		/// found.
		/// </summary>
		private Vector3[] FindPath(int startX, int startY, int goalX, int goalY, int disableHeight, GridMap<int> walkableField)
		{
			Grid[] path = mBattle.CurrentMap.FindPath(startX, startY, goalX, goalY, disableHeight, walkableField);
			if (path == null)
			{
				return null;
			}
			Vector3[] positions = new Vector3[path.Length];
			for (int i = 0; i < positions.Length; i++)
			{
				positions[i] = CalcGridCenter(path[i]);
			}
			return positions;
		}
		
		private void HideGrid()
		{
			if (mTacticsSceneRoot != null)
			{
				mTacticsSceneRoot.HideGridLayers();
			}
		}

		/// <summary>
		/// Only the z component is shifted, by the scene root's z.
		/// </summary>
		private Vector3 AdjustPositionToCurrentScene(Vector3 pos)
		{
			pos.z += mTacticsSceneRoot.transform.position.z;
			return pos;
		}

		private void ShowUnitCursorOnCurrent()
		{
			Unit current = mBattle.CurrentUnit;
			TacticsUnitController controller = FindUnitController(current);
			if (controller.HasCursor)
			{
				return;
			}
			ShowUnitCursor(current);
		}

		/// <summary>
		/// The move map is cloned while the unit's coordinates are its start cell, and the real
		/// coordinates are then restored.
		/// </summary>
		private GridMap<int> CreateCurrentAccessMap()
		{
			Unit current = mBattle.CurrentUnit;
			int x = current.x;
			int y = current.y;
			current.x = current.startX;
			current.y = current.startY;
			GridMap<int> result = mBattle.MoveMap.clone();
			current.x = x;
			current.y = y;
			return result;
		}

		/// <summary>
		/// Every accessible cell of accessMap is overwritten with 0, so the caller's map is
		/// changed; the unit's start cell gets the start color and the others get the walkable
		/// color.
		/// </summary>
		private void ShowWalkableGrids(GridMap<int> accessMap, int layerIndex)
		{
			GridMap<Color32> grids = new GridMap<Color32>(accessMap.w, accessMap.h);
			GameSettings settings = GameSettings.Instance;
			for (int i = 0; i < accessMap.w; i++)
			{
				for (int j = 0; j < accessMap.h; j++)
				{
					if (accessMap.get(i, j) >= 0)
					{
						accessMap.set(i, j, 0);
						if (mCurrentUnitStartX == i && mCurrentUnitStartY == j)
						{
							grids.set(i, j, settings.Colors.StartGrid);
						}
						else
						{
							grids.set(i, j, settings.Colors.WalkableArea);
						}
					}
				}
			}
			mTacticsSceneRoot.ShowGridLayer(layerIndex, grids, false);
		}

		/// <summary>
		/// One kill per death is credited to the player, only for enemies and only outside
		/// tutorials.
		/// </summary>
		private void OnUnitDeath(Unit unit)
		{
			if (unit.Side == EUnitSide.Enemy && mCurrentQuest.type != QuestTypes.Tutorial)
			{
				GameManager instance = GameManager.Instance;
				instance.Player.OnEnemyKill(unit.UnitParam.iname, 1);
			}
		}

		/// <summary>
		/// The top log is cast to a map event. Treasure and gem events switch to the pickup state
		/// and leave the log in place; any other event removes the log and returns false.
		/// </summary>
		private bool ConditionalGotoGimmickState()
		{
			LogMapEvent logMapEvent = (LogMapEvent)mBattle.Logs.Peek;
			switch (logMapEvent.target.EventTrigger.EventType)
			{
			case EEventType.Treasure:
			case EEventType.Gem:
				GotoState<State_PickupGimmick>();
				return true;
			default:
				RemoveLog();
				return false;
			}
		}

		/// <summary>
		/// Any remaining logs go back to log processing; otherwise control returns to the map
		/// command.
		/// </summary>
		private void FinishGimmickState()
		{
			if (mBattle.Logs.Num > 0)
			{
				GotoState<State_WaitForLog>();
			}
			else
			{
				GotoMapCommand();
			}
		}

		private void AddGoldCount(int num)
		{
			GoldCount += num;
		}

		private void AddTreasureCount(int num)
		{
			TreasureCount += num;
		}

        /// <summary>
        /// Copies mUnitsInBattle into a new array.
        /// </summary>
        public TacticsUnitController[] GetActiveUnits()
        {
            return mUnitsInBattle.ToArray();
        }

        /// <summary>
        /// Linear search by reference; returns null when no controller holds the unit.
        /// </summary>
        public TacticsUnitController FindUnitController(Unit unit)
		{
			for (int i = 0; i < mTacticsUnits.Count; i++)
			{
				if (mTacticsUnits[i].Unit == unit)
				{
					return mTacticsUnits[i];
				}
			}
			return null;
		}

		/// <summary>
		/// A unit that cannot jump waits immediately. A non-auto multiplay unit past the entry time
		/// limit goes to AI or waits, depending on the disconnect setting. Otherwise rotation is
		/// re-enabled, and an on-grid gimmick fires once before normal command selection.
		/// </summary>
		private void GotoMapCommand()
		{
			Unit current = mBattle.CurrentUnit;
			TacticsUnitController controller = FindUnitController(current);
			if (controller != null && controller.IsJumpCant())
			{
				mBattle.CommandWait();
				GotoState_WaitSignal<State_WaitForLog>();
				return;
			}

			Battle.NotifyMapCommand();
			if (Battle.IsMultiPlay && !Battle.IsUnitAuto(current) && Battle.EntryBattleMultiPlayTimeUp)
			{
				if (Battle.MultiPlayDisconnectAutoBattle)
				{
					GotoState_WaitSignal<State_MapCommandAI>();
				}
				else
				{
					mBattle.CommandWait();
					GotoState_WaitSignal<State_WaitForLog>();
				}
				return;
			}

			for (int i = 0; i < mTacticsUnits.Count; i++)
			{
				mTacticsUnits[i].AutoUpdateRotation = true;
			}
			if (current.IsControl && mAutoActivateGimmick && !current.IsUnitFlag(EUnitFlag.Action) && mBattle.CheckGridEventTrigger(current, EEventTrigger.ExecuteOnGrid))
			{
				// Cleared before entering the event state so the gimmick runs only once until the
				// flag is set again.
				mAutoActivateGimmick = false;
				GotoState_WaitSignal<State_SelectGridEventV2>();
				return;
			}
			if (!Battle.IsUnitAuto(current))
			{
				bool canMove = current.IsEnableMoveCondition(false);
				bool canAct = current.IsEnableActionCondition();
				if (canMove || canAct)
				{
					// Units owned by another player wait on the multiplay state instead of opening
					// local command input.
					if (Battle.IsMultiPlay && current.OwnerPlayerIndex != Battle.MyPlayerIndex)
					{
						GotoState_WaitSignal<State_MapCommandMultiPlay>();
					}
					else
					{
						RefreshMapCommands();
						mBattleUI.OnCommandSelectStart();
						GotoState_WaitSignal<State_MapCommandV2>();
					}
				}
				else if (current.IsEnableSelectDirectionCondition())
				{
					if (Battle.IsMultiPlay && current.OwnerPlayerIndex != Battle.MyPlayerIndex)
					{
						GotoState_WaitSignal<State_MapCommandMultiPlay>();
					}
					else
					{
						mBattleUI.OnInputDirectionStart();
						// Direction-only input hides the cancel button, since there is no earlier
						// step to return to.
						mBattleUI.CommandWindow.CancelButton.SetActive(false);
						GotoState_WaitSignal<State_InputDirection>();
					}
				}
				else
				{
					mBattle.CommandWait();
					GotoState_WaitSignal<State_WaitForLog>();
				}
			}
			else
			{
				GotoState_WaitSignal<State_MapCommandAI>();
			}
		}

		/// <summary>
		/// The UI is notified of quest and map end before multiplayer is torn down.
		/// </summary>
		private void GotoMapEnd()
		{
			if (mBattleUI != null)
			{
				mBattleUI.OnQuestEnd();
				mBattleUI.OnMapEnd();
			}
			if (mBattleUI_MultiPlay != null)
			{
				mBattleUI_MultiPlay.OnMapEnd();
			}
			EndMultiPlayer();
			GotoState_WaitSignal<State_MapEndV2>();
		}

		/// <summary>
		/// On a win with an event script, a sequence from OnQuestWin plays before the pre-result
		/// state; otherwise the pre-result state is entered directly.
		/// </summary>
		private void TriggerWinEvent()
		{
			QuestResult questResult = Battle.GetQuestResult();
			if (questResult == QuestResult.Win && mEventScript != null)
			{
				mEventSequence = mEventScript.OnQuestWin();
				if (mEventSequence != null)
				{
					GotoState<State_WaitEvent<State_PreQuestResult>>();
					return;
				}
			}
			GotoState<State_PreQuestResult>();
		}
	}
}
