/*
 * Drives the battle scene from the end of a map skill through shield effects, HP events, asset
 * unloading, unit spawning and arena auto-play, and defines the data used to exchange and check
 * multiplayer inputs. Each nested state moves on by calling GotoState, so the order is fixed by
 * those calls: PlaySkill, then SpawnShieldEffects, then TriggerHPEvents, then WaitGC, then
 * WaitForLog. Spawned units also pass through WaitGC before WaitForLog. Received input arrays are
 * split into MultiPlayInput entries by MultiPlayerUnit.RecvInput, checked with IsValid and queued
 * per unit. MultiPlayCheck compares two players' snapshots of turn, HP, positions, directions and
 * random state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using GR;
using SRPG;

namespace SRPG
{
	public partial class SceneBattle : Scene
	{
		partial class State_Map_PlaySkill : State<SceneBattle>
		{
			/// <summary>
			/// Runs in three phases each frame: camera tracking while the instigator is busy, then
			/// the mEndWait countdown, then waiting for HP gauges to settle. Only after all three
			/// does it reset target flags and leave for the shield-effect state.
			/// </summary>
			public override void Update(SceneBattle self)
			{
				if(this.mInstigator.isIdle == false)
				{
					if(this.mActionInfo.skill.CastType == ECastTypes.Jump)
					{
						Vector3 target = self.CalcGridCenter(this.mActionInfo.pos.x, this.mActionInfo.pos.y);
						self.InterpCameraTarget(target);
					}
					else if(this.mActionInfo.skill.EffectType == SkillEffectTypes.Changing || this.mInstigator.GetSkillCameraType() == SkillSequence.MapCameraTypes.FirstTargetCenter)
					{
						// Integer division puts the camera on the grid midpoint between the camera
						// start and the skill target, e.g. start (2,3) and target (7,8) give half
						// (2,2) and center (4,5).
						IntVector2 half = new IntVector2((this.mActionInfo.pos.x - this.mCameraStart.x) / 2, (this.mActionInfo.pos.y - this.mCameraStart.y) / 2);
						Vector3 center = self.CalcGridCenter(this.mCameraStart.x + half.x, this.mCameraStart.y + half.y);
						self.InterpCameraTarget(center);
					}
					return;
				}

				if(this.mEndWait > 0.0f)
				{
					this.mEndWait -= Time.deltaTime;
					return;
				}

				if(self.IsHPGaugeChanging)
				{
					return;
				}

				self.HideAllHPGauges();
				// Clears the per-hit presentation flags on every target so the next action does
				// not replay dodge, defend, critical or backstab effects or drain gems.
				for(int i = 0; i < this.mTargets.Count; i++)
				{
					this.mTargets[i].ShouldDodgeHits = false;
					this.mTargets[i].ShouldPerfectDodge = false;
					this.mTargets[i].ShouldDefendHits = false;
					this.mTargets[i].ShowCriticalEffectOnHit = false;
					this.mTargets[i].ShowBackstabEffectOnHit = false;
					this.mTargets[i].DrainGemsOnHit = 0;
				}

				if(this.mActionInfo.IsRenkei())
				{
					self.ToggleRenkeiAura(false);
				}

				self.RefreshJumpSpots();
				this.mInstigator.AnimateVessel(0.0f, 0.5f);
				FadeController.Instance.BeginSceneFade(Color.white, 0.5f, self.mUnitsInBattle.ToArray(), null);
				self.RefreshUnitStatus(this.mInstigator.Unit);
				self.mSkillNamePlate.Close();
				self.ResetCameraTarget();
				self.GotoState<SceneBattle.State_SpawnShieldEffects>();
			}
		}

		/// <summary>
		/// Plays one effect per dirty shield, one shield at a time, and then hands control to the
		/// HP event state.
		/// </summary>
		class State_SpawnShieldEffects : State<SceneBattle>
		{
			TacticsUnitController mUnit;
			TacticsUnitController.ShieldState mShield;

			public override void Begin(SceneBattle self)
			{
				// Shields are refreshed on all units first so that Dirty reflects this action
				// before the search below.
				for(int i = 0; i < self.mTacticsUnits.Count; i++)
				{
					self.mTacticsUnits[i].UpdateShields();
				}

				if(this.FindChangedShield(out this.mUnit, out this.mShield) == false)
				{
					self.GotoState<SceneBattle.State_TriggerHPEvents>();
					return;
				}

				self.StartCoroutine(this.SpawnEffectsAsync());
			}

			/// <summary>
			/// Scans units in list order and returns the first dirty shield found, or false with
			/// both outputs null when none remain.
			/// </summary>
			private bool FindChangedShield(out TacticsUnitController unit, out TacticsUnitController.ShieldState shield)
			{
				for(int i = 0; i < self.mTacticsUnits.Count; i++)
				{
					for(int j = 0; j < self.mTacticsUnits[i].Shields.Count; j++)
					{
						if(self.mTacticsUnits[i].Shields[j].Dirty)
						{
							unit = self.mTacticsUnits[i];
							shield = self.mTacticsUnits[i].Shields[j];
							return true;
						}
					}
				}
				unit = null;
				shield = null;
				return false;
			}

			/// <summary>
			/// Moves the camera to the shield's unit, waits for the camera to stop, spawns the
			/// effect and waits until the effect object is destroyed before handling the next dirty
			/// shield.
			/// </summary>
			private IEnumerator SpawnEffectsAsync()
			{
				do
				{
					self.SetCameraOffset(GameSettings.Instance.Quest.UnitCamera.transform);
					self.InterpCameraTarget(this.mUnit);
					self.InterpCameraDistance(GameSettings.Instance.GameCamera_SkillCameraDistance);
					while(self.IsCameraMoving)
					{
						yield return null;
					}

					GameObject effectInst = self.SpawnShieldEffect(this.mUnit, this.mShield.Target.skill.SkillParam, (int)this.mShield.Target.hp, (int)this.mShield.Target.hpMax, (int)this.mShield.Target.turn, (int)this.mShield.Target.turnMax);
					while(effectInst != null)
					{
						yield return null;
					}

					// Clearing the flag is what lets the loop finish; without it FindChangedShield
					// would return the same shield again.
					this.mShield.ClearDirty();
				}
				while(this.FindChangedShield(out this.mUnit, out this.mShield));

				// Obsolete shield states are dropped only after every dirty shield has had its
				// effect played.
				for(int i = 0; i < self.mTacticsUnits.Count; i++)
				{
					self.mTacticsUnits[i].RemoveObsoleteShieldStates();
				}

				self.GotoState<SceneBattle.State_TriggerHPEvents>();
			}
		}

		class State_TriggerHPEvents : State<SceneBattle>
		{
			/// <summary>
			/// Asks the event script about each unit in order and stops at the first that yields a
			/// sequence. After that event the wait state returns here, so the scan starts again
			/// from the first unit and ends only once no unit yields a sequence.
			/// </summary>
			public override void Begin(SceneBattle self)
			{
				if(self.mEventScript != null)
				{
					for(int i = 0; i < self.mTacticsUnits.Count; i++)
					{
						self.mEventSequence = self.mEventScript.OnUnitHPChange(self.mTacticsUnits[i]);
						if(self.mEventSequence != null)
						{
							self.GotoState<SceneBattle.State_WaitEvent<SceneBattle.State_TriggerHPEvents>>();
							return;
						}
					}
				}

				self.InterpCameraDistance(GameSettings.Instance.GameCamera_DefaultDistance);
				self.GotoState<SceneBattle.State_WaitGC<SceneBattle.State_WaitForLog>>();
			}
		}

		/// <summary>
		/// Unloads unused assets and then enters the state given as the type argument, so callers
		/// choose the follow-up state.
		/// </summary>
		class State_WaitGC<NextState> : State<SceneBattle> where NextState : State<SceneBattle>, new()
		{
			AsyncOperation mAsyncOp;

			public override void Begin(SceneBattle self)
			{
				this.mAsyncOp = AssetManager.UnloadUnusedAssets();
			}

			public override void Update(SceneBattle self)
			{
				// Polls the unload operation every frame; the scene stays in this state until it
				// reports done.
				if(this.mAsyncOp.isDone == false)
				{
					return;
				}
				self.GotoState<NextState>();
			}
		}

		class State_SpawnUnit : State<SceneBattle>
		{
			LoadRequest mLoadRequest;

			/// <summary>
			/// Takes the unit from the log at the head of the battle log queue, cast to
			/// LogUnitEntry, and removes that entry so it is consumed once.
			/// </summary>
			protected virtual Unit ReadLog()
			{
				LogUnitEntry log = self.mBattle.Logs.Peek as LogUnitEntry;
				Unit unit = log.self;
				self.RemoveLog();
				return unit;
			}

			public override void Begin(SceneBattle self)
			{
				Unit unit = this.ReadLog();
				self.StartCoroutine(this.AsyncWork(unit));
			}

			/// <summary>
			/// Builds the controller for a newly spawned unit, waits for it to load, plays the
			/// summon effect and shows the unit only after its gauge and owner UI exist.
			/// </summary>
			private IEnumerator AsyncWork(Unit unit)
			{
				GameObject newUnit = new GameObject(unit.UnitName, typeof(TacticsUnitController));
				Transform unitTransform = newUnit.transform;
				unitTransform.SetParent(self.mTacticsSceneRoot.transform, false);
				unitTransform.position = self.CalcGridCenter(self.Battle.GetUnitGridPosition(unit));

				TacticsUnitController controller = newUnit.GetComponent<TacticsUnitController>();
				// The controller is registered and kept hidden while its model loads, so the unit
				// does not appear before the summon effect.
				self.mTacticsUnits.Add(controller);
				controller.SetupUnit(unit);
				controller.KeepUnitHidden = true;
				while(controller.IsLoading)
				{
					yield return new WaitForEndOfFrame();
				}

				yield return new WaitForSeconds(0.5f);

				if(self.mSummonUnitEffect != null)
				{
					GameObject smnEff = UnityEngine.Object.Instantiate(self.mSummonUnitEffect, unitTransform.position, unitTransform.rotation) as GameObject;
					if(smnEff != null)
					{
						smnEff.RequireComponent<OneShotParticle>();
					}
				}

				yield return new WaitForSeconds(0.1f);

				controller.InitHPGauge(self.OverlayCanvas, self.GetGaugeTemplateFor(unit));
				controller.ShowHPGauge(false);
				unit.LoadBattleVoice();

				if(self.Battle.IsMultiPlay)
				{
					// Looks up the started player whose index matches the unit's owner to label
					// the unit with its owner.
					JSON_MyPhotonPlayerParam param = PunMonoSingleton<MyPhoton>.Instance.GetMyPlayersStarted().Find(p => p.playerIndex == unit.OwnerPlayerIndex);
					controller.CreateOwnerIndexUI(self.OverlayCanvas, self.mUnitOwnerIndex, param);
					controller.ShowOwnerIndexUI(false);
				}

				yield return new WaitForEndOfFrame();

				controller.SetVisible(true);
				if(self.Battle.IsMultiPlay)
				{
					controller.TurnCount = unit.MoveTurn;
				}

				self.GotoState<SceneBattle.State_WaitGC<SceneBattle.State_WaitForLog>>();
			}
		}

		/// <summary>
		/// Runs the arena battle step by step without input, then saves and submits the result and
		/// restarts on a freshly loaded map.
		/// </summary>
		class State_ArenaCalc : State<SceneBattle>
		{
			GameObject mGoWin;

			public override void Begin(SceneBattle self)
			{
				self.Battle.ArenaCalcStart();
				self.ArenaActionCountSet(self.Battle.ArenaActionCount);
			}

			public override void Update(SceneBattle self)
			{
				if(self.Battle.IsArenaCalc == false)
				{
					return;
				}

				// ArenaCalcStep returning true marks the end of the calculation, which finishes it
				// and starts result submission.
				if(self.Battle.ArenaCalcStep())
				{
					self.Battle.ArenaCalcFinish();
					self.StartCoroutine(this.sendResultStartReplay(self));
				}
			}

			/// <summary>
			/// ArenaEndFinish is set to 1 before SubmitResult and the coroutine waits until it
			/// changes, so the next map starts only after submission completes.
			/// </summary>
			private IEnumerator sendResultStartReplay(SceneBattle self)
			{
				BattleCore.QuestResult result = self.Battle.ArenaCalcResult;
				self.SaveResult();
				GlobalVars.LastQuestResult.Set(result);
				self.mTacticsUnits.Clear();
				self.Battle.ArenaResetQuestData();
				self.ArenaEndFinish = 1;
				self.SubmitResult();
				while(self.ArenaEndFinish == 1)
				{
					yield return null;
				}

				self.Battle.MapStart();
				self.GotoState<SceneBattle.State_LoadMapV2>();
			}
		}

		partial class MultiPlayInput
		{
			public int b;
			public int t;
			public int c; // Command.
			public int u = -1; // Target UnitID.
			public string s = string.Empty; // skill.
			public string i = string.Empty; // item.
			public int gx;
			public int gy;
			public int ul;
			public int d = 1;
			public float x;
			public float z;
			public float r;
			/// <summary>
			/// Rejects input with out-of-range fields before it is queued. Command must be 0 to 10,
			/// the target unit -1 or an index into AllUnits, and a non-empty skill or item name
			/// must exist in GameManager. The grid cell must lie inside the current map.
			/// </summary>
			public bool IsValid(SceneBattle self)
			{
				if(this.b < 0)
				{
					return false;
				}

				if(this.t < 0)
				{
					return false;
				}

				if(this.c < 0 || this.c >= 11)
				{
					return false;
				}

				if(this.u < -1 || this.u >= self.Battle.AllUnits.Count)
				{
					return false;
				}

				if(this.s == null || (this.s != string.Empty && GameManager.Instance.GetSkillParam(this.s) == null))
				{
					return false;
				}

				if(this.i == null || (this.i != string.Empty && GameManager.Instance.GetItemParam(this.i) == null))
				{
					return false;
				}

				if(this.gx < 0 || this.gx >= self.Battle.CurrentMap.Width || this.gy < 0 || this.gy >= self.Battle.CurrentMap.Height)
				{
					return false;
				}

				// EntryBattle accepts direction values 1 to 4; any other command must carry one of
				// the four EUnitDirection values.
				if(this.c == (int)Command.EntryBattle)
				{
					if(this.d != 1 &&
						this.d != 2 &&
						this.d != 3 &&
						this.d != 4)
					{
						return false;
					}
				}
				else
				{
					if(this.d != (int)EUnitDirection.NegativeX &&
						this.d != (int)EUnitDirection.PositiveX &&
						this.d != (int)EUnitDirection.NegativeZ &&
						this.d != (int)EUnitDirection.PositiveZ)
					{
						return false;
					}
				}

				// World x and z may equal the map width or height, so the upper bounds are
				// inclusive.
				if(this.x < 0.0f || this.x > self.Battle.CurrentMap.Width ||
					this.z < 0.0f || this.z > self.Battle.CurrentMap.Height)
				{
					return false;
				}

				return true;
			}

		}

		/// <summary>
		/// Holds one received message in which the same index across the parallel arrays c, u, s,
		/// i, gx, gy, ul, d, x, z and r describes one input.
		/// </summary>
		class MultiPlayRecvData
		{
			public int sq;
			public int h;
			public int b;
			public int pidx;
			public int pid;
			public int uid;
			public int[] c; // Command.
			public int[] u;
			public string[] s; // skill.
			public string[] i; // item.
			public int[] gx;
			public int[] gy;
			public int[] ul;
			public int[] d;
			public float[] x;
			public float[] z;
			public float[] r;
		}

		class MultiPlayCheck
		{
			public int work;
			public int playerIndex;
			public int playerID;
			public int battleTurn;
			public int[] hp;
			public int[] gx;
			public int[] gy;
			public int[] dir;
			public string rnd;

			/// <summary>
			/// Two null arrays count as equal and one null array as unequal; otherwise elements are
			/// compared in order.
			/// </summary>
			private bool IsEqual(int[] s0, int[] s1)
			{
				if(s0 == null && s1 == null)
				{
					return true;
				}
				else if(s0 == null || s1 == null)
				{
					return false;
				}
				else
				{
					return Enumerable.SequenceEqual(s0, s1);
				}
			}

			/// <summary>
			/// Compares turn, HP, grid x, grid y and direction in that order and logs only the
			/// first mismatch. The random state is compared only when both sides have one, so an
			/// empty rnd never causes a mismatch.
			/// </summary>
			public bool IsEqual(MultiPlayCheck dst)
			{
				if(this.battleTurn != dst.battleTurn)
				{
					DebugUtility.LogError("battleTurn not match");
					return false;
				}
				if(IsEqual(this.hp, dst.hp) == false)
				{
					DebugUtility.LogError("hp not match");
					return false;
				}
				if(IsEqual(this.gx, dst.gx) == false)
				{
					DebugUtility.LogError("gx not match");
					return false;
				}
				if(IsEqual(this.gy, dst.gy) == false)
				{
					DebugUtility.LogError("gy not match");
					return false;
				}
				if(IsEqual(this.dir, dst.dir) == false)
				{
					DebugUtility.LogError("dir not match");
					return false;
				}
				if(string.IsNullOrEmpty(this.rnd) == false && string.IsNullOrEmpty(dst.rnd) == false)
				{
					if(this.rnd != dst.rnd)
					{
						DebugUtility.LogError("rnd not match");
						return false;
					}
				}
				return true;
			}

			/// <summary>
			/// Every element is followed by a comma, so {1,2} gives "1,2," and null gives "[null]".
			/// </summary>
			string GetIntListString(int[] a)
			{
				if(a == null)
				{
					return "[null]";
				}
				string s = string.Empty;
				for(int i = 0; i < a.Length; i++)
				{
					s += (a[i].ToString() + ",");
				}
				return s;
			}

			public override string ToString()
			{
				string strBuf = string.Empty;
				strBuf += ("pid:" + this.playerID + 
					"pidx:" + this.playerIndex + 
					" bt:" + this.battleTurn + 
					" gx:" + GetIntListString(this.gx) + 
					" gy:" + GetIntListString(this.gy) + 
					" hp:" + GetIntListString(this.hp) + 
					" dir:" + GetIntListString(this.dir) + 
					"");
				if(string.IsNullOrEmpty(this.rnd) == false)
				{
					strBuf += (" rnd:" + this.rnd);
				}
				return strBuf;
			}
		}

		/// <summary>
		/// Tracks per-player flags for load, sync and disconnect notices; its Begin, Update and End
		/// do nothing.
		/// </summary>
		class MultiPlayer
		{
			public MultiPlayer(SceneBattle self, int playerIndex, int playerID)
			{
				this.PlayerIndex = playerIndex;
				this.PlayerID = playerID;
				this.NotifyDisconnected = false;
				self.MultiPlayLog("[PUN] new MultiPlayer playerIndex:" + playerIndex + " playerID:" + playerID);
			}
			public int PlayerIndex { get; private set; }
			public int PlayerID { get; private set; }
			public bool NotifyDisconnected { get; set; }
			public int RecvInputNum { get; set; }
			public bool FinishLoad { get; set; }
			public bool SyncWait { get; set; }
			public bool SyncResumeWait { get; set; }

			public void Begin(SceneBattle self)
			{
			}
			public void Update(SceneBattle self)
			{
			}
			public void End(SceneBattle self)
			{
			}
		}

		partial class MultiPlayerUnit
		{
			Unit mUnit;
			int mGridX;
			int mGridY;
			Vector3 mTargetPos3D;
			Quaternion mTargetRot;
			EGridSnap mGridSnap;
			bool mIsRunning;
			float mStopTime;
			int mRecvTurnNum;
			int mCurrentTurn;
			float mTurnSec;
			int mTurnCmdNum;
			int mTurnCmdDoneNum;
			bool mBegin;

			public MultiPlayerUnit(SceneBattle self, int unitID, Unit unit, MultiPlayer owner)
			{
				this.Owner = owner;
				this.UnitID = unitID;
				this.mUnit = unit;
				self.MultiPlayLog("[PUN] new MultiPlayerUnit unitID:" + unitID + " name:" + unit.UnitName + " ownerPlayerIndex:" + (owner == null ? 0 : owner.PlayerIndex));
			}
			public MultiPlayer Owner { get; private set; }
			public int UnitID { get; private set; }
			public Unit Unit { get { return this.mUnit; } }
			/// <summary>
			/// Returns true when the unit has not begun, so an inactive unit never blocks.
			/// Otherwise the unit must be snapped to the grid, not running, and have its controller
			/// standing on cell (x, y).
			/// </summary>
			public bool IsMoveCompleted(SceneBattle self, int x, int y, TacticsUnitController controller)
			{
				if(this.mBegin == false)
				{
					return true;
				}
				if(this.mGridSnap != EGridSnap.DONE)
				{
					return false;
				}
				if(this.mIsRunning)
				{
					return false;
				}
				
				IntVector2 pos = self.CalcCoord(controller.transform.position);
				if(pos.x != x || pos.y != y)
				{
					return false;
				}
				return true;
			}
			/// <summary>
			/// The loop length is the longest of these arrays, and an index whose command is
			/// missing or 0 is skipped. A field missing at an index keeps the MultiPlayInput
			/// default, such as u -1 or d 1. For example, c {3,0} with u {5} gives one input with u
			/// 5 and skips index 1.
			/// </summary>
			public void RecvInput(SceneBattle self, MultiPlayRecvData data)
			{
				int listLength = 0;
				listLength = System.Math.Max(listLength, data.c == null ? 0 : data.c.Length);
				listLength = System.Math.Max(listLength, data.u == null ? 0 : data.u.Length);
				listLength = System.Math.Max(listLength, data.s == null ? 0 : data.s.Length);
				listLength = System.Math.Max(listLength, data.i == null ? 0 : data.i.Length);
				listLength = System.Math.Max(listLength, data.gx == null ? 0 : data.gx.Length);
				listLength = System.Math.Max(listLength, data.gy == null ? 0 : data.gy.Length);
				listLength = System.Math.Max(listLength, data.d == null ? 0 : data.d.Length);
				listLength = System.Math.Max(listLength, data.x == null ? 0 : data.x.Length);
				listLength = System.Math.Max(listLength, data.z == null ? 0 : data.z.Length);
				listLength = System.Math.Max(listLength, data.r == null ? 0 : data.r.Length);
				for(int i = 0; i < listLength; i++)
				{
					if(data.c == null || i >= data.c.Length || data.c[i] == 0)
					{
						continue;
					}

					MultiPlayInput input = new MultiPlayInput();
					input.b = data.b;
					// Every input from one message gets the same turn number, and mRecvTurnNum
					// advances once per message even when no input is accepted.
					input.t = this.mRecvTurnNum;
					input.c = data.c == null || i >= data.c.Length ? input.c : data.c[i];
					input.u = data.u == null || i >= data.u.Length ? input.u : data.u[i];
					input.s = data.s == null || i >= data.s.Length ? input.s : data.s[i];
					input.i = data.i == null || i >= data.i.Length ? input.i : data.i[i];
					input.gx = data.gx == null || i >= data.gx.Length ? input.gx : data.gx[i];
					input.gy = data.gy == null || i >= data.gy.Length ? input.gy : data.gy[i];
					input.ul = data.ul == null || i >= data.ul.Length ? input.ul : data.ul[i];
					input.d = data.d == null || i >= data.d.Length ? input.d : data.d[i];
					input.x = data.x == null || i >= data.x.Length ? input.x : data.x[i];
					input.z = data.z == null || i >= data.z.Length ? input.z : data.z[i];
					input.r = data.r == null || i >= data.r.Length ? input.r : data.r[i];
					if(input.IsValid(self) == false)
					{
						DebugUtility.LogError("[PUN] illegal input recv.");
						continue;
					}
					if(input.c == (int)Command.MoveEnd)
					{
						self.MultiPlayLog("[PUN] recv MOVE_END");
					}
					else if(input.c == (int)Command.EntryBattle)
					{
						self.MultiPlayLog("[PUN] recv ENTRY_BATTLE");
					}
					else if(input.c == (int)Command.GridEvent)
					{
						self.MultiPlayLog("[PUN] recv GRID_EVENT");
					}
					else if(input.c == (int)Command.UnitEnd)
					{
						self.MultiPlayLog("[PUN] recv UNIT_END");
					}
					else if(input.c == (int)Command.TimeLimit)
					{
						self.MultiPlayLog("[PUN] recv TIME_LIMIT");
					}
					this.mRecv.Add(input);
				}
				this.mRecvTurnNum++;
				self.MultiPlayLog("[PUN]RecvInput from unitID:" + this.UnitID + " " + this.mRecvTurnNum + " sq:" + data.sq + " b:" + data.b + "/" + self.UnitStartCountTotal);
			}

			/// <summary>
			/// A second call before End does nothing. Counters reset and queued inputs from before
			/// the current unit start count are discarded, even when the controller is missing or
			/// the unit is dead.
			/// </summary>
			public void Begin(SceneBattle self)
			{
				if(this.mBegin)
				{
					return;
				}
				this.mBegin = true;
				this.mRecvTurnNum = 0;
				this.mCurrentTurn = 0;
				this.mTurnSec = 0.0f;
				this.mTurnCmdNum = -1;
				this.mTurnCmdDoneNum = 0;
				this.mRecv.RemoveAll((r) => { return (r.b < self.mUnitStartCountTotal); });
				this.mTargetPos3D = self.CalcGridCenter(this.mUnit.x, this.mUnit.y);
				TacticsUnitController controller = self.FindUnitController(this.mUnit);
				self.MultiPlayLog("[PUN]Begin MultiPlayer" + 
					" unitID: " + this.UnitID + 
					" name:" + this.mUnit.UnitName + 
					" ux:" + this.mUnit.x + 
					" uy:" + this.mUnit.y + 
					" dir:" + this.mUnit.Direction + 
					" sx:" + this.mUnit.startX + 
					" sy:" + this.mUnit.startY);
				if(controller == null || this.mUnit.IsDead)
				{
					return;
				}
				this.mTargetRot = controller.transform.rotation;
				// Rotation is turned off here and turned back on in End.
				controller.AutoUpdateRotation = false;
				this.mGridSnap = EGridSnap.DONE;
				this.mIsRunning = false;
				this.mStopTime = 0.0f;
				this.mGridX = this.mUnit.x;
				this.mGridY = this.mUnit.y;
				controller.WalkableField = self.CreateCurrentAccessMap();
				controller.ShowOwnerIndexUI(true);
			}

			/// <summary>
			/// Stops any running animation and snaps the controller to the unit's grid cell, so the
			/// shown position matches the unit's grid coordinates.
			/// </summary>
			public void End(SceneBattle self)
			{
				if(this.mBegin == false)
				{
					return;
				}
				this.mBegin = false;
				TacticsUnitController controller = self.FindUnitController(this.mUnit);
				if(controller != null)
				{
					if(this.mIsRunning)
					{
						this.mIsRunning = false;
						controller.StopRunning();
					}
					controller.transform.position = self.CalcGridCenter(this.mUnit.x, this.mUnit.y);
					controller.AutoUpdateRotation = true;
					controller.WalkableField = null;
					controller.ShowOwnerIndexUI(false);
				}
				self.MultiPlayLog("MultiPlayerEnd. ux:" + this.mUnit.x + " uy:" + this.mUnit.y + " gx:" + this.mGridX + " gy:" + this.mGridY);
			}

			/// <summary>
			/// Keeps the given x and z and takes the height from the center of the grid cell that
			/// contains that point.
			/// </summary>
			private Vector3 GetPosition3D(SceneBattle self, float x, float z)
			{
				Vector3 pos3D = new Vector3(x, 0.0f, z);
				IntVector2 pos = self.CalcCoord(pos3D);
				pos3D.y = self.CalcGridCenter(pos.x, pos.y).y;
				return pos3D;
			}

			EUnitDirection mDir = EUnitDirection.NegativeX;
			/// <summary>
			/// Queue of validated inputs received for this unit; Begin removes entries from before
			/// the current unit start count.
			/// </summary>
			List<MultiPlayInput> mRecv = new List<MultiPlayInput>();
		}
	}
}
