/*
 * Battle-scene states that move units on the map and consume the battle log queue. The stick state
 * turns virtual-stick velocity into a target cell one step from a base cell. It then turns and
 * runs the unit controller toward that cell, snaps it to the grid centre after an idle delay, and
 * sends its position while EntryBattleMultiPlayTimeUp is briefly cleared. The log-driven states
 * Peek the head of mBattle.Logs, act on that entry, call RemoveLog, and hand control to
 * State_WaitForLog, map command or another state. State_MapDead queues enemy drops in
 * mDroppedTreasures, and State_Treasure turns them into boxes and clears the list.
 */
#pragma warning disable 219

using System;
using UnityEngine;
using GR;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using SRPG;


namespace SRPG
{
	public partial class SceneBattle : Scene
	{


		//=====================================================================
		//	state
		//=====================================================================


		//---------------------------------------------------------------------
		/// <summary>
		/// ユニットの歩行を操作する。
		/// </summary>
		//---------------------------------------------------------------------
		partial class State_MapMoveSelect_Stick : State<SceneBattle>
		{
			/// <summary>
			/// targetPosがいるとこと同じ高さの段差に飛び移ろうとしていたら、targetPosをbasePosに縛る。
			/// あるいは、basePosから見て、キー入力方向にある歩行可能２マスのうち、
			/// 優先順位の高いほうに飛び移ろうとするよう、targetPosを再設定する。
			/// </summary>
			/// <param name="basePos"></param>
			/// <param name="targetPos"></param>
			/// <param name="inputDir"></param>
			private void AdjustTargetPos(ref Vector2 basePos, ref Vector2 targetPos, Vector2 inputDir, Vector2 unitPos)
			{
				// When the direct step from base to target is allowed, the target is kept and
				// nothing else runs.
				if (CanMoveToAdj(basePos, targetPos))
					return;
				
				bool adjFixed = false;
				// adjDir is the unit vector from base toward the first target; targetScore
				// projects the unit's offset from the base cell onto it, so a negative score means
				// the unit has already moved back past the base.
				Vector3 adjDir = (targetPos - basePos).normalized;
				float targetScore = Vector3.Dot(adjDir, (Vector3)(unitPos - basePos));
				// A replacement cell is searched for only if the unit is no more than STOP_RADIUS
				// behind the base along that direction; otherwise the code falls through and the
				// target collapses onto the base.
				if (targetScore >= -STOP_RADIUS)
				{
					// targetPosを修正する。
					Vector2[] dirPosTbl = new Vector2[]
						{
							new Vector2(-1, 1),
							new Vector2(0, 1),
							new Vector2(1, 1),
							new Vector2(1, 0),
							new Vector2(1, -1),
							new Vector2(0, -1),
							new Vector2(-1, -1),
							new Vector2(-1, 0),
						};

					// Scores are cosines between the input and each of the eight neighbour
					// offsets, so inputDir is normalised in place before use.
					float[] dirScoreTbl = new float[dirPosTbl.Length];
					inputDir.Normalize();

					for (int k = 0; k < dirPosTbl.Length; ++k)
					{
						// Example for input (1,0): offset (1,0) scores 1, (1,1) and (1,-1) score
						// about 0.707, (0,1) and (0,-1) score 0, and the left-pointing offsets
						// score negative.
						dirScoreTbl[k] = Vector2.Dot(dirPosTbl[k].normalized, inputDir);
					}

					// Exchange sort into descending score order; both arrays are swapped together
					// so each offset stays paired with its score.
					for (int k = 0; k < dirPosTbl.Length; ++k)
					{
						for (int m = k + 1; m < dirPosTbl.Length; ++m)
						{
							if (dirScoreTbl[k] < dirScoreTbl[m])
							{
								GameUtility.swap(ref dirScoreTbl[k], ref dirScoreTbl[m]);
								GameUtility.swap(ref dirPosTbl[k], ref dirPosTbl[m]);
							}
						}
					}

					Vector2 tmpPos = Vector2.zero;
					// Index 0, the best-aligned offset, is skipped because it is the same
					// 45-degree rounding of the input that the caller already tried as the first
					// target.
					for (int k = 1; k < dirPosTbl.Length; ++k)	// 約90度（射影が90度の３割）先の方向までを優先に移動先を探す。
					{
						// A score below 0.5 means the offset is more than 60 degrees from the
						// input; the list is sorted, so no later entry can qualify either.
						if (dirScoreTbl[k] < 0.5f)
							break;

						tmpPos.x = basePos.x + dirPosTbl[k].x;
						tmpPos.y = basePos.y + dirPosTbl[k].y;
						// The caller passes mBasePos by reference as basePos, so the field and the
						// parameter hold the same cell here.
						if (CanMoveToAdj(mBasePos, tmpPos))
						{
							targetPos = tmpPos;
							adjFixed = true;
							break;
						}
					}
				}

				// If no alternative was found, or no search ran and the original step is blocked,
				// the unit is held on its base cell.
				if (!adjFixed || !CanMoveToAdj(basePos, targetPos))
					targetPos = basePos;
			}


			/// <summary>
			/// Stick velocity relative to the main camera, or zero when no VirtualStick instance
			/// exists.
			/// </summary>
			private Vector2 Velocity
			{
				get
				{
					if (VirtualStick.Instance != null)
					{
						return VirtualStick.Instance.GetVelocity(Camera.main.transform);
					}

					return Vector2.zero;
				}
			}


			/// <summary>
			/// The camera target follows the controller on the ground plane, using world x and z.
			/// </summary>
			void SyncCameraPosition()
			{
				Vector3 pos = mController.transform.position;
				mScene.SetCameraTarget(pos.x, pos.z);
			}


			public override void Update(SceneBattle self)
			{
				// While a grid-snap StepTo is running, only the camera is updated, and the rest of
				// Update is skipped until the controller goes idle.
				if (mGridSnapping)
				{
					// grid snap でstepTo している途中。
					SyncCameraPosition();
					if (mController.isIdle)
					{
						// grid snap の後片付け。
						mGridSnapping = false;
					}
					else
						return;
				}

				if (!mMoving)
				{
					// 未移動状態でgridSnapTimeがタイムアップであらば・・・。
					if (mGridSnapTime <= 0 && self.Battle.EntryBattleMultiPlayTimeUp)
					{
						// The flag is true on entry here; the Send calls below run with it
						// cleared, and it is set back to true afterwards.
						self.Battle.EntryBattleMultiPlayTimeUp = false;

						Unit curUnit = self.Battle.CurrentUnit;

						EUnitDirection facing = mController.CalcUnitDirectionFromRotation();
	
						// The unit is committed at its last reached cell mDestX, mDestY with the
						// controller's current facing; on success, grid, move and move-end inputs
						// are sent, and on failure the state resets.
						if (self.Battle.MoveMultiPlayer(curUnit, mDestX, mDestY, facing))
						{
							self.SendInputGridXY(curUnit, curUnit.x, curUnit.y, curUnit.Direction);
							self.SendInputMove(curUnit, mController);
							self.SendInputMoveEnd(curUnit,false);

							DebugUtility.Log("MoveEnd x:" + curUnit.x + " y:" + curUnit.y + " action:" + mController.IsPlayingFieldAction);
						}
						else
						{
							Reset();
						}
						
						self.SendInputUnitTimeLimit(curUnit);
						self.SendInputFlush();
						
						self.Battle.EntryBattleMultiPlayTimeUp = true;

						// Setting mClickedOK makes the next Update leave for State_WaitForLog.
						mClickedOK = true;
						self.CloseBattleUI();
						self.GotoMapCommand();
						return;
					}
				}
				
				if (mClickedOK)
				{
					self.GotoState_WaitSignal<State_WaitForLog>();
					return;
				}

				ObjectAnimator animator = ObjectAnimator.Get(Camera.main);
				// Input is held until the camera animation has finished.
				if (animator.isMoving)
				{
					// まだカメラの移動が始まっていない状態。
					return;
				}

				if (mController.IsPlayingFieldAction)
				{
					// ジャンプ中だ。
					SyncCameraPosition();
					return;
				}

				// On the first frame after a field action ends, one final move input is sent, so
				// the landing position is reported once.
				if (mJumping)
				{
					mJumping = false;
					// Save, clear, send, restore: the Send call runs with the flag false, and the
					// flag's earlier value is kept.
					bool bSendMultiPlayForceFlag = mScene.Battle.EntryBattleMultiPlayTimeUp;
					self.Battle.EntryBattleMultiPlayTimeUp = false;
					self.SendInputMove(self.Battle.CurrentUnit, mController);
					self.Battle.EntryBattleMultiPlayTimeUp = bSendMultiPlayForceFlag;
				}

				Transform trans = mController.transform;

				// Unit position on the map plane: world x, and world z minus the tactics root's z
				// offset, so it can be compared with grid coordinates.
				Vector2 unitPos = new Vector2(trans.position.x, trans.position.z);
				unitPos.y -= self.mTacticsSceneRoot.transform.position.z;

				// On arrival the target becomes the new base, and the destination cell is its
				// floor; for example, a target of (5,2) makes the destination cell 5,2.
				if ( mTargetSet && GridEqualIn2D(unitPos, mTargetPos))
				{
					// ユニットが目的地に到達したら。
					mBasePos = mTargetPos;
					mDestX = Mathf.FloorToInt(mBasePos.x);
					mDestY = Mathf.FloorToInt(mBasePos.y);

					bool bSendMultiPlayForceFlag = mScene.Battle.EntryBattleMultiPlayTimeUp;
					self.Battle.EntryBattleMultiPlayTimeUp = false;

					// マルチのみ、待機した場合も送信する
					self.SendInputGridXY(self.Battle.CurrentUnit, mDestX, mDestY, self.Battle.CurrentUnit.Direction);
					self.Battle.EntryBattleMultiPlayTimeUp = bSendMultiPlayForceFlag;
				}

				// 速度
				Vector2 velocity = Velocity;

				//マルチかつ相手から入力時は入力させない
				if ( self.Battle.EntryBattleMultiPlayTimeUp )
				{
					// While the flag is set, stick input is ignored, so the frame runs the
					// no-input branch below.
					velocity = Vector2.zero;
				}

				if (velocity.sqrMagnitude > 0)
				{
					// 入力がある
					if (!mMoveStarted)
					{
						mMoveStarted = true;
					}

					// 移動目標マスを選択。
					{
						// The angle is rounded to the nearest multiple of 45 degrees; for velocity
						// (1,0.5), atan2 gives 26.57, (26.57+22.5)/45 = 1.09, the floor is 1, so
						// the result is 45 degrees and the target becomes base+(1,1).
						float deg = Mathf.Atan2(velocity.y, velocity.x) * Mathf.Rad2Deg;
						deg = Mathf.Floor((deg + 22.5f) / 45) * 45; 	// 斜め移動を決定。22.5 deg  = 45 * 0.5 deg.
						float cos = Mathf.Cos(deg * Mathf.Deg2Rad);
						float sin = Mathf.Sin(deg * Mathf.Deg2Rad);

						// Float cosine or sine of 90 degrees is not exactly zero, and Mathf.Sign
						// would turn that tiny value into ±1, so anything under 0.0001 counts as
						// no step on that axis.
						float signCos = (Mathf.Abs(cos) < 0.0001f) ? 0 : Mathf.Sign(cos);
						float signSin = (Mathf.Abs(sin) < 0.0001f) ? 0 : Mathf.Sign(sin);

						mTargetPos.x = mBasePos.x + signCos; 	// 目標移動位置を新規設定する。
						mTargetPos.y = mBasePos.y + signSin;

						// The first target may be replaced by a better neighbour or collapsed onto
						// the base.
						AdjustTargetPos(ref mBasePos, ref mTargetPos, velocity, unitPos);

 						// The desired facing uses the raw stick direction, not the 45-degree step.
 						Vector3 forward = new Vector3(velocity.x, 0, velocity.y);
						mDesiredRotation = Quaternion.LookRotation(forward);
						mHasDesiredRotation = true;
					}

					mTargetSet = true;

					GameSettings settings = GameSettings.Instance;

					// grid snap 時間を設定
					mGridSnapTime = settings.Quest.GridSnapDelay;
				}
				else
				{
					// ユニットの入力がなくなったので、歩行モーションを停止。 
					mMoving = false;
					mTargetSet = false;
					mController.StopRunning();

					// The countdown runs only after any pending turn has finished; when it reaches
					// zero, the controller steps to the centre of the destination cell and
					// snapping takes over at the top of Update.
					if (mGridSnapTime >= 0 && !mHasDesiredRotation)
					{
						mGridSnapTime -= Time.deltaTime;
						if (mGridSnapTime <= 0)
						{
							Grid grid = self.mBattle.CurrentMap[mDestX, mDestY];
							mController.StepTo(self.CalcGridCenter(grid));
							mGridSnapping = true;
						}
					}
				}

				Quaternion targetRotation = Quaternion.identity;

				Vector3 moveDir = Vector3.zero;
				if (mTargetSet)
				{
					// Diagonal sliding: if the direct step is not allowed and the cell reached by
					// moving along y first is blocked, only x moves; if the cell reached by moving
					// along x first is blocked, only y moves. moveDir.x and .y hold map x and z.
					if (CanMoveToAdjDirect(mBasePos, mTargetPos))
						moveDir = mTargetPos - unitPos;
					else if (IsGridBlocked(unitPos.x, mTargetPos.y))
						moveDir.x = mTargetPos.x - unitPos.x;
					else if (IsGridBlocked(mTargetPos.x, unitPos.y))
						moveDir.y = mTargetPos.y - unitPos.y;
					else
						moveDir = mTargetPos - unitPos;

					//進む量が少ないのであれば停止 
					if(moveDir.magnitude < STOP_RADIUS)
					{
						// A remaining distance under STOP_RADIUS counts as arrived, which avoids
						// jitter around the target.
						moveDir = Vector2.zero;
						//ここで何度もStopRunningはしたくない
					}
				}

				bool isMoving = moveDir.sqrMagnitude > 0;

				if (mHasDesiredRotation || isMoving)
				{
					if (isMoving)
					{
						// moveDir.y is map depth, so it becomes the world z of the facing.
						targetRotation = Quaternion.LookRotation(new Vector3(moveDir.x, 0, moveDir.y));
					}
					else
					{
						targetRotation = mDesiredRotation;
					}

 					GameSettings settings = GameSettings.Instance;
					// Stick magnitude sets the speed; Mathf.Lerp below clamps it to the 0 to 1
					// range.
					float speedRate = velocity.magnitude;
					float moveRate = 0f;

					if (mMoving)
					{
						// 移動並みにrotationするならば、stickによらない一定の旋回速度をかける。
						moveRate = speedRate;
						// While already moving, the unit turns at half the standing rate and is
						// not slowed down by the remaining angle.
						trans.rotation = Quaternion.Slerp(trans.rotation, targetRotation, Time.deltaTime * 5f);
					}
					else
					{
						//停止時のみ回転
						trans.rotation = Quaternion.Slerp(trans.rotation, targetRotation, Time.deltaTime * 10f);
						// Remaining angle after this frame's turn, in degrees.
						float remainAngle = Quaternion.Angle(targetRotation, trans.rotation);

						// stickの向きに少しでもrotationの差があるならば、移動状態にする。
						if (speedRate > STOP_RADIUS)
						{
							// Within 1 degree of the target facing, the unit switches into the
							// moving state at full stick speed.
							if (remainAngle < 1f)
							{
								// rotationの誤差が少ないなら、移動状態にする。
								mMoving = true;
								moveRate = speedRate;
							}
							else
							{
								// rotationの差が大きいなら、回転角度に比例した歩行率に減らす。
								// 重み付けによってはseveral frame で mMoving状態にならないかもしれない。
								const float ANGULAR_DIFF_THRESHOLD = 15f;
								// Example: 6 degrees left gives a weight of 1-6/15 = 0.6, so the
								// unit walks at 60% of stick speed; at 15 degrees or more it only
								// turns.
								float diffWeight = Mathf.Clamp01(1f - remainAngle / ANGULAR_DIFF_THRESHOLD);
								moveRate = speedRate * diffWeight;
							}
						}

						// Snaps exactly onto the target facing and clears the pending turn, which
						// also allows the grid-snap countdown to start.
						if (remainAngle < 1f)
						{
							// rotationの残りが減れば終了。
							trans.rotation = targetRotation;
							mHasDesiredRotation = false;
						}
					}

					if ((moveRate > 0) && isMoving)
					{
						mController.StartRunning();

						// Speed lies between the configured minimum and maximum; moveRate 0.5
						// gives their midpoint.
						float moveSpeed = Mathf.Lerp(settings.Quest.MapRunSpeedMin, settings.Quest.MapRunSpeedMax, moveRate);
						Vector3 moveVel = new Vector3(moveDir.x, 0, moveDir.y).normalized * moveSpeed;

						// When the controller starts a field action, the destination becomes the
						// floored action point, the target and pending turn are cleared, and
						// mJumping defers the move report until the action ends.
						if (mController.TriggerFieldAction(moveVel, false))
						{
							// カメラが移動し、動作が終わるまでは、次の入力を受け付けない。
							Vector2 point = mController.FieldActionPoint;
							mDestX = Mathf.FloorToInt(point.x);
							mDestY = Mathf.FloorToInt(point.y);

							mHasDesiredRotation = false;
							mTargetSet = false;
							mJumping = true;

							bool bSendMultiPlayForceFlag = mScene.Battle.EntryBattleMultiPlayTimeUp;

							self.Battle.EntryBattleMultiPlayTimeUp = false;
							self.SendInputGridXY(self.Battle.CurrentUnit, mDestX, mDestY, self.Battle.CurrentUnit.Direction);
							self.Battle.EntryBattleMultiPlayTimeUp = bSendMultiPlayForceFlag;
						}
						else
						{
							// Otherwise the unit is moved directly by velocity times frame time.
							trans.position += moveVel * Time.deltaTime;
						}
					}

					// A move input is sent on every frame in which the unit turns or moves.
					bool bSendFroceFlag =  mScene.Battle.EntryBattleMultiPlayTimeUp;
					
					self.Battle.EntryBattleMultiPlayTimeUp = false;
					self.SendInputMove(self.Battle.CurrentUnit, mController);
					self.Battle.EntryBattleMultiPlayTimeUp = bSendFroceFlag;
				}

				// カメラの更新。
				SyncCameraPosition();
			}

		}//State_MapMoveSelect_Stick




		//---------------------------------------------------------------------
		/// <summary>
		/// ユニットが予定ルートを移動している。
		/// </summary>
		//---------------------------------------------------------------------
		class State_AnimateMove : State<SceneBattle>
		{
			Unit mMovingUnit;
			TacticsUnitController mController;
			bool mMoveUnit;
			Vector3 mStartPosition;
			Vector3 mEndPosition;
			/// <summary>
			/// Counts down from 1, scaled by AiUnit_MoveWait, before a logged move starts.
			/// </summary>
			float mWaitCount = 1.0f;

			public State_AnimateMove()
			{
			}
			
			public override void Begin(SceneBattle self)
			{
				// The head log must be a LogMapMove; its unit is the one to animate.
				LogMapMove log = (LogMapMove)self.mBattle.Logs.Peek;
				this.mMovingUnit = log.self;
				this.mController = self.FindUnitController(this.mMovingUnit);

				this.mController.WalkableField = self.CreateCurrentAccessMap();

				// マルチかつ敵移動時は、移動させない フラグが降りているなら移動させている
				this.mMoveUnit = log.auto || mMovingUnit.IsUnitFlag(EUnitFlag.ForceMoved);
				// In multiplay, a unit that is not under auto control is still moved while
				// EntryBattleMultiPlayTimeUp is set.
				if ((self.Battle.IsMultiPlay && self.Battle.IsUnitAuto(mMovingUnit) == false && self.Battle.EntryBattleMultiPlayTimeUp == true))
				{
					this.mMoveUnit = true;
				}

				// 移動 log だが、コントローラの向き、位置、ユニットの向き、位置が同じだった場合は、動かさないようにする
				IntVector2 curPos = self.CalcCoord(this.mController.CenterPosition);
				EUnitDirection curUnitDir = this.mController.CalcUnitDirectionFromRotation();
				// If the controller already stands on the unit's cell and faces its direction,
				// there is nothing to animate.
				if (curPos.x == mMovingUnit.x && curPos.y == mMovingUnit.y && curUnitDir == mMovingUnit.Direction)
				{
					this.mMoveUnit = false;
				}

				// カメラの追従を止める。
				self.mUpdateCameraPosition = false;

				if (this.mMoveUnit)
				{
					// 歩行可能なマスを表示する。
					self.ShowWalkableGrids(self.CreateCurrentAccessMap(), 0);
				}
				else
				{
					// 無効な移動 log を捨てる。
					while (self.mBattle.Logs.Num > 0 && self.mBattle.Logs.Peek is LogMapMove)
					{
						// Discards the run of consecutive move logs for this unit, stopping at
						// another unit's log or at a log of another type.
						LogMapMove moveLog = (LogMapMove)self.mBattle.Logs.Peek;
						if (moveLog.self != this.mMovingUnit)
							break;

						self.RemoveLog();
					}
				}
			}
			
			public override void Update(SceneBattle self)
			{
				// 移動を開始するならば・・・。
				if (this.mMoveUnit)
				{
					// 連続移動するユニットの視認性が最低限確保されていないので、ウェイトを駆ける。
					var waitCount = GameSettings.Instance.AiUnit_MoveWait;
					// Example: with AiUnit_MoveWait at 2 and 60 frames per second, each frame
					// subtracts 1/30, so the move starts after about 30 frames.
					float deltaTime = waitCount * Time.deltaTime;
					float lastWaitCount = this.mWaitCount;
					this.mWaitCount -= deltaTime;
					if (0f < this.mWaitCount)
						return;

					// StateBegin からUpdateの最初に通ったか判別。
					if (0f < lastWaitCount)
						// ウェイトを終了したので、移動させる。
						Move();
				}
				
				// 移動完了?
				if (!this.mController.isIdle)
				{
					// ギミック更新
					self.OnGimmickUpdate();

					// カメラ追従は完全にOffにする
					return;
				}

				// 自動カメラリセット
				self.ResetCameraTarget();

				// Camera follow is turned back on after the move, because Begin turned it off.
				self.mUpdateCameraPosition = true;

				// Remaining logs go to State_WaitForLog; with none left, map command is reopened.
				if (self.mBattle.Logs.Num > 0)
				{
					self.GotoState<State_WaitForLog>();
				}
				else
				{
					// 移動中に敵増援がくることがあるのでこれを追加。 
					// 余分にWaitが入ることはあるかもしれない
					self.GotoMapCommand();
				}	

			}
			
			void Move()
			{
				// Counts the consecutive LogMapMove entries from the head that belong to the same
				// unit; the count is at least one because the head entry itself matches.
				LogMapMove log = (LogMapMove)self.mBattle.Logs.Peek;

				//まず作戦に指定されているログ数を数える
				int count = 0;
				for (int i = 0; i < self.mBattle.Logs.Num; i++)
				{
					if (!(self.mBattle.Logs[i] is LogMapMove))
						break;

					LogMapMove moveLog = (LogMapMove)self.mBattle.Logs[i];
					if (moveLog == null || moveLog.self != log.self)
						break;

					count++;
				}

				//読み込んだログを元に移動経路を生成する
				BattleMap map = self.mBattle.CurrentMap;
				Vector3[] wayPoints = new Vector3[count];
				// Each pass Peeks the head again because RemoveLog advances the queue; each
				// removed log adds the centre of its ex, ey cell as a waypoint.
				for (int i = 0; i < count; ++i)
				{
					LogMapMove moveLog = (LogMapMove)self.mBattle.Logs.Peek;
					Grid grid = (Grid)map[moveLog.ex, moveLog.ey];
					wayPoints[i] = self.CalcGridCenter(grid);

					self.RemoveLog();
				}

				this.mStartPosition = wayPoints[0];
				this.mEndPosition = wayPoints[wayPoints.Length - 1];

				// The camera is shifted by the start-to-end offset over the move's duration, so
				// its framing of the unit stays the same.
				float duration = mController.StartMove(wayPoints);

				//カメラアニメーション
				Vector3 toPosition = Camera.main.transform.position + (mEndPosition - mStartPosition);
				ObjectAnimator.Get(Camera.main.transform)
					.AnimateTo(toPosition, Camera.main.transform.rotation, duration, ObjectAnimator.CurveType.EaseInOut);
			}
		}



		//---------------------------------------------------------------------
		/// <summary>
		/// マップ移動後にユニットが死亡した。
		/// </summary>
		//---------------------------------------------------------------------
		class State_MapDead : State<SceneBattle>
		{
			TacticsUnitController mController;
			bool mIsPlayDead;
			DeadTypes mDeadType;
			bool mIsCountDownStart = false;


			public State_MapDead()
			{
			}
			

			public override void Begin(SceneBattle self)
			{
				// The head log must be a LogDead; the log is removed at the end of Begin whether
				// or not a controller is found.
				LogDead log = (LogDead)self.mBattle.Logs.Peek;
				this.mController = self.FindUnitController(log.self);
				if (this.mController != null)
				{
                    this.mController.LoadDeathAnimation(TacticsUnitController.DeathAnimationTypes.Normal);
					// Only enemies with an enabled drop queue treasure; the entry is placed at the
					// controller's position and used later by State_Treasure.
					if (log.self.Side == EUnitSide.Enemy && log.self.Drop != null && log.self.Drop.IsEnableDrop() )
					{
						var info = new TreasureSpawnInfo();
						info.Drop = log.self.Drop;
						info.Position = this.mController.transform.position;
						self.mDroppedTreasures.Add(info);
					}

					// 死亡タイプを記録しておく
					this.mDeadType = log.type;
					// For a death-sentence death, the camera zoom and follow start here, and the
					// countdown begins in Update once the unit is centred.
					if(this.mDeadType == DeadTypes.DeathSentence)
					{
						OnDeathSentenceEnd();
					}
				}
				self.RemoveLog();
			}

			public override void Update(SceneBattle self)
			{
				if (this.mController != null)
				{
					// Nothing runs until the death animation has loaded.
					if (this.mController.IsLoading)
						return;

					// カウントダウン死亡なら。
					if(this.mDeadType == DeadTypes.DeathSentence)
					{
						// Waits until the camera has centred the unit and the countdown animation
						// has finished playing.
						OnDeathSentenceUpdate();

						if (!this.mIsCountDownStart)
							return;

						if (this.mController.IsDeathSentenceCountDownPlaying())
							return;
					}

					// The death plays only once; the controller is then taken out of mTacticsUnits
					// and its HP gauge is hidden.
					if (!this.mIsPlayDead)
					{
						this.mController.PlayDead(TacticsUnitController.DeathAnimationTypes.Normal);
						self.OnUnitDeath(this.mController.Unit);
						self.mTacticsUnits.Remove(this.mController);
						this.mIsPlayDead = true;
						this.mController.ShowHPGauge(false);
					}
				}
				else if (this.mIsPlayDead)
				{
					// ギミック更新
					self.OnGimmickUpdate();
				}
				else
				{
					// With no controller and no death played, the state moves on after the GC
					// wait.
					self.GotoState<State_WaitGC<State_WaitForLog>>();
				}
				// This check runs after the branches above, so queued treasure sends the state to
				// State_Treasure, behind the GC wait, on the same frame the death is started.
				if (self.mDroppedTreasures.Count > 0)
				{
					self.GotoState<State_WaitGC<State_Treasure>>();
				}
				else if (this.mIsPlayDead && this.mController == null)
				{
					self.GotoState<State_WaitGC<State_WaitForLog>>();
				}
			}

			private void OnDeathSentenceEnd()
			{
				// カメラズーム
				self.InterpCameraDistance(GameSettings.Instance.GameCamera_DefaultDistance);

				// カメラ追従
				self.InterpCameraTarget(this.mController);
			}
			private void OnDeathSentenceUpdate()
			{
				// カウントダウン開始しているなら何もしない
				if (mIsCountDownStart)
					return;

				// カメラの中心にコントローラが来たらカウントダウン開始
				{
					// Horizontal offset between the camera target and the unit; its squared length
					// is compared with SceneBattle.RenkeiSceneBrightness as the centring
					// threshold.
					Vector3 centerpos = self.mCameraTarget - this.mController.transform.position;
					centerpos.y = 0.0f;
					if((centerpos.magnitude*centerpos.magnitude) < SceneBattle.RenkeiSceneBrightness)
					{
						mController.DeathSentenceCountDown(true, 1f);
						mIsCountDownStart = true;
					}
				}
			}
		}



		//---------------------------------------------------------------------
		/// <summary>
		/// ユニットをマップ上で蘇生させてから、次のステートに遷移させる。
		/// </summary>
		//---------------------------------------------------------------------
		class State_MapRevive : State_SpawnUnit
		{
			public State_MapRevive()
			{
			}
	
			/// <summary>
			/// Takes the revived unit from the LogRevive at the head, removes that log, and returns
			/// the unit to the base state.
			/// </summary>
			protected override Unit ReadLog()
			{
				LogRevive log = (LogRevive)self.mBattle.Logs.Peek;
				Unit unit = log.self;
				self.RemoveLog();
				return unit;
			}
		}



		//---------------------------------------------------------------------
		/// <summary>
		/// 宝箱やレバーをピックアップする。
		/// </summary>
		//---------------------------------------------------------------------
		class State_PickupGimmick : State< SceneBattle >
		{
			SceneBattle mScene;
			TacticsUnitController mUnitController;
			TacticsUnitController mGimmickController;
			Unit.UnitDrop mDrop;
			MapPickup mPickup;
			bool mLoadFinished;
			bool mItemDrop;
			LogMapEvent mLog;
			DropItemEffect mDropItemEffect;

			
			public State_PickupGimmick()
			{
			}
			
			public override void Begin(SceneBattle self)
			{
				// In the event log, target is the gimmick being picked up and self is the unit
				// picking it up.
				this.mLog = (LogMapEvent)self.mBattle.Logs.Peek;
				this.mScene = self;
				this.mGimmickController = self.FindUnitController(this.mLog.target);
				this.mUnitController = self.FindUnitController(this.mLog.self);
				// Only the unit controller is checked for null here, and End returns early when it
				// is null.
				if (this.mUnitController == null)
				{
					// ユニットが見つからないので、次のログを処理する。
					self.RemoveLog();
					self.GotoState<State_WaitForLog>();
					return;
				}

				// カメラ追従開始。
				self.mUpdateCameraPosition = true;
				self.SetCameraOffset(GameSettings.Instance.Quest.UnitCamera.transform);
				self.InterpCameraTarget(this.mUnitController);

				this.mGimmickController.ResetScale();

				this.mDrop = mLog.target.Drop;
				if (mDrop != null)
				{
					// Gold is added to the tally right away; the visual effect appears later in
					// OnPickupDone.
					self.AddGoldCount((int)mDrop.gold);

					this.mItemDrop = mGimmickController.Unit != null && mGimmickController.Unit.CheckItemDrop();
					if (this.mItemDrop)
					{
						// At most one treasure is counted, and only if some item is non-null, has
						// a param and has a nonzero count.
						for (int i = mDrop.items.Count - 1; i >= 0; i--)
						{
							if (mDrop.items[i] == null || mDrop.items[i].param == null || mDrop.items[i].num == 0)
								continue;

							self.AddTreasureCount(1);
							break;
						}
					}
				}
				
				//読み込みだけ開始しておく。
				this.mUnitController.BeginLoadPickupAnimation();

				//ギミックのピックアップ通知設定。
				this.mPickup = this.mGimmickController.GetComponentInChildren<MapPickup>();
				// The gimmick's MapPickup calls OnPickupDone during the pickup; End removes this
				// callback again.
				this.mPickup.OnPickup = OnPickupDone;
				this.mGimmickController.BeginLoadPickupAnimation();

				// The item effect is created hidden on the overlay canvas, at the gimmick position
				// plus DropEffectOffset, and is shown in OnPickupDone.
				if (mItemDrop && mDrop != null && mDrop.items.Count > 0)
				{
					mDropItemEffect = Instantiate(mScene.mTreasureDropTemplate, mGimmickController.transform.position + mPickup.DropEffectOffset, new Quaternion()) as DropItemEffect;
					if (mDropItemEffect != null)
					{
						mDropItemEffect.transform.SetParent(self.OverlayCanvas.transform, false);
						mDropItemEffect.gameObject.GetComponent<ItemIcon>().UpdateValue();
						mDropItemEffect.gameObject.SetActive(false);
					}
				}
			}
			
			public override void Update(SceneBattle self)
			{
				// Both the unit and the gimmick must finish loading their pickup animations first.
				if (this.mUnitController.IsLoading)
					return;
				if (this.mGimmickController.IsLoading)
					return;
				
				this.mGimmickController.CollideGround = false;
				
				if (!this.mLoadFinished)
				{
					// The sounds and pickup animation start only on the first frame after loading
					// ends.
					this.mLoadFinished = true;

					LogMapEvent logMapEvent = (LogMapEvent)self.mBattle.Logs.Peek;
					if (logMapEvent.type == EEventType.Treasure)
					{
						GR.MonoSingleton<MySound>.Instance.PlaySEOneShot("SE_0504");
						GR.MonoSingleton<MySound>.Instance.PlaySEOneShot("SE_0501");
					}
					this.mUnitController.PlayPickup(this.mGimmickController.gameObject);
				}

				// Once the unit is idle again, the pickup is over: the log is removed and the
				// gimmick finish step runs.
				if (this.mUnitController.isIdle)
				{
					self.RemoveLog();
					// 開けたときの処理を行う
					self.FinishGimmickState();
					return;
				}
			}
			
			public override void End(SceneBattle self)
			{
				if (this.mUnitController == null)
					return;
				// The callback is removed, and the gimmick is reset, unloaded and hidden.
				this.mPickup.OnPickup = null;
				this.mGimmickController.PlayIdle();
				this.mGimmickController.UnloadPickupAnimation();
				this.mGimmickController.gameObject.SetActive(false);
				
				//コントローラーが生きてたら、集計野ステータスを反映しておく。
				self.RefreshUnitStatus(this.mUnitController.Unit);
			}

			void OnPickupDone()
			{
				// For units not on the player side, no effects appear and the taken animation is
				// skipped as well.
				if (mUnitController.Unit.Side != EUnitSide.Player)
				{
					return;
				}

				if (this.mDrop != null)
				{
					Transform gimmickTransform = this.mGimmickController.transform;
					Vector3 dropPos = gimmickTransform.position;

					//----------------------------------------
					// gold drop effect.
					//
					if ((int)mDrop.gold > 0)
					{
						var effect = Instantiate( mScene.mTreasureGoldTemplate, dropPos, Quaternion.identity ) as DropGoldEffect;
						effect.Gold = (int)mDrop.gold;
					}

					//----------------------------------------
					// item drop effect.
					//
					if (mDrop.items.Count > 0 && mItemDrop)
					{
						mDropItemEffect.gameObject.SetActive(true);
						// Only the last item in the drop list is shown, the same item
						// State_Treasure passes to its box.
						mDropItemEffect.DropItem = mDrop.items[mDrop.items.Count - 1];
					}

                    // The gem sequence runs as a coroutine on the scene and waits for each effect
                    // to finish.
                    if((int)mDrop.gems > 0)
                    {
						//--EmeraldGetEffect

						self.StartCoroutine(this.GemPramChangePopup());
					}
				}

				mGimmickController.PlayTakenAnimation();
			}

			/// <summary>
			/// 宝石状態↔治療のエフェクト・数値再生
			/// </summary>
			/// <returns></returns>
            IEnumerator GemPramChangePopup()
            {
				//--数値表記--//
				SceneBattle.Instance.PopupHpHealNumber(this.mUnitController.CenterPosition, (int)mDrop.gems);

				//---宝石取得演出の再生---//
				GameObject gemGetEffect = (GameObject)GameObject.Instantiate(this.mScene.mMapAddGemEffectTemplate, this.mUnitController.CenterPosition, this.mUnitController.transform.rotation);
				// Each wait loop polls frame by frame until the effect object compares equal to
				// null, that is, until it has been destroyed.
				GameUtility.RequireComponent<OneShotParticle>(gemGetEffect);
				
				while (gemGetEffect != null)
				{
					yield return new WaitForEndOfFrame();
                }

				//--自動回復のエフェクト再生--//
				if (this.mLog.heal > 0)
				{
					SceneBattle.Instance.PopupHpHealNumber(this.mUnitController.CenterPosition, this.mLog.heal);
					gemGetEffect = (GameObject)GameObject.Instantiate(this.mScene.mAutoHealEffectTemplate, this.mUnitController.CenterPosition, this.mUnitController.transform.rotation);
					GameUtility.RequireComponent<OneShotParticle>(gemGetEffect);
				}

				// With no heal, gemGetEffect still refers to the first effect, which is already
				// gone, so this loop exits at once.
				while (gemGetEffect != null)
				{
					yield return new WaitForEndOfFrame();
				}

				//--buff/debuff のアイコン再生--//
				if (this.mLog.IsBuffEffect() == false)
				{
					yield break;
				}

				// Every ParamTypes value is tested against the buff bits; the last one set in enum
				// order wins, so with Atk and Def both set the later of the two is kept.
				ParamTypes[] buffs = (ParamTypes[])Enum.GetValues(typeof(ParamTypes));
				ParamTypes buffType = ParamTypes.None;
				for (int i = 0; i < buffs.Length; ++i)
                {
					if (this.mLog.buff.CheckBit(buffs[i]))
                    {
						buffType = buffs[i];
                    }
                }

                // The popup shows only when that value is one of the listed stats; None or any
                // other value skips it.
                switch (buffType)
                {
					case ParamTypes.Atk:
					case ParamTypes.Def:
					case ParamTypes.Mag:
					case ParamTypes.Mnd:
					case ParamTypes.Rec:
					case ParamTypes.Dex:
					case ParamTypes.Spd:
					case ParamTypes.Cri:
					case ParamTypes.Luk:
					case ParamTypes.Mov:
						SceneBattle.Instance.PopupParamChange(this.mUnitController.CenterPosition, this.mLog.buff, this.mLog.debuff);
						break;
				}

			}
		}



		//---------------------------------------------------------------------
		/// <summary>
		/// 溜まった宝箱を出す。
		/// </summary>
		//---------------------------------------------------------------------
		class State_Treasure : State<SceneBattle>
		{
			float mDelay;
			TreasureBox mTreasureBox;
			List<TreasureBox> mTreasureBoxes = new List<TreasureBox>();
			
			public override void Begin(SceneBattle self)
			{
				// Boxes stay hidden until TreasureTime has elapsed.
				this.mDelay = GameSettings.Instance.Quest.TreasureTime;

				// Each queued drop becomes a box at its drop position, opened with its last item
				// and its gold, then hidden; gold and at most one treasure per drop are added to
				// the tallies.
				for (int i = self.mDroppedTreasures.Count - 1; i >= 0; --i)
				{
					Unit.UnitDrop drop = self.mDroppedTreasures[i].Drop;

					TreasureBox box = (TreasureBox)GameObject.Instantiate(self.mTreasureBoxTemplate);
					box.transform.parent = self.transform;
					box.transform.position = self.mDroppedTreasures[i].Position;

					Unit.DropItem dropItem = null;
					if (0 < drop.items.Count)
						dropItem = drop.items[drop.items.Count - 1];

					box.Open(dropItem, self.mTreasureDropTemplate, (int)drop.gold, self.mTreasureGoldTemplate);

					for (int j = 0; j < drop.items.Count; j++)
					{
						if (drop.items[j] == null || drop.items[j].param == null || drop.items[j].num == 0)
							continue;

						self.AddTreasureCount(1);
						break;
					}

					self.AddGoldCount((int)drop.gold);

					// mTreasureBox ends up as the last box created, and Update watches only that
					// box.
					mTreasureBox = box;
					mTreasureBox.gameObject.SetActive(false);
					mTreasureBoxes.Add(box);
				}

				// The queue is emptied so State_MapDead starts the next batch fresh.
				self.mDroppedTreasures.Clear();
			}
			
			public override void Update(SceneBattle self)
			{
				this.mDelay -= Time.deltaTime;
				if (this.mDelay > 0)
					return;

				// While the watched box exists, all boxes are shown once it is inactive, and the
				// state waits; it moves on when that box is destroyed or when no box was made.
				if (mTreasureBox != null)
				{
					if (!mTreasureBox.gameObject.activeInHierarchy)
						mTreasureBoxes.ForEach(b => b.gameObject.SetActive(true));

					return;
				}

				self.GotoState<State_WaitForLog>();
			}
			
		}



		//---------------------------------------------------------------------
		/// <summary>
		/// 誰かの死亡。
		/// </summary>
		//---------------------------------------------------------------------
		class State_BattleDead : State<SceneBattle>
		{
			public State_BattleDead()
			{
			}
			
			/// <summary>
			/// Everything happens in Begin: the death is handled, markers are hidden, the
			/// controller is removed and destroyed, the log is removed, and the state returns to
			/// State_WaitForLog.
			/// </summary>
			public override void Begin(SceneBattle self)
			{
				LogDead log = (LogDead)self.mBattle.Logs.Peek;
				Unit unit = log.self;
				self.OnUnitDeath(unit);

				// ユニットは既に死んでいるので、利便性を確保するため、先に、HP ゲージを消しておく。
				self.HideUnitMarkers(unit);

				TacticsUnitController controller = self.FindUnitController(unit);
				self.mTacticsUnits.Remove(controller);
				UnityEngine.Object.Destroy(controller.gameObject);
				controller = null;

				self.RemoveLog();
				self.GotoState<State_WaitForLog>();
			}
			
			public override void Update(SceneBattle self)
			{
			}
			
			public override void End(SceneBattle self)
			{
			}
			
		}



		//---------------------------------------------------------------------
		/// <summary>
		/// スキル発動。
		/// 発動の表現を見ると色々カオスなので、状態を等分化。
		/// なお、State_BeginCommand、State_EndCommandは、
		/// スキル発動以前のスキル・コマンドの前処理と後処理です。
		/// </summary>
		//---------------------------------------------------------------------
		class State_CastSkillStart : State<SceneBattle>
		{
			TacticsUnitController mCasterController;
			//---------------------------------------------------------------------
			//
			//---------------------------------------------------------------------
			public State_CastSkillStart()
			{
			}
			
			public override void Begin(SceneBattle self)
			{
				// The caster is the battle's current unit, and its CastSkill chooses the path.
				this.mCasterController = self.FindUnitController(self.mBattle.CurrentUnit);

				
				SkillData skillData = this.mCasterController.Unit.CastSkill ;
				if (skillData != null)
				{
					ECastTypes skillCastType = skillData.CastType ;
					// Jump casts are handed off without removing the log; State_CastSkillStartJump
					// calls CastSkillStart and removes it.
					if ( skillCastType == ECastTypes.Jump)
					{
						// ジャンプ行動はこっちで処理を行う
						self.GotoState<State_CastSkillStartJump>() ;
						return ;
					}
				 
				this.mCasterController.ChargeIcon.Close(); //#51207秘伝を使用するとｱｲｺﾝが閉じるバグ修正
				}
				
				
				// Skills with the Changing effect are also handed off with the log still queued.
				if ( skillData != null && skillData.EffectType == SkillEffectTypes.Changing )
				{
					self.GotoState<State_CastSkillStartChange>();
					return;
				}

				
				
				
				// Plain path: start the cast, remove the log, and go back to State_WaitForLog.
				self.Battle.CastSkillStart();
				
				self.RemoveLog();
				self.GotoState<State_WaitForLog>();
			}
		}
		
		
		//---------------------------------------------------------------------
		//
		//---------------------------------------------------------------------
		class State_CastSkillStartJump : State<SceneBattle>
		{
			TacticsUnitController mCasterController;

			//---------------------------------------------------------------------
			//
			//---------------------------------------------------------------------
			public State_CastSkillStartJump()
			{
			}
			
			public override void Begin(SceneBattle self)
			{
				this.mCasterController = self.FindUnitController(self.mBattle.CurrentUnit);

				// The start log is removed first, so the log at the head afterwards is read as the
				// LogSkill that holds the fall cell.
				self.Battle.CastSkillStart();
				self.RemoveLog();

				if ( this.mCasterController != null )
				{
					LogSkill castLog = self.mBattle.Logs.Peek as LogSkill ;
					IntVector2 fallPos = castLog.pos;
					// The controller keeps both the map cell and its world-space centre as the
					// landing point.
					Vector3 wpos = self.CalcGridCenter(castLog.pos.x, castLog.pos.y);

					mCasterController.JumpMapFallPos = fallPos;
					mCasterController.JumpFallPos = wpos;
				}
				
				// ここで、ログを消費した後にジャンプ終了判定してもらう
				self.GotoState<State_WaitForLog>();
			}
		}
		
		
		//---------------------------------------------------------------------
		//
		//---------------------------------------------------------------------
		class State_CastSkillStartChange : State<SceneBattle>
		{
			TacticsUnitController mCasterController;
			//---------------------------------------------------------------------
			//
			//---------------------------------------------------------------------
			public State_CastSkillStartChange()
			{
			}
			
			public override void Begin(SceneBattle self)
			{
				this.mCasterController = self.FindUnitController(self.mBattle.CurrentUnit);

				// The same start-and-remove sequence as the plain path in State_CastSkillStart.
				self.Battle.CastSkillStart();
				self.RemoveLog();

				self.GotoState<State_WaitForLog>();
			}
		}
		
		
		
		//---------------------------------------------------------------------
		/// <summary>
		/// スキル発動完了。
		/// 差し替え、ジャンプ、などの特殊なスキル発動のみ完了イベントが来ます。
		/// ジャンプの場合はジャンプ終了判定をします。
		/// </summary>
		//---------------------------------------------------------------------
		class State_CastSkillEnd : State<SceneBattle>
		{
			//---------------------------------------------------------------------
			//
			//---------------------------------------------------------------------
			public State_CastSkillEnd()
			{
			}
			
			public override void Begin(SceneBattle self)
			{
				self.Battle.CastSkillEnd();
				self.RemoveLog();
			}
			
			/// <summary>
			/// The transition happens in Update, so the state lasts one frame after Begin.
			/// </summary>
			public override void Update(SceneBattle self)
			{
				self.GotoState<State_WaitForLog>();
			}
		}

		
		//---------------------------------------------------------------------
		/// <summary>
		/// スキル終了ポーズのために、ダメージ表示の完了を待望します。
		/// 最小表示時間のタイムアップでも終了パスになります。
		/// </summary>
		//---------------------------------------------------------------------
		partial class State_UnitEnd : State<SceneBattle>
		{
			bool mIsPopDamage;
			bool mIsShakeStart;
			Unit mCurrentUnit;
			TacticsUnitController mController;
			//---------------------------------------------------------------------
			//
			//---------------------------------------------------------------------
			public State_UnitEnd()
			{
			}
			
			
		}
		
		
	}
}
