using System;
using System.Collections;
using System.Collections.Generic;
using GR;
using UnityEngine;

namespace SRPG
{
	/// <summary>
	/// The states the screen names but that were missing, and the missing halves of partial states.
	/// </summary>
	public partial class SceneBattle : Scene
	{
		public bool IsPlayingArenaQuest
		{
			get { return mCurrentQuest != null && mCurrentQuest.type == QuestTypes.Arena; }
		}

		/// <summary>The battle is built; waits for the UI before the quest starts.</summary>
		private class State_Start : State<SceneBattle>
		{
			public override void Begin(SceneBattle self)
			{
				Update(self);
			}

			public override void Update(SceneBattle self)
			{
				if (self.mBattleUI != null)
				{
					self.GotoQuestStart();
				}
			}
		}

		/// <summary>The UI is loaded; starts the map once the battle is built.</summary>
		private class State_QuestStartV2 : State<SceneBattle>
		{
			public override void Begin(SceneBattle self)
			{
				Update(self);
			}

			public override void Update(SceneBattle self)
			{
				if (self.mCurrentQuest == null)
				{
					return;
				}
				if (self.mCurrentQuest.IsScenario)
				{
					self.GotoState<State_PreQuestResult>();
					return;
				}
				if (self.mBattle.CurrentMap != null)
				{
					if (self.mTacticsUnits.Count == 0)
					{
						self.CreateUnitControllers();
					}
					self.LoadEventScript();
					self.GotoMapStart();
				}
			}
		}

		/// <summary>The quest's event script, when the quest has events.</summary>
		private void LoadEventScript()
		{
			if (mCurrentQuest.events != null && mCurrentQuest.events.Length > 0)
			{
				mEventScript = new GameObject("EventScript").AddComponent<EventScript>();
				mEventScript.Triggers.AddRange(mCurrentQuest.events);
			}
		}

		/// <summary>The battle's units were built anew (an arena reset): new views, once the UI is up.</summary>
		private void OnUnitsBuilt()
		{
			if (mBattleUI != null)
			{
				CreateUnitControllers();
			}
		}

		/// <summary>A view for every unit on the map, in place of any views before; the map load places them.</summary>
		private void CreateUnitControllers()
		{
			foreach (TacticsUnitController old in TacticsUnitController.Instances.ToArray())
			{
				Destroy(old.gameObject);
			}
			mTacticsUnits.Clear();
			mUnitsInBattle.Clear();
			foreach (Unit unit in mBattle.AllUnits)
			{
				if (unit.IsDead || !unit.IsEntry)
				{
					continue;
				}
				TacticsUnitController controller = new GameObject(unit.UnitName, typeof(TacticsUnitController)).GetComponent<TacticsUnitController>();
				controller.SetupUnit(unit);
				controller.InitHPGauge(OverlayCanvas, GetGaugeTemplateFor(unit));
				controller.ShowHPGauge(false);
				mTacticsUnits.Add(controller);
				mUnitsInBattle.Add(controller);
			}
		}

		/// <summary>Hands the head of the battle log to the state that plays it; the map command comes when none is left.</summary>
		private class State_WaitForLog : State<SceneBattle>
		{
			public override void Begin(SceneBattle self)
			{
				Update(self);
			}

			public override void Update(SceneBattle self)
			{
				while (self.mBattle.Logs.Num > 0)
				{
					BattleLog log = self.mBattle.Logs.Peek;
					if (self.GotoMultiPlayState(log))
					{
						return;
					}
					if (log is LogUnitStart)
					{
						self.GotoState<State_PreUnitStart>();
					}
					else if (log is LogMapCommand)
					{
						self.RemoveLog();
						self.GotoState<State_PostUnitStart>();
					}
					else if (log is LogMapMove)
					{
						self.GotoState<State_AnimateMove>();
					}
					else if (log is LogSkill)
					{
						self.GotoState<State_Map_PlaySkill>();
					}
					else if (log is LogCastSkillStart)
					{
						self.GotoState<State_CastSkillStart>();
					}
					else if (log is LogCastSkillEnd)
					{
						self.GotoState<State_CastSkillEnd>();
					}
					else if (log is LogDead)
					{
						self.GotoState<State_MapDead>();
					}
					else if (log is LogRevive)
					{
						self.GotoState<State_MapRevive>();
					}
					else if (log is LogUnitEntry)
					{
						self.GotoState<State_SpawnUnit>();
					}
					else if (log is LogMapEvent)
					{
						if (!self.ConditionalGotoGimmickState())
						{
							continue;
						}
					}
					else if (log is LogUnitEnd)
					{
						self.GotoState<State_UnitEnd>();
					}
					else if (log is LogMapEnd)
					{
						self.RemoveLog();
						self.GotoMapEnd();
					}
					else
					{
						self.RemoveLog();
						continue;
					}
					return;
				}
				self.GotoMapCommand();
			}
		}

		/// <summary>An auto unit: the rules choose and act, and the log plays it.</summary>
		private class State_MapCommandAI : State<SceneBattle>
		{
			public override void Begin(SceneBattle self)
			{
				self.HideGrid();
				self.mBattle.CommandAI();
				self.GotoState<State_WaitForLog>();
			}
		}

		/// <summary>Another player's unit: its inputs arrive and its MultiPlayerUnit replays them (it leaves the state).</summary>
		private class State_MapCommandMultiPlay : State<SceneBattle>
		{
			public override void Begin(SceneBattle self)
			{
				self.HideGrid();
				self.mMultiPlayer.ForEach(p => p.Begin(self));
			}

			public override void Update(SceneBattle self)
			{
				self.mMultiPlayer.ForEach(p => p.Update(self));
				MultiPlayerUnit unit = self.mMultiPlayerUnit.Find(u => u.Unit == self.Battle.CurrentUnit);
				if (unit != null)
				{
					unit.Update(self);
				}
			}

			public override void End(SceneBattle self)
			{
				self.mMultiPlayer.ForEach(p => p.End(self));
			}
		}

		private class State_MapEndV2 : State<SceneBattle>
		{
			public override void Begin(SceneBattle self)
			{
				self.TriggerWinEvent();
			}
		}

		/// <summary>Records the result for the result screen and leaves the quest.</summary>
		private class State_PreQuestResult : State<SceneBattle>
		{
			public override void Begin(SceneBattle self)
			{
				// An arena quest saved its result before the replay.
				if (!self.IsPlayingArenaQuest)
				{
					self.SaveResult();
				}
				GlobalVars.LastQuestResult.Set(self.QuestResultNow);
				self.GotoState<State_ExitQuest>();
			}
		}

		/// <summary>Leaves the quest: the screen's input and UI stop.</summary>
		private class State_ExitQuest : State<SceneBattle>
		{
			public override void Begin(SceneBattle self)
			{
				self.CloseBattleUI();
				self.CleanupGoodJob();
			}
		}

		/// <summary>A scenario quest is won by playing it; a battle by its rules.</summary>
		private BattleCore.QuestResult QuestResultNow
		{
			get { return mCurrentQuest.IsScenario ? BattleCore.QuestResult.Win : mBattle.GetQuestResult(); }
		}

		/// <summary>Keeps what the quest earned in the player's data.</summary>
		private void SaveResult()
		{
			PlayerData player = GameManager.Instance.Player;
			if (QuestResultNow == BattleCore.QuestResult.Win)
			{
				player.MarkQuestCleared(mCurrentQuest.iname);
			}
			player.Gold += GoldCount;
		}

		/// <summary>Sends the result to the server; ArenaEndFinish leaves 1 once the server has answered.</summary>
		private void SubmitResult()
		{
			StartCoroutine(SubmitResultAsync());
		}

		private IEnumerator SubmitResultAsync()
		{
			yield return GameServer.Send("btl/end", mCurrentQuest.iname + " " + GlobalVars.LastQuestResult.Get());
			ArenaEndFinish = 0;
		}

		/// <summary>Asks the server to replay the quest on its own once it ends.</summary>
		private IEnumerator requestAutoRetry()
		{
			yield return GameServer.Send("btl/auto_retry", mCurrentQuest.iname);
		}

		private IEnumerator DownloadQuestAsync(QuestParam quest)
		{
			AssetDownloader.DownloadQuest(quest);
			while (AssetDownloader.isDownloading)
			{
				yield return null;
			}
		}

		/// <summary>Starts downloading the assets of the quest after this one, while this one is played.</summary>
		private void StartDownloadNextQuestAsync()
		{
			List<QuestParam> quests = GameManager.Instance.Quests;
			int next = quests.IndexOf(mCurrentQuest) + 1;
			if (GameUtility.Config_UseAssetBundles.Value && AssetManager.AssetRevision > 0 && 0 < next && next < quests.Count)
			{
				AssetDownloader.DownloadQuest(quests[next]);
			}
		}

		/// <summary>Plays the skill at the head of the log: the caster's controller hands each hit to the popups.</summary>
		partial class State_Map_PlaySkill : State<SceneBattle>
		{
			private LogSkill mActionInfo;
			private TacticsUnitController mInstigator;
			private List<TacticsUnitController> mTargets = new List<TacticsUnitController>();
			private IntVector2 mCameraStart;
			private float mEndWait = 0.5f;

			public override void Begin(SceneBattle self)
			{
				mActionInfo = (LogSkill)self.mBattle.Logs.Peek;
				self.RemoveLog();
				mInstigator = self.FindUnitController(mActionInfo.self);
				mCameraStart = new IntVector2(mActionInfo.self.x, mActionInfo.self.y);
				foreach (BattleCore.UnitResult target in mActionInfo.targets)
				{
					TacticsUnitController controller = self.FindUnitController(target.unit);
					if (controller != null)
					{
						mTargets.Add(controller);
					}
				}
				self.ShowSkillNamePlate(mActionInfo.skill.Name);
				self.InterpCameraTarget(mInstigator);
				mInstigator.StartSkill(mActionInfo);
			}
		}

		/// <summary>Waits for the turn's damage popups and gauges, or the minimum display time, then reads on.</summary>
		partial class State_UnitEnd : State<SceneBattle>
		{
			private float mWait = 0.5f;

			public override void Begin(SceneBattle self)
			{
				mCurrentUnit = self.mBattle.CurrentUnit;
				mController = self.FindUnitController(mCurrentUnit);
				self.RemoveLog();
				self.HideGrid();
				mIsPopDamage = self.mPopups.Count > 0;
			}

			public override void Update(SceneBattle self)
			{
				mWait -= Time.deltaTime;
				if (mWait > 0f && (mIsPopDamage || self.IsHPGaugeChanging))
				{
					return;
				}
				self.GotoState<State_WaitForLog>();
			}
		}

		/// <summary>Walks the current unit with the stick; Yes confirms the cell, No puts it back.</summary>
		partial class State_MapMoveSelect_Stick : State<SceneBattle>
		{
			private const float STOP_RADIUS = 0.1f;

			private SceneBattle mScene;
			private TacticsUnitController mController;
			private GridMap<int> mWalkableGrids;
			private Vector3 mStart;
			private Vector2 mBasePos;
			private Vector2 mTargetPos;
			private int mDestX;
			private int mDestY;
			private float mGridSnapTime = -1f;
			private bool mGridSnapping;
			private bool mMoving;
			private bool mMoveStarted;
			private bool mTargetSet;
			private bool mJumping;
			private bool mClickedOK;
			private bool mHasDesiredRotation;
			private Quaternion mDesiredRotation;

			public override void Begin(SceneBattle self)
			{
				mScene = self;
				mController = self.FindUnitController(self.Battle.CurrentUnit);
				mController.AutoUpdateRotation = false;
				mWalkableGrids = self.CreateCurrentAccessMap();
				mController.WalkableField = mWalkableGrids;
				self.ShowWalkableGrids(mWalkableGrids, 0);
				IntVector2 pos = self.CalcCoord(mController.CenterPosition);
				mStart = self.CalcGridCenter(pos.x, pos.y);
				mDestX = pos.x;
				mDestY = pos.y;
				mBasePos = new Vector2(pos.x + 0.5f, pos.y + 0.5f);
				mTargetPos = mBasePos;
				self.SetMoveCamera();
				self.SendInputMoveStart(self.Battle.CurrentUnit);
				self.mBattleUI.CommandWindow.OnYesNoSelect += OnYesNoSelect;
			}

			public override void End(SceneBattle self)
			{
				self.mBattleUI.CommandWindow.OnYesNoSelect -= OnYesNoSelect;
				mController.StopRunning();
				mController.WalkableField = null;
				mController.AutoUpdateRotation = true;
				self.HideGrid();
			}

			private void OnYesNoSelect(bool yes)
			{
				if (yes)
				{
					mClickedOK = mScene.ApplyUnitMovement(false);
					return;
				}
				Reset();
				mScene.GotoMapCommand();
			}

			private void Reset()
			{
				mController.transform.position = mStart;
				mController.CancelAction();
				mScene.SetCameraTarget(mStart);
				mScene.SendInputMoveEnd(mScene.Battle.CurrentUnit, true);
				mMoving = false;
			}

			/// <summary>Cells outside the map or not reachable this turn are blocked.</summary>
			private bool IsGridBlocked(float x, float y)
			{
				int ix = Mathf.FloorToInt(x);
				int iy = Mathf.FloorToInt(y);
				return !mWalkableGrids.isValid(ix, iy) || mWalkableGrids.get(ix, iy) < 0;
			}

			private bool CanMoveToAdj(Vector2 from, Vector2 to)
			{
				return !IsGridBlocked(to.x, to.y) && !(IsGridBlocked(from.x, to.y) && IsGridBlocked(to.x, from.y));
			}

			private bool CanMoveToAdjDirect(Vector2 from, Vector2 to)
			{
				return !IsGridBlocked(from.x, to.y) && !IsGridBlocked(to.x, from.y);
			}

			private bool GridEqualIn2D(Vector2 a, Vector2 b)
			{
				return Mathf.FloorToInt(a.x) == Mathf.FloorToInt(b.x) && Mathf.FloorToInt(a.y) == Mathf.FloorToInt(b.y);
			}
		}
	}
}
