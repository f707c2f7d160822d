/*
 * Nested states of the battle scene's state machine run from the end of map loading through each
 * unit's turn start, command input, item choice and target selection. Control passes by GotoState
 * or GotoState_WaitSignal: loading waits for multiplayer sync and a fade, optional script
 * sequences run through State_WaitEvent or State_WaitFade, and each unit turn goes PreUnitStart,
 * then UnitStartV2, then WaitForLog. The states share data through SceneBattle fields such as
 * mEventSequence, mUpdateCameraPosition, mMoveInput and mTargetSelectorParam, so a state that sets
 * one of these expects a later state to read or clear it. Callbacks hooked up in a Begin are
 * unhooked in the matching End.
 */
namespace SRPG
{
	using System;
	using System.Collections.Generic;
	using UnityEngine;
	using UnityEngine.UI;

	public partial class SceneBattle : Scene
	{
		private partial class State_LoadMapV2 : State<SceneBattle>
		{
			/// <summary>
			/// Polled each frame. The guarded block below runs once, because mReady is set inside
			/// it. After that, each frame only waits for the fade to end before it picks the event
			/// path or the plain fade-in path.
			/// </summary>
			public override void Update(SceneBattle self)
			{
				// Nothing happens while the camera is moving, the map is not ready or the progress
				// window has to stay up.
				if (self.IsCameraMoving || !self.mMapReady || ProgressWindow.ShouldKeepVisible)
				{
					return;
				}

				if (!this.mReady)
				{
					if (self.Battle.IsMultiPlay)
					{
						// SendFinishLoad is retried every frame until it returns true. A lost
						// Photon connection also marks the load finished, so a disconnected client
						// does not retry forever.
						if (!self.Battle.FinishLoad)
						{
							MyPhoton instance = PunMonoSingleton<MyPhoton>.Instance;
							self.Battle.FinishLoad = self.SendFinishLoad();
							if (!instance.IsConnected())
							{
								self.Battle.FinishLoad = true;
							}
						}
						// Multiplayer clients stay here until SyncStart is set, so no client
						// leaves the loading screen before the others.
						if (!self.Battle.SyncStart)
						{
							return;
						}
					}
					// mReady is set before FadeOut so that later frames skip this block and only
					// wait on IsScreenFading below.
					this.mReady = true;
					GameUtility.SetDefaultSleepSetting();
					ProgressWindow.Close();
					GameUtility.FadeOut(1f);
				}
				if (GameUtility.IsScreenFading)
				{
					return;
				}
				self.StartDownloadNextQuestAsync();
				if (self.mEventScript != null)
				{
					// The sequence is stored in the shared mEventSequence that State_WaitEvent
					// plays and then clears. On this path no FadeIn is issued here.
					if ((self.mEventSequence = self.mEventScript.OnPostMapLoad()) != null)
					{
						self.GotoState<State_WaitEvent<State_StartEvent>>();
						return;
					}
				}
				// Without a post-load event the screen fades in, and State_StartEvent begins only
				// after the fade ends.
				GameUtility.FadeIn(1f);
				self.GotoState<State_WaitFade<State_StartEvent>>();
			}
		}

		/// <summary>
		/// Plays the quest's start script if there is one, then shows the quest-start UI and moves
		/// on to map start.
		/// </summary>
		private class State_StartEvent : State<SceneBattle>
		{
			private EventScript.Sequence mSequence;

			public State_StartEvent()
				: base()
			{
			}

			/// <summary>
			/// A missing script and an OnStart(0) that returns null both skip straight to Finish.
			/// Only a real sequence freezes camera position updates while it plays.
			/// </summary>
			public override void Begin(SceneBattle self)
			{
				if (self.mEventScript == null)
				{
					this.Finish();
				}
				else if ((this.mSequence = self.mEventScript.OnStart(0)) == null)
				{
					this.Finish();
				}
				else
				{
					self.mUpdateCameraPosition = false;
				}
			}

			public override void Update(SceneBattle self)
			{
				// Polls the sequence each frame. Once it stops, its GameObject is destroyed and
				// the camera target is reset before the quest intro.
				if (this.mSequence.IsPlaying)
				{
					return;
				}
				UnityEngine.Object.Destroy(this.mSequence.gameObject);
				self.ResetCameraTarget();
				this.Finish();
			}

			private void Finish()
			{
				// Picks the intro UI: arena quests get their own intro, a quest whose cond is null
				// or empty gets the short one, and any other quest gets the full one.
				if (self.IsPlayingArenaQuest)
				{
					self.mBattleUI.OnQuestStart_Arena();
				}
				else if (string.IsNullOrEmpty(self.mCurrentQuest.cond))
				{
					self.mBattleUI.OnQuestStart_Short();
				}
				else
				{
					self.mBattleUI.OnQuestStart();
				}
				if (self.mBattleUI_MultiPlay != null)
				{
					self.mBattleUI_MultiPlay.OnMapStart();
				}
				self.GotoState_WaitSignal<State_MapStartV2>();
			}
		}

		/// <summary>
		/// Does no work of its own and hands straight over to State_WaitForLog.
		/// </summary>
		private class State_MapStartV2 : State<SceneBattle>
		{
			public State_MapStartV2()
				: base()
			{
			}

			public override void Begin(SceneBattle self)
			{
				self.GotoState<State_WaitForLog>();
			}
		}

		private class State_PreUnitStart : State<SceneBattle>
		{
			public State_PreUnitStart()
				: base()
			{
			}

			/// <summary>
			/// Starts the current unit's turn in the battle model, then pushes the remaining action
			/// counts for the map's win and lose monitor conditions to the UI as unsigned values.
			/// The controller's TurnCount is increased here; tutorial triggers later receive it.
			/// </summary>
			public override void Begin(SceneBattle self)
			{
				self.RemoveLog();
				self.Battle.UnitStart();
				BattleMap battleMap = self.Battle.CurrentMap;

				if (battleMap != null)
				{
					int num = 0;
					int num2 = 0;
					num = self.Battle.GetRemainingActionCount(battleMap.WinMonitorCondition);
					num2 = self.Battle.GetRemainingActionCount(battleMap.LoseMonitorCondition);
					self.RemainingActionCountSet((uint)num, (uint)num2);
				}
				TacticsUnitController _ctrl = self.FindUnitController(self.mBattle.CurrentUnit);
				if (_ctrl != null)
				{
					_ctrl.TurnCount++;
				}
				self.SetUnitUiHeight(self.mBattle.CurrentUnit);
			}

			public override void Update(SceneBattle self)
			{
				// Any HP gauge still animating keeps this state waiting. Once none are, all gauges
				// are reset in a second pass.
				for (int i = 0; i < self.mTacticsUnits.Count; i++)
				{
					if (self.mTacticsUnits[i] != null && self.mTacticsUnits[i].IsHPGaugeChanging)
					{
						return;
					}
				}
				for (int j = 0; j < self.mTacticsUnits.Count; j++)
				{
					if (self.mTacticsUnits[j] != null)
					{
						self.mTacticsUnits[j].ResetHPGauge();
					}
				}
				TacticsUnitController _ctrl = self.FindUnitController(self.mBattle.CurrentUnit);
				if (self.mEventScript != null)
				{
					// OnUnitStart may return null. State_WaitEvent then passes straight on to
					// State_UnitStartV2.
					self.mEventSequence = self.mEventScript.OnUnitStart(_ctrl);
				}
				self.GotoState<State_WaitEvent<State_UnitStartV2>>();
			}
		}

		private class State_UnitStartV2 : State<SceneBattle>
		{
			public State_UnitStartV2()
				: base()
			{
			}

			/// <summary>
			/// Clears the gimmick auto-activation flag and reports the turn start to each tutorial
			/// trigger with the controller's TurnCount. It also frames the camera on a living unit
			/// and records the unit's start grid coordinates.
			/// </summary>
			public override void Begin(SceneBattle self)
			{
				TacticsUnitController _ctrl = self.FindUnitController(self.mBattle.CurrentUnit);
				self.mAutoActivateGimmick = false;
				if (self.mTutorialTriggers != null && _ctrl != null)
				{
					for (int i = 0; i < self.mTutorialTriggers.Length; i++)
					{
						self.mTutorialTriggers[i].OnUnitStart(self.mBattle.CurrentUnit, _ctrl.TurnCount);
					}
				}
				if (_ctrl != null)
				{
					self.SetPrioritizedUnit(_ctrl);
					Unit currentUnit = self.Battle.CurrentUnit;
					if (currentUnit != null && !currentUnit.IsDead)
					{
						self.InterpCameraDistance(GameSettings.Instance.GameCamera_DefaultDistance);
						self.InterpCameraTarget(_ctrl);
					}
					else
					{
						UnityEngine.Debug.Log("[PUN]I'm dead or null...");
					}
					self.mCurrentUnitStartX = _ctrl.Unit.startX;
					self.mCurrentUnitStartY = _ctrl.Unit.startY;
				}
				self.ToggleRenkeiAura(true);
				if (self.Battle.IsMultiPlay)
				{
					self.BeginMultiPlayer();
				}
			}

			public override void Update(SceneBattle self)
			{
				Unit currentUnit = self.mBattle.CurrentUnit;
				TacticsUnitController _ctrl = self.FindUnitController(currentUnit);
				// A dead or null current unit skips both the camera wait and the ability list
				// rebuild.
				if (currentUnit != null && !currentUnit.IsDead)
				{
					if (self.IsCameraMoving)
					{
						return;
					}
					if (self.mBattleUI.CommandWindow != null)
					{
						List<AbilityData> list = new List<AbilityData>(currentUnit.BattleAbilitys);
						List<AbilityData> list2 = new List<AbilityData>();
						// Splits the battle abilities. Normal abilities without a category are
						// moved to list2, and abilities that are not Normal are dropped.
						// RemoveAt(i--) keeps the index on the element that shifts into the
						// removed slot. Example: [A normal uncategorised, B normal, C non-normal,
						// D normal uncategorised] leaves list = [B] and list2 = [A, D].
						for (int i = 0; i < list.Count; i++)
						{
							if (list[i].IsNoneCategory && list[i].AbilityType == EAbilityType.Normal)
							{
								list2.Add(list[i]);
								list.RemoveAt(i--);
							}
							else if (list[i].AbilityType != EAbilityType.Normal)
							{
								list.RemoveAt(i--);
							}
						}
						// Uncategorised normal abilities are merged into one mixed entry named
						// with the command window's OtherSkillName and icon. In the example the
						// window receives [B, mix(A, D)].
						if (list2.Count > 0)
						{
							list.Add(AbilityData.ToMix(list2.ToArray(), self.mBattleUI.CommandWindow.OtherSkillName, self.mBattleUI.CommandWindow.OtherSkillIconName));
						}
						self.mBattleUI.CommandWindow.SetAbilities(list.ToArray());
					}
				}
				for (int j = 0; j < self.mTacticsUnits.Count; j++)
				{
					if (self.mTacticsUnits[j] != null)
					{
						self.mTacticsUnits[j].UpdateBadStatus();
					}
				}
				self.GotoState<State_WaitForLog>();
			}
		}

		/// <summary>
		/// Waits for any screen fade to end and then enters T. T must be a state with a
		/// parameterless constructor so GotoState&lt;T&gt; can create it.
		/// </summary>
		private class State_WaitFade<T> : State<SceneBattle> where T : State<SceneBattle>, new()
		{
			public State_WaitFade()
				: base()
			{
			}

			public override void Begin(SceneBattle self)
			{
				// Update runs at once so that, with no fade running, the switch to T happens in
				// the same frame as Begin.
				this.Update(self);
			}

			public override void Update(SceneBattle self)
			{
				if (GameUtility.IsScreenFading)
				{
					return;
				}
				self.GotoState<T>();
			}
		}

		/// <summary>
		/// Plays the sequence stored in self.mEventSequence, if any, and then enters T. With a null
		/// sequence it passes straight through, but it still re-enables frame skipping and resets
		/// the camera.
		/// </summary>
		private class State_WaitEvent<T> : State<SceneBattle> where T : State<SceneBattle>, new()
		{
			public State_WaitEvent()
				: base()
			{
			}

			public override void Begin(SceneBattle self)
			{
				// Only a real sequence hides the battle UI, HP gauges and owner indexes and stops
				// camera position updates, unit prioritising, animation frame skipping and unit
				// auto rotation. Update restores these once the sequence ends.
				if (self.mEventSequence != null)
				{
					if (self.mBattleUI != null)
					{
						self.mBattleUI.Hide();
					}
					self.mUpdateCameraPosition = false;
					self.SetPrioritizedUnit(null);
					GameManager.Instance.EnableAnimationFrameSkipping = false;
					self.HideAllHPGauges();
					self.HideAllUnitOwnerIndex();
					for (int i = 0; i < self.mTacticsUnits.Count; i++)
					{
						self.mTacticsUnits[i].AutoUpdateRotation = false;
					}
				}
				// An immediate Update lets a null sequence move on in the same frame.
				this.Update(self);
			}

			public override void End(SceneBattle self)
			{
				// The battle UI is shown on every exit, whether or not an event was played.
				if (self.mBattleUI != null)
				{
					self.mBattleUI.Show();
				}
			}

			public override void Update(SceneBattle self)
			{
				// While a sequence is active, its camera moves must finish before the state checks
				// whether it has ended.
				if (self.mEventSequence != null && self.IsCameraMoving)
				{
					return;
				}
				if (self.mEventSequence == null || !self.mEventSequence.IsPlaying)
				{
					for (int i = 0; i < self.mTacticsUnits.Count; i++)
					{
						self.mTacticsUnits[i].AutoUpdateRotation = true;
					}
					self.ResetCameraTarget();
					self.mUpdateCameraPosition = true;
					if (self.mEventSequence != null)
					{
						// DestroyImmediate and clearing the shared field make sure the next state
						// never sees a finished sequence as still pending.
						UnityEngine.Object.DestroyImmediate(self.mEventSequence.gameObject);
						self.mEventSequence = null;
					}
					GameManager.Instance.EnableAnimationFrameSkipping = true;
					self.GotoState<T>();
				}
			}
		}

		private class State_PostUnitStart : State<SceneBattle>
		{
			public State_PostUnitStart()
				: base()
			{
			}

			/// <summary>
			/// Does no work of its own and enters map command input through GotoMapCommand.
			/// </summary>
			public override void Begin(SceneBattle self)
			{
				self.GotoMapCommand();
			}
		}

		/// <summary>
		/// Main command input for a player unit. A virtual stick moves the unit's controller, and
		/// taps on targets or command buttons made while the stick is busy are queued, then
		/// replayed in Update once input is free.
		/// </summary>
		private class State_MapCommandV2 : State<SceneBattle>
		{
			/// <summary>
			/// A target tapped while the stick was busy, waiting to be handled. While it is set,
			/// other taps and commands are ignored.
			/// </summary>
			private Unit mQueuedTarget;
			/// <summary>
			/// A command chosen while the stick was busy, together with mSelectedAbility. None
			/// means nothing is queued.
			/// </summary>
			private UnitCommands.CommandTypes mQueuedCommand;
			private object mSelectedAbility;
			/// <summary>
			/// Set while the stick is busy so that the map commands are rebuilt once input is free
			/// again.
			/// </summary>
			private bool mShouldRefreshCommands;
			/// <summary>
			/// Becomes true the first time the controller's grid differs from mStartX and mStartY,
			/// so the move-start tutorial hook fires once per state entry.
			/// </summary>
			private bool mMoved;
			private int mStartX;
			private int mStartY;
			private Unit mCurrentUnit;
			/// <summary>
			/// Last hot-target count seen, used to notice changes in self.mNumHotTargets.
			/// </summary>
			private int mHotTargets;
			private TacticsUnitController mCurrentController;

			public State_MapCommandV2()
				: base()
			{
			}

			/// <summary>
			/// Records the unit's logical start grid before any stick movement. IgnoreCurrentTouch
			/// keeps the touch that opened this state from counting as input here.
			/// </summary>
			public override void Begin(SceneBattle self)
			{
				mCurrentUnit = self.mBattle.CurrentUnit;
				mStartX = mCurrentUnit.x;
				mStartY = mCurrentUnit.y;
				self.InterpCameraOffset(GameSettings.Instance.Quest.MoveCamera);
				self.InterpCameraTarget(self.FindUnitController(mCurrentUnit));
				self.mTouchController.IgnoreCurrentTouch();
				mCurrentController = self.FindUnitController(mCurrentUnit);

				mCurrentController.ResetHPGauge();

				if (self.mBattleUI.CommandWindow != null)
				{
					self.mBattleUI.CommandWindow.OnCommandSelect = OnCommandSelect;
				}
				self.mAllowCameraRotation = true;
				self.mAllowCameraTranslation = false;
				self.ShowAllHPGauges();
				// Walkable grids and the virtual stick are only set up for a unit that has not
				// moved yet. After a move, only commands remain.
				if (!mCurrentUnit.IsUnitFlag(EUnitFlag.Moved))
				{
					self.ShowWalkableGrids(self.CreateCurrentAccessMap(), 0);
				}
				if (!self.mBattle.CurrentUnit.IsUnitFlag(EUnitFlag.Moved))
				{
					self.mMoveInput = new VirtualStickInput();
					self.mMoveInput.SceneOwner = self;
					self.mMoveInput.OnAttackTargetSelect = OnTargetSelect;
					self.mMoveInput.Start();
				}
			}

			void CanNotMove()
			{
				UIUtility.NegativeSystemMessage(null, LocalizedText.Get("sys.MOVE_BLOCKED"), null, null, false, -1);
			}

			/// <summary>
			/// Tears down the stick and the command callback set up in Begin so that later states
			/// get no stray input.
			/// </summary>
			public override void End(SceneBattle self)
			{
				if (self.mMoveInput != null)
				{
					self.mMoveInput.End();
					self.mMoveInput = null;
				}
				self.mAllowCameraRotation = false;
				self.mAllowCameraTranslation = false;
				if (self.mBattleUI.CommandWindow != null)
				{
					self.mBattleUI.CommandWindow.OnCommandSelect = null;
				}
			}

			public override void Update(SceneBattle self)
			{
				if (self.mMoveInput != null)
				{
					self.mMoveInput.Update();
					// Movement is detected from the grid under the controller's centre, not from
					// the unit's logical x and y, which stay at the start cell during stick
					// movement.
					IntVector2 centerToGrid = self.CalcCoord(mCurrentController.CenterPosition);
					if (!mMoved && (centerToGrid.x != mStartX || centerToGrid.y != mStartY))
					{
						TacticsUnitController tacticsUnitController = self.FindUnitController(self.mBattle.CurrentUnit);
						if (tacticsUnitController != null && self.mTutorialTriggers != null)
						{
							for (int i = 0; i < self.mTutorialTriggers.Length; i++)
							{
								self.mTutorialTriggers[i].OnUnitMoveStart(mCurrentUnit, tacticsUnitController.TurnCount);
							}
						}
						mMoved = true;
						if (self.Battle.IsMultiPlay)
						{
							self.ExtentionMultiInputTime(true);
						}
					}
					if (self.mNumHotTargets != mHotTargets)
					{
						TacticsUnitController tacticsUnitController2 = self.FindUnitController(self.mBattle.CurrentUnit);
						// Tutorial triggers are told only when the count changes to a positive
						// value. The stored count updates on every change, including a drop to
						// zero.
						if (tacticsUnitController2 != null && self.mTutorialTriggers != null && self.mNumHotTargets > 0)
						{
							for (int j = 0; j < self.mTutorialTriggers.Length; j++)
							{
								self.mTutorialTriggers[j].OnHotTargetsChange(mCurrentUnit, tacticsUnitController2.TurnCount);
							}
						}
						mHotTargets = self.mNumHotTargets;
					}
					self.OnGimmickUpdate();
				}
				if (!this.IsInputBusy)
				{
					if (!self.IsPause())
					{
						// Auto battle is picked up only while input is free and the game is not
						// paused. The controller is snapped back to the unit's logical grid centre
						// before the AI takes over, so any uncommitted stick offset is dropped.
						self.Battle.IsAutoBattle = self.Battle.RequestAutoBattle;
						if (self.Battle.IsAutoBattle)
						{
							TacticsUnitController tacticsUnitController3 = self.FindUnitController(self.mBattle.CurrentUnit);
							if (tacticsUnitController3 != null)
							{
								tacticsUnitController3.transform.position = self.CalcGridCenter(self.mBattle.CurrentUnit.x, self.mBattle.CurrentUnit.y);
								self.InterpCameraTarget(tacticsUnitController3);
							}
							self.CloseBattleUI();
							self.GotoState_WaitSignal<State_MapCommandAI>();
							return;
						}
					}
					if (mShouldRefreshCommands)
					{
						mShouldRefreshCommands = false;
						self.RefreshMapCommands();
					}
					// A queued target wins over a queued command. Each queued request is consumed
					// once, even when the grid check fails and shows the blocked-move message.
					if (mQueuedTarget != null)
					{
						if (!this.IsGridValid)
						{
							this.CanNotMove();
						}
						else
						{
							this.SelectAttackTarget(mQueuedTarget);
						}
						mQueuedTarget = null;
						return;
					}
					else if (mQueuedCommand != UnitCommands.CommandTypes.None)
					{
						if (!this.IsGridValid)
						{
							this.CanNotMove();
						}
						else
						{
							this.SelectCommand(mQueuedCommand, mSelectedAbility);
						}
						mQueuedCommand = UnitCommands.CommandTypes.None;
						return;
					}
				}
				else
				{
					// Input is busy, so the command list is rebuilt on the first free frame.
					mShouldRefreshCommands = true;
				}
			}

			bool IsInputBusy
			{
				get
				{
					return self.mMoveInput != null && self.mMoveInput.IsBusy;
				}
			}

			/// <summary>
			/// The check is ApplyUnitMovement(true), called again every time this property is read.
			/// </summary>
			bool IsGridValid
			{
				get
				{
					return self.ApplyUnitMovement(true);
				}
			}

			void OnTargetSelect(Unit target)
			{
				// Only one request can be pending. While one is queued, new target taps are
				// dropped.
				if (mQueuedTarget != null || mQueuedCommand != UnitCommands.CommandTypes.None)
				{
					return;
				}
				if (this.IsInputBusy)
				{
					mQueuedTarget = target;
					return;
				}
				if (!this.IsGridValid)
				{
					this.CanNotMove();
					return;
				}
				this.SelectAttackTarget(target);
			}

			/// <summary>
			/// The attack skill's reach is computed from the controller's current grid, not the
			/// unit's logical position. A target outside the map, outside reach or not valid for
			/// the skill is ignored with no message.
			/// </summary>
			void SelectAttackTarget(Unit target)
			{
				Unit currentUnit = self.mBattle.CurrentUnit;
				SkillData attackSkill = currentUnit.GetAttackSkill();
				TacticsUnitController tacticsUnitController = self.FindUnitController(currentUnit);
				IntVector2 intVector = self.CalcCoord(tacticsUnitController.CenterPosition);
				GridMap<bool> gridMap = self.mBattle.CreateSelectGridMap(currentUnit, intVector.x, intVector.y, attackSkill);
				if (!gridMap.isValid(target.x, target.y))
				{
					return;
				}
				if (!gridMap.get(target.x, target.y))
				{
					return;
				}
				if (!self.mBattle.CheckSkillTarget(currentUnit, target, attackSkill))
				{
					return;
				}
				// Going back from target selection returns to map command, and a confirmed target
				// goes to OnSelectAttackTarget.
				self.GotoSelectTarget(attackSkill, new SceneBattle.SelectTargetCallback(self.GotoMapCommand), new SceneBattle.SelectTargetPositionWithSkill(self.OnSelectAttackTarget), target, true);
			}

			void SelectCommand(UnitCommands.CommandTypes command, object ability)
			{
				// In multiplayer, Attack and Ability call ExtentionMultiInputTime(false) and Map
				// calls it with true. Other commands leave the input time alone.
				if (self.Battle.IsMultiPlay)
				{
					switch (command)
					{
					case UnitCommands.CommandTypes.Attack:
					case UnitCommands.CommandTypes.Ability:
						self.ExtentionMultiInputTime(false);
						break;
					case UnitCommands.CommandTypes.Map:
						self.ExtentionMultiInputTime(true);
						break;
					}
				}
				// Gimmick needs the cell under the controller to allow an ExecuteOnGrid event. If
				// it does not, the command is dropped before the battle UI is told anything.
				if (command == UnitCommands.CommandTypes.Gimmick)
				{
					Unit currentUnit = self.mBattle.CurrentUnit;
					TacticsUnitController tacticsUnitController = self.FindUnitController(currentUnit);
					IntVector2 intVector = self.CalcCoord(tacticsUnitController.CenterPosition);
					Grid grid = self.mBattle.CurrentMap[intVector.x, intVector.y];
					if (!self.mBattle.CheckGridEventTrigger(currentUnit, grid, EEventTrigger.ExecuteOnGrid))
					{
						return;
					}
				}
				self.mBattleUI.OnCommandSelect();

				switch (command)
				{
				case UnitCommands.CommandTypes.Move:
					self.GotoInputMovement();
					break;
				case UnitCommands.CommandTypes.Attack:
					self.GotoSelectAttackTarget();
					break;
				case UnitCommands.CommandTypes.Ability:
					self.UIParam_CurrentAbility = (AbilityData)ability;
					self.GotoSkillSelect();
					break;
				case UnitCommands.CommandTypes.Item:
					self.GotoItemSelect();
					break;
				case UnitCommands.CommandTypes.Gimmick:
					self.GotoState_WaitSignal<State_SelectGridEventV2>();
					break;
				case UnitCommands.CommandTypes.Map:
					self.GotoMapViewMode();
					break;
				case UnitCommands.CommandTypes.End:
					self.HideGrid();
					self.mBattleUI.OnInputDirectionStart();
					self.GotoState_WaitSignal<State_InputDirection>();
					break;
				}
			}

			void OnCommandSelect(UnitCommands.CommandTypes command, object ability)
			{
				// Only a queued target blocks commands. While input is busy a later command
				// replaces an earlier queued one, so Attack then Map queues Map.
				if (mQueuedTarget != null)
				{
					return;
				}
				if (this.IsInputBusy)
				{
					mQueuedCommand = command;
					mSelectedAbility = ability;
					return;
				}
				if (!this.IsGridValid)
				{
					this.CanNotMove();
					return;
				}
				this.SelectCommand(command, ability);
			}
		}

		/// <summary>
		/// Item choice. It wires the item window and the scene's state-change request hook in Begin
		/// and clears both in End.
		/// </summary>
		private class State_SelectItemV2 : State<SceneBattle>
		{
			public State_SelectItemV2()
				: base()
			{
			}

			public override void Begin(SceneBattle self)
			{
				self.InterpCameraTargetToCurrent();
				if (self.mBattleUI.ItemWindow != null)
				{
					self.mBattleUI.ItemWindow.OnSelectItem = OnSelectItem;
				}
				self.mOnRequestStateChange = OnStateChange;
				self.StepToNear(self.Battle.CurrentUnit);
			}

			public override void End(SceneBattle self)
			{
				if (self.mBattleUI.ItemWindow != null)
				{
					self.mBattleUI.ItemWindow.OnSelectItem = null;
				}
				self.mOnRequestStateChange = null;
			}

			private void OnSelectItem(ItemData itemData)
			{
				self.mBattleUI.OnItemSelectEnd();
				// Target selection for the item has no preset target. Going back returns to item
				// select, and a confirmed target goes to OnSelectItemTarget.
				self.GotoSelectTarget(itemData, new SceneBattle.SelectTargetCallback(self.GotoItemSelect), new SceneBattle.SelectTargetPositionWithItem(self.OnSelectItemTarget), null, true);
			}

			/// <summary>
			/// Only a Cancel request is handled here, closing the item UI and returning to map
			/// command. Other requests are ignored.
			/// </summary>
			private void OnStateChange(SceneBattle.StateTransitionTypes req)
			{
				if (req != SceneBattle.StateTransitionTypes.Cancel)
				{
					return;
				}
				self.mBattleUI.OnItemSelectEnd();
				self.GotoMapCommand();
			}
		}

		private class State_PreSelectTargetV2 : State<SceneBattle>
		{
			public State_PreSelectTargetV2()
				: base()
			{
			}

			/// <summary>
			/// Clears the target-valid flag and opens the versus and target-select UI before moving
			/// to target selection.
			/// </summary>
			public override void Begin(SceneBattle self)
			{
				self.UIParam_TargetValid = false;
				self.mBattleUI.OnVersusStart();
				self.mBattleUI.OnTargetSelectStart();
				self.GotoState_WaitSignal<State_SelectTargetV2>();
			}
		}

		private class State_PreMapviewV2 : State<SceneBattle>
		{
			public State_PreMapviewV2()
				: base()
			{
			}

			/// <summary>
			/// Shares State_SelectTargetV2 with skill targeting, but opens the map UI instead of
			/// the versus and target UI.
			/// </summary>
			public override void Begin(SceneBattle self)
			{
				self.UIParam_TargetValid = false;
				self.mBattleUI.OnMapStart();
				self.GotoState_WaitSignal<State_SelectTargetV2>();
			}
		}

		private partial class State_SelectTargetV2 : State<SceneBattle>
		{
			/// <summary>
			/// True when the selection works on grid cells, as for area skills, and false when it
			/// works on units. It stays true when there is no skill.
			/// </summary>
			private bool mSelectGrid = true;
			private SceneBattle mScene;
			private TacticsUnitController mSelectedTarget;
			private GridMap<bool> mTargetGrids;
			private GridMap<bool> mTargetAreaGridMap;
			private IntVector2 mTargetPosition;
			/// <summary>
			/// Units that can be cycled with the next and prev arrows. It stays null unless a
			/// unit-target skill found at least one target in range.
			/// </summary>
			private List<TacticsUnitController> mTargets;
			private bool mDragScroll;
			/// <summary>
			/// Drag bookkeeping. OnDrag adds to mDragY and OnDragEnd resets all of these.
			/// </summary>
			private float mYScrollPos;
			private bool mIgnoreDragVelocity;
			private float mDragY;
			private GUIEventListener mGUIEvent;

			public State_SelectTargetV2()
				: base()
			{
			}

			/// <summary>
			/// With a skill, it builds the reach grid from the controller's current cell, paints
			/// it, and picks a default target if none was given. Without a skill, it shows the
			/// walkable area and the normal attack range instead. It then wires click, focus, drag
			/// and yes/no handlers, which End removes.
			/// </summary>
			public override void Begin(SceneBattle self)
			{
				bool flag = true;
				mScene = self;
				SkillData skill = self.mTargetSelectorParam.Skill;
				self.mSelectedTarget = self.Battle.CurrentUnit;
				Unit currentUnit = self.mBattle.CurrentUnit;
				TacticsUnitController tacticsUnitController = self.FindUnitController(currentUnit);
				IntVector2 intVector = self.CalcCoord(tacticsUnitController.CenterPosition);
				if (skill != null)
				{
					mSelectGrid = skill.SkillParam.IsAreaSkill();
					mTargetGrids = self.Battle.CreateSelectGridMap(currentUnit, intVector.x, intVector.y, self.mTargetSelectorParam.Skill);
					if (!mSelectGrid)
					{
						// The unit's logical position is moved to the controller's cell only while
						// the AI target list is built, then restored. The list therefore matches
						// where the unit stands on screen.
						int x = currentUnit.x;
						int y = currentUnit.y;
						currentUnit.x = intVector.x;
						currentUnit.y = intVector.y;
						List<Unit> list = self.mBattle.CreateAttackTargetsAI(currentUnit, self.mTargetSelectorParam.Skill, false);
						if (list.Count > 0)
						{
							mTargets = new List<TacticsUnitController>(32);
							for (int i = 0; i < list.Count; i++)
							{
								TacticsUnitController tacticsUnitController2 = self.FindUnitController(list[i]);
								if (tacticsUnitController2 != null && mTargetGrids.get(list[i].x, list[i].y))
								{
									mTargets.Add(tacticsUnitController2);
								}
							}
							// Finding targets turns off free camera rotation and translation later
							// on, so the targets are browsed with the arrows.
							flag = false;
						}
						currentUnit.x = x;
						currentUnit.y = y;
					}
					Color32 color = GameSettings.Instance.Colors.AttackArea;
					// Copies the reach grid into a colour map, with each reachable cell set to the
					// AttackArea colour.
					GridMap<Color32> gridMap = new GridMap<Color32>(mTargetGrids.w, mTargetGrids.h);
					for (int j = 0; j < mTargetGrids.w; j++)
					{
						for (int k = 0; k < mTargetGrids.h; k++)
						{
							if (mTargetGrids.get(j, k))
							{
								gridMap.set(j, k, color);
							}
						}
					}
					bool pAutoTargetSelect = false;
					if (self.mTargetSelectorParam.DefaultTarget == null)
					{
						Unit target = null;
						// The default target follows the skill's target side. Self and SelfSide
						// look for a Player unit, and EnemySide for an Enemy. UnitAll and NotSelf
						// try Enemy, then Player, then Neutral. A Player match standing on the
						// caster's logical cell is dropped unless the skill allows selecting
						// itself. Other target kinds get no default.
						switch (skill.SkillParam.target)
						{
						case ESkillTarget.Self:
						case ESkillTarget.SelfSide:
							target = self.FindTarget(currentUnit, skill, mTargetGrids, EUnitSide.Player);
							break;
						case ESkillTarget.EnemySide:
							target = self.FindTarget(currentUnit, skill, mTargetGrids, EUnitSide.Enemy);
							break;
						case ESkillTarget.UnitAll:
						case ESkillTarget.NotSelf:
							target = self.FindTarget(currentUnit, skill, mTargetGrids, EUnitSide.Enemy);
							if (target == null)
							{
								target = self.FindTarget(currentUnit, skill, mTargetGrids, EUnitSide.Player);
								if (target != null && !skill.SkillParam.IsSelfTargetSelect() && target.x == currentUnit.x && target.y == currentUnit.y)
								{
									target = null;
								}
							}
							if (target == null)
							{
								target = self.FindTarget(currentUnit, skill, mTargetGrids, EUnitSide.Neutral);
							}
							break;
						default:
							break;
						}
						self.mTargetSelectorParam.DefaultTarget = target;
						pAutoTargetSelect = (target != null);
					}
					self.mTacticsSceneRoot.ShowGridLayer(1, gridMap, true);
					// When target change is allowed and no default was found, focus starts on the
					// caster's own cell.
					if (self.mTargetSelectorParam.AllowTargetChange && !pAutoTargetSelect)
					{
						this.OnFocusGrid(self.Battle.CurrentMap[intVector.x, intVector.y]);
					}
				}
				else
				{
					// Without a skill, the move map is built from the controller's cell with the
					// same temporary position swap, then restored.
					int num = currentUnit.x;
					int num2 = currentUnit.y;
					currentUnit.x = intVector.x;
					currentUnit.y = intVector.y;
					GridMap<int> pMap = self.mBattle.CreateMoveMap(currentUnit, 0);
					currentUnit.x = num;
					currentUnit.y = num2;
					self.ShowWalkableGrids(pMap, 0);
					this.HilitNormalAttack(self.mBattle.CurrentUnit, false);
					self.InterpCameraDistance(GameSettings.Instance.GameCamera_MapDistance);
					this.OnFocusGrid(self.Battle.CurrentMap[self.mSelectedTarget.x, self.mSelectedTarget.y]);
				}
				if (self.mTargetSelectorParam.AllowTargetChange)
				{
					if (mSelectGrid)
					{
						self.mOnGridClick = OnClickGrid;
						// Grid mode starts the chosen cell at the camera target, floored to whole
						// grid coordinates.
						mTargetPosition.x = Mathf.FloorToInt(self.mCameraTarget.x);
						mTargetPosition.y = Mathf.FloorToInt(self.mCameraTarget.y);
					}
					else
					{
						self.mOnUnitClick = OnClickUnit;
						self.mOnUnitFocus = OnFocus;
					}
					self.mAllowCameraRotation = flag;
					self.mAllowCameraTranslation = flag;
				}
				else
				{
					self.mAllowCameraRotation = false;
					self.mAllowCameraTranslation = false;
				}
				// A default target, preset or found above, gets focus, an area highlight at its
				// grid, the camera and an enabled Yes button.
				if (self.mTargetSelectorParam.DefaultTarget != null)
				{
					TacticsUnitController tacticsUnitController3 = self.FindUnitController(self.mTargetSelectorParam.DefaultTarget);
					if (tacticsUnitController3 != null)
					{
						this.OnFocus(tacticsUnitController3);
						IntVector2 targetCoord = self.CalcCoord(tacticsUnitController3.CenterPosition);
						Grid grid = self.Battle.CurrentMap[targetCoord.x, targetCoord.y];
						this.HilitArea(grid.x, grid.y);
					}
					self.InterpCameraTarget(tacticsUnitController3);
					this.SetYesButtonEnable(true);
				}
				// Handlers are added with new delegate instances. The matching -= calls in End
				// still remove them because delegates compare equal by target and method.
				self.mBattleUI.CommandWindow.OnYesNoSelect += new UnitCommands.YesNoEvent(this.OnYesNoSelect);
				self.mBattleUI.CommandWindow.OnMapExitSelect += new UnitCommands.MapExitEvent(this.OnMapExitSelect);
				self.mTouchController.OnDragDelegate += new TouchController.DragEvent(this.OnDrag);
				self.mTouchController.OnDragEndDelegate += new TouchController.DragEvent(this.OnDragEnd);
				if (self.mBattleUI.TargetSub)
				{
					// The next and prev arrows are only useful with two or more targets, so
					// otherwise they are hidden.
					if (mTargets != null && mTargets.Count >= 2)
					{
						self.mBattleUI.TargetSub.ActivateNextTargetArrow(new ButtonExt.ButtonClickEvent(this.OnNextTargetClick));
						self.mBattleUI.TargetSub.ActivatePrevTargetArrow(new ButtonExt.ButtonClickEvent(this.OnPrevTargetClick));
					}
					else
					{
						self.mBattleUI.TargetSub.SetNextTargetArrowActive(false);
						self.mBattleUI.TargetSub.SetPrevTargetArrowActive(false);
					}
				}
				self.StepToNear(self.Battle.CurrentUnit);
				self.OnGimmickUpdate();
			}

			/// <summary>
			/// Undoes everything Begin wired up. Re-enabling the Yes button keeps a disabled state
			/// from leaking into later screens.
			/// </summary>
			public override void End(SceneBattle self)
			{
				if (self.mBattleUI.TargetSub)
				{
					self.mBattleUI.TargetSub.DeactivateNextTargetArrow(new ButtonExt.ButtonClickEvent(this.OnNextTargetClick));
					self.mBattleUI.TargetSub.DeactivatePrevTargetArrow(new ButtonExt.ButtonClickEvent(this.OnPrevTargetClick));
				}
				if (this.mGUIEvent != null)
				{
					UnityEngine.Object.Destroy(this.mGUIEvent);
					this.mGUIEvent = null;
				}
				this.SetYesButtonEnable(true);
				self.mBattleUI.CommandWindow.OnYesNoSelect -= new UnitCommands.YesNoEvent(this.OnYesNoSelect);
				self.mBattleUI.CommandWindow.OnMapExitSelect -= new UnitCommands.MapExitEvent(this.OnMapExitSelect);
				self.mTouchController.OnDragDelegate -= new TouchController.DragEvent(this.OnDrag);
				self.mTouchController.OnDragEndDelegate -= new TouchController.DragEvent(this.OnDragEnd);
				self.HideUnitMarkers(false);
				self.mAllowCameraRotation = false;
				self.mAllowCameraTranslation = false;
				self.mOnUnitFocus = null;
				self.mOnUnitClick = null;
				self.mOnGridClick = null;
				self.HideGrid();
				self.SetUnitUiHeight(self.mBattle.CurrentUnit);
			}

			private bool NeedsTargetKakunin()
			{
				// True only for a cast skill that allows unit lock-on, when the unit on the chosen
				// cell (mTargetPosition) is a valid target of that skill for the current unit.
				SkillData skill = self.mTargetSelectorParam.Skill;
				if (skill != null && skill.IsCastSkill() && skill.IsEnableUnitLockTarget())
				{
					Grid grid = this.mScene.Battle.CurrentMap[this.mTargetPosition.x, this.mTargetPosition.y];
					Unit unit = this.mScene.Battle.FindUnitAtGrid(grid);
					if (this.mScene.Battle.CheckSkillTarget(self.Battle.CurrentUnit, unit, skill))
					{
						return true;
					}
				}
				return false;
			}

			private void OnNextTargetClick(GameObject go)
			{
				this.ShiftTarget(1);
			}

			private void OnPrevTargetClick(GameObject go)
			{
				this.ShiftTarget(-1);
			}

			private void OnDragEnd()
			{
				this.mDragY = 0f;
				this.mYScrollPos = 0f;
				this.mDragScroll = false;
				this.mIgnoreDragVelocity = false;
			}

			private void OnDrag()
			{
				// Vertical drag adds up unless velocity is being ignored. A drag counts as list
				// scrolling only when a target list exists.
				if (!this.mIgnoreDragVelocity)
				{
					this.mDragY += this.mScene.mTouchController.DragDelta.y;
				}
				if (this.mTargets != null)
				{
					this.mDragScroll = true;
				}
			}

			private void SetYesButtonEnable(bool enable)
			{
				// The OK button is changed only when it has a Selectable component.
				Selectable component = this.mScene.mBattleUI.CommandWindow.OKButton.GetComponent<Selectable>();
				if (component != null)
				{
					component.interactable = enable;
				}
			}

        }

    }

}
