/*
 * Drives the battle's direction, skill and grid-event input states and the virtual-stick movement
 * of the current unit. The skill and grid-event states register an mOnRequestStateChange handler
 * in Begin and clear it in End; SEQUENCE_NEXT is handled apart, while any other request closes the
 * matching UI and returns to the map command. VirtualStickInput hooks touch events in Start and
 * unhooks them in End. Its Update turns stick or tap input into grid-aligned movement each frame
 * and sends progress through SendInput calls. While the unit stands still, it redraws the attack
 * range and the targets' predicted HP.
 */
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using GR;

namespace SRPG
{
	public partial class SceneBattle : Scene
	{
		// Virtualスティック操作
		private partial class State_InputDirection : State<SceneBattle>
		{
			/// <summary>
			/// Picks the arrow nearest the tap among arrows closer than a fifth of the screen
			/// height. Screen.height is an int, so the division truncates: 1080 gives 216 pixels.
			/// The arrow index is cast straight to EUnitDirection, so mArrows must be ordered like
			/// that enum. A tap beyond the threshold from every arrow does nothing.
			/// </summary>
			private void OnScreenClick(Vector2 position)
			{
				var camera = Camera.main;

				// タップした場所に一定以内にあった矢印を選択する
				float threshold = Screen.height / 5;
				int selected = -1;
				float min_dist = float.MaxValue;
				for (int i = 0; i < mArrows.Length; i++)
				{
					Vector2 arrow_pos = camera.WorldToScreenPoint(mArrows[i].transform.position);
					var diff = arrow_pos - position;
					var mag = diff.magnitude;
					if (mag < threshold && mag < min_dist)
					{
						min_dist = mag;
						selected = i;
					}
				}

				if (selected != -1)
					SelectDirection((EUnitDirection)selected);
			}

			/// <summary>
			/// Movement is applied first and the arrow is shown pressed. In multiplayer the
			/// end-of-input message is sent and flushed before CommandWait runs locally, and the
			/// scene then waits for the battle log.
			/// </summary>
			private void SelectDirection(EUnitDirection dir)
			{
				this.self.ApplyUnitMovement(false);

				mArrows[(int)dir].State = DirectionArrow.ArrowStates.Press;
                MonoSingleton<MySound>.Instance.PlaySEOneShot("SE_0003", 0f);
				mSelectedDirection = (int)dir;
				this.self.mBattleUI.OnInputDirectionEnd();

				if (this.self.Battle.IsMultiPlay)
				{
					this.self.SendInputUnitEnd(this.self.Battle.CurrentUnit, dir);
					this.self.SendInputFlush();
				}
				this.self.mBattle.CommandWait(dir);
				this.self.GotoState_WaitSignal<State_WaitForLog>();
			}

			/// <summary>
			/// SEQUENCE_NEXT is ignored here; any other request closes the direction UI and returns
			/// to the map command.
			/// </summary>
			private void OnStateChange(SceneBattle.StateTransitionTypes req)
			{
				if (req == SceneBattle.StateTransitionTypes.SEQUENCE_NEXT)
					return;

				this.self.mBattleUI.OnInputDirectionEnd();
				self.GotoMapCommand();
			}
		}

		// スキル選択(NEW)
		private class State_SelectSkillV2 : State<SceneBattle>
		{
			/// <summary>
			/// Skill window from the battle UI; when it is null, no selection callback is hooked.
			/// </summary>
			private UnitAbilitySkillList mSkillList;

			public State_SelectSkillV2()
			{
			}

			public override void Begin(SceneBattle self)
			{
				self.InterpCameraTargetToCurrent();
				this.mSkillList = self.mBattleUI.SkillWindow;

				var current_unit = self.mBattle.CurrentUnit;
				var current_controller = self.FindUnitController(current_unit);
				// A direction is derived from the unit's current rotation and applied back, so the
				// model faces exactly one unit direction while the list is open.
				var direction = current_controller.CalcUnitDirectionFromRotation();
				current_controller.transform.rotation = direction.ToRotation();

				self.mOnRequestStateChange = this.OnStateChange;

				if( this.mSkillList != null )
				{
					this.mSkillList.OnSelectSkill = this.OnSelectSkill;
				}

				// HP増減情報更新
				self.StepToNear( current_unit );
			}

			public override void End(SceneBattle self)
			{
				// Undoes both hooks set in Begin, so this state receives no callbacks once it has
				// ended.
				self.mOnRequestStateChange = null;

				if(mSkillList != null)
					mSkillList.OnSelectSkill = null;
			}

			private void OnSelectSkill(SkillData skill)
			{
				self.mBattleUI.OnSkillSelectEnd();

				// The skill goes on to target selection, with GotoSkillSelect and
				// OnSelectSkillTarget passed along as its callbacks.
				self.GotoSelectTarget(skill, self.GotoSkillSelect, self.OnSelectSkillTarget);
			}

			private void OnStateChange(StateTransitionTypes req)
			{
				switch( req )
				{
				// Both cases close the skill window; only requests other than SEQUENCE_NEXT also
				// return to the map command.
				case StateTransitionTypes.SEQUENCE_NEXT:
					{
						self.mBattleUI.OnSkillSelectEnd();
						break;
					}
				default:
					{
						self.mBattleUI.OnSkillSelectEnd();
						self.GotoMapCommand();
						break;
					}
				}
			}
		}

		// グリッドイベント選択(NEW)
		private class State_SelectGridEventV2 : State<SceneBattle>
		{
			public State_SelectGridEventV2()
			{
			}

			public override void Begin(SceneBattle self)
			{
				self.InterpCameraTargetToCurrent();
				self.mBattleUI.OnGridEventSelectStart();
				self.mOnRequestStateChange = this.OnStateChange;
			}

			public override void End(SceneBattle self)
			{
				self.mOnRequestStateChange = null;
			}

			private void OnStateChange(SceneBattle.StateTransitionTypes req)
			{
				switch (req)
				{
				case SceneBattle.StateTransitionTypes.SEQUENCE_NEXT:
					// The grid event is tried only if ApplyUnitMovement returns true; otherwise
					// the state stays as it is. The event is sent to other players only when
					// ExecuteEventTriggerOnGrid reports that it ran, but the scene waits for the
					// log either way.
					if ( self.ApplyUnitMovement(false) )
					{
						if (self.Battle.ExecuteEventTriggerOnGrid(self.Battle.CurrentUnit, EEventTrigger.ExecuteOnGrid))
							self.SendInputGridEvent(self.Battle.CurrentUnit);
						self.GotoState_WaitSignal<State_WaitForLog>();
					}
					break;
				default:
					self.mBattleUI.OnGridEventSelectEnd();
					self.GotoMapCommand();
					break;
				}
			}
		}



		/// <summary>
		/// Plain holder of a world position, a priority and a vertical offset, with no behavior of
		/// its own.
		/// </summary>
		private class PupupData
		{
			public int priority;
			public Vector3 position;
			public float yOffset;

			public PupupData(Vector3 position, int priority, float yOffset)
			{
				this.priority = priority;
				this.position = position;
				this.yOffset = yOffset;
			}
		}

		// Virtualスティックによるキャラの移動入力
		public class VirtualStickInput : MoveInput
		{
			/// <summary>
			/// Distance in grid units below which a step counts as arrived, and the smallest stick
			/// magnitude that counts as input or interrupts a route.
			/// </summary>
			const float STOP_RADIUS = 0.1f;

			TacticsUnitController mController;
			/// <summary>
			/// Access map from CreateCurrentAccessMap; a cell value below zero, or a cell outside
			/// the map, counts as blocked.
			/// </summary>
			GridMap<int> mWalkableGrids;
			/// <summary>
			/// World center of the starting cell, which Reset restores.
			/// </summary>
			Vector3 mStart;

			/// <summary>
			/// Cell the unit is heading to or settles on; the snap step centers the unit on this
			/// cell.
			/// </summary>
			int mDestX;
			int mDestY;
			/// <summary>
			/// True while a stick-driven step toward mTargetPos is in progress.
			/// </summary>
			bool mTargetSet = false;

			bool mMoveStarted = false;
			bool mClickedOK = false; // 歩き開始後の決定ボタン押下寸前で再度歩いた時に前回のシーケンス内容が流れて来てごちゃるのでそれを抑制するフラグ
			/// <summary>
			/// Seconds left before the unit snaps to a cell center after the stick is released;
			/// IsBusy stays true until this goes negative.
			/// </summary>
			float mGridSnapTime = 0;
			/// <summary>
			/// Set when a field action starts, so the first Update after it ends sends one move
			/// message.
			/// </summary>
			bool mJumping = false;
			bool mHasInput = false;
			int mCurrentX;
			int mCurrentY;
			/// <summary>
			/// Cells the attack skill reaches from mCurrentX, mCurrentY; null until
			/// RecalcAttackTargets builds it.
			/// </summary>
			GridMap<bool> mShateiGrid;
			/// <summary>
			/// Seconds the unit has gone without moving; the range is drawn after 0.3.
			/// </summary>
			float mStopTime = 0.0f;
			/// <summary>
			/// True while following a tap-chosen path instead of stick steps.
			/// </summary>
			bool mRouteSet = false;
			/// <summary>
			/// Set once the unit faces within one degree of its heading; from then on speed follows
			/// the stick directly.
			/// </summary>
			bool mFullAccel = false;
			bool mHasDesiredRotation = false;
			/// <summary>
			/// True while StepTo moves the unit onto a cell center; Update waits for the controller
			/// to go idle before doing anything else.
			/// </summary>
			bool mGridSnapping = false;
			Quaternion mDesiredRotation;
			/// <summary>
			/// Marks a rebuilt range that has not been drawn yet.
			/// </summary>
			bool mUpdateShateiGrid;
			/// <summary>
			/// Whether the attack range layer is currently shown.
			/// </summary>
			bool mShateiVisible;

			// 現在キャラがいるグリッド（2D）
			Vector2 mBasePos = Vector2.zero;
			// 現在入力中で移動中のグリッド（2D）
			Vector2 mTargetPos = Vector2.zero;

			// 何かしら（入力やグリッド吸い込み）処理中
			public override bool IsBusy
			{
				get
				{
					// mGridSnapTime starts at zero, so a new input counts as busy until the snap
					// countdown has run below zero.
					return mHasInput || mGridSnapping || mGridSnapTime >= 0 || mHasDesiredRotation;
				}
			}

			// リセット
			public override void Reset()
			{
				// Puts the unit back on its start cell, cancels its action and reports the move as
				// ended with the flag set to true.
				mController.transform.position = mStart;
				mController.CancelAction();
				SceneOwner.SetCameraTarget(mStart);
				SceneOwner.SendInputMoveEnd(SceneOwner.Battle.CurrentUnit, true);
				mMoveStarted = false;
			}

			// 開始
			public override void Start()
			{
				// Camera translation is off while moving, and AutoUpdateRotation is off because
				// Update sets the rotation itself.
				SceneOwner.mAllowCameraTranslation = false;

				var unit = SceneOwner.Battle.CurrentUnit;
				mController = SceneOwner.FindUnitController(unit);
				mController.AutoUpdateRotation = false;
				 
				// 現在地にカーソル描画
				SceneOwner.ShowUnitCursorOnCurrent();

				// ベースとなるグリッドの生成
				var mapdata = SceneOwner.Battle.CurrentMap;
				mWalkableGrids = SceneOwner.CreateCurrentAccessMap();
				mController.WalkableField = mWalkableGrids;
				SceneOwner.ShowWalkableGrids(mWalkableGrids);

				// 中央への位置補正のための判定
				var pos = SceneOwner.CalcCoord(mController.CenterPosition);
				var entry = mapdata[pos.x, pos.y];
				mStart = SceneOwner.CalcGridCenter(entry);
				mDestX = pos.x;
				mDestY = pos.y;
				mCurrentX = mDestX;
				mCurrentY = mDestY;
				// The base position is kept in grid units at the cell center: cell (3, 7) gives
				// (3.5, 7.5). Truncating gives back the cell, and neighbors are exactly one unit
				// away.
				mBasePos.x = pos.x + 0.5f;
				mBasePos.y = pos.y + 0.5f;
				mTargetPos = mBasePos;

				// カメラはユニットに合わせる
				SceneOwner.SetMoveCamera();

				// 移動開始を伝える
				SceneOwner.SendInputMoveStart(SceneOwner.Battle.CurrentUnit);

				// These handlers are removed again in End; OnDrag and OnDragEnd are empty.
				SceneOwner.mTouchController.OnClick += this.OnClick;
				SceneOwner.mTouchController.OnDragDelegate += this.OnDrag;
				SceneOwner.mTouchController.OnDragEndDelegate += this.OnDragEnd;

				RecalcAttackTargets();
			}

			// 終了
			public override void End()
			{
				//マップタッチ停止
				SceneOwner.mTouchController.OnClick -= this.OnClick;
				SceneOwner.mTouchController.OnDragDelegate -= this.OnDrag;
				SceneOwner.mTouchController.OnDragEndDelegate -= this.OnDragEnd;

				// Move中OFFにしていたカメラの移動を許可
				SceneOwner.mAllowCameraTranslation = true;
				SceneOwner.mDisplayBlockedGridMarker = false;

				// Every unit's HP gauge goes back to normal with its visible HP, which undoes the
				// predictions set by RecalcAttackTargets.
				var hpgauges = SceneOwner.mTacticsUnits;
				for ( int i = 0; i < hpgauges.Count; i++ )
				{
					hpgauges[i].SetHPGaugeMode(TacticsUnitController.HPGaugeModes.Normal);
					hpgauges[i].SetHPChangeYosou(hpgauges[i].VisibleHPValue);
				}
				// Rotation control is handed back to the controller only when the multiplayer
				// time-up flag is set.
				if (SceneOwner.Battle.EntryBattleMultiPlayTimeUp)
					mController.AutoUpdateRotation = true;
				mController.StopRunning();
				mController.WalkableField = null;
				mController.HideCursor();
				SceneOwner.mTacticsSceneRoot.HideGridLayer(BattleCore.GridLayers.WALKABLE);
			}

			void OnDrag()
			{
			}

			void OnDragEnd()
			{
			}
			void OnClick(Vector2 screenPos)
			{
				// Taps are ignored after the multiplayer time-up.
				if (SceneOwner.Battle.EntryBattleMultiPlayTimeUp)
					return;

				var controller = mController;
				var unit = controller.Unit;

				// シャテイが表示されていたら、攻撃対象が押されたかどうかを調べる
				if (mShateiGrid != null)
				{
					float min_dist;

					// The tap is converted into the touch controller's local space and offset by
					// its rect origin, so it can be compared with the HP gauges' anchored
					// positions.
					var trans = SceneOwner.mTouchController.transform as RectTransform;
					Vector2 pos;
					RectTransformUtility.ScreenPointToLocalPointInRectangle(trans, screenPos, null, out pos);
					pos = pos - trans.rect.position;

					Unit ht = null;
					min_dist = float.MaxValue;
					var skill = unit.GetAttackSkill();
					// Looks for the nearest HP gauge within 80 local units whose unit lies in the
					// attack range and is a valid target of the attack skill. A hit selects that
					// unit and skips path movement.
					for (int i = 0; i < SceneOwner.mTacticsUnits.Count; i++)
					{
						var unit_controller = SceneOwner.mTacticsUnits[i];
						if (unit_controller == null)
							continue;

						var target_unit = unit_controller.Unit;

						if (target_unit == null)
							continue;

						var rt = unit_controller.HPGaugeTransform;
						if (rt == null || !rt.gameObject.activeInHierarchy)
							continue;

						if (!mShateiGrid.isValid(target_unit.x, target_unit.y) || !mShateiGrid.get(target_unit.x, target_unit.y))
							continue;

						if (!SceneOwner.mBattle.CheckSkillTarget(unit, target_unit, skill))
							continue;

						float dist = (rt.anchoredPosition - pos).magnitude;
						if (dist < min_dist && dist < 80)
						{
							ht = target_unit;
							min_dist = dist;
						}
					}

					if (ht != null)
					{
						SelectAttackTarget(ht);
						return;
					}
				}

				// Otherwise, a tap on a different cell finds a path there over mWalkableGrids,
				// unless a field action is playing.
				var clicked = SceneOwner.CalcClickedGrid(screenPos);
				var current = SceneOwner.CalcCoord(controller.transform.position);
				if (current != clicked && !controller.IsPlayingFieldAction)
				{
					var path = SceneOwner.FindPath(current.x, current.y, clicked.x, clicked.y, unit.DisableMoveGridHeight, mWalkableGrids);
					if (path != null)
					{
						// The first point of the path becomes the unit's exact center, so the move
						// starts from where it stands.
						path[0] = controller.CenterPosition;
						controller.StartMove(path, -1);

						// Only the first route hides the range layer. Setting mRouteSet makes
						// Update follow the path and drop any stick step.
						if (!mRouteSet) HideShatei();

						mRouteSet = true;
						mTargetSet = false;
						mGridSnapping = false;
						mDestX = clicked.x;
						mDestY = clicked.y;
					}
				}
			}

			void UpdateBlockMarker()
			{
				// The blocked-grid marker shows when the unit's cell has no map entry or CheckMove
				// rejects it.
				var pos = SceneOwner.CalcCoord(mController.CenterPosition);
				var blocked = SceneOwner.mBattle.CurrentMap[pos.x, pos.y];
				SceneOwner.mDisplayBlockedGridMarker = (blocked == null) || !SceneOwner.mBattle.CheckMove(mController.Unit, blocked);
			}

			bool IsGridBlocked(Vector2 co)
			{
				return IsGridBlocked(co.x, co.y);
			}

			bool IsGridBlocked(float x, float y)
			{
				// Coordinates are floored, so (2.5, -0.5) maps to cell (2, -1), which is invalid
				// and therefore blocked.
				var ix = Mathf.FloorToInt(x);
				var iy = Mathf.FloorToInt(y);
				if (mWalkableGrids.isValid(ix, iy))
					return mWalkableGrids.get(ix, iy) < 0;
				else
					return true;
			}

			bool CanMoveToAdj(Vector2 from, Vector2 to)
			{
				// A diagonal step is refused only when both side cells are blocked; one open side
				// lets the unit cut the corner. For straight steps the side checks reduce to the
				// start and target cells.
				if (IsGridBlocked(to)) return false;
				if (IsGridBlocked(from.x, to.y) && IsGridBlocked(to.x, from.y)) return false;
				return true;
			}

			bool CanMoveToAdjDirect(Vector2 from, Vector2 to)
			{
				// Stricter than CanMoveToAdj: both side cells must be open. Update uses this to
				// decide whether to head straight at a diagonal target.
				if (IsGridBlocked(from.x, to.y)) return false;
				if (IsGridBlocked(to.x, from.y)) return false;
				return true;
			}

			bool GridEqualIn2D(Vector2 a, Vector2 b)
			{
				// Truncation toward zero agrees with flooring only for non-negative coordinates.
				return (int)a.x == (int)b.x && (int)a.y == (int)b.y;
			}


			void AdjustTargetPos(ref Vector2 basePos, ref Vector2 targetPos, Vector2 inputDir, Vector2 unitPos)
			{
				// A reachable target is left alone. Otherwise, unless the unit has drifted back
				// behind the base by more than STOP_RADIUS, neighbor directions are tried in order
				// of alignment with the input. The best-aligned one is skipped, and the search
				// stops below a dot of 0.5 (60 degrees). With input at 20 degrees the order starts
				// (1,0) 0.94, (1,1) 0.91, (1,-1) 0.42, so only (1,1) is tried. If nothing fits,
				// the target falls back to the base.
				if (CanMoveToAdj(basePos, targetPos)) return;

				bool find = false;
				var targetDir = (targetPos - basePos).normalized;
				var dot = Vector3.Dot(targetDir, (unitPos - basePos));
				if (dot >= -STOP_RADIUS)
				{
					var dirs = new Vector2[]
					{
						new Vector2(-1, 1), new Vector2(0, 1), new Vector2(1, 1),
						new Vector2(1, 0), new Vector2(1, -1), new Vector2(0, -1),
						new Vector2(-1, -1), new Vector2(-1, 0),
					};
					var p = new float[dirs.Length];
					inputDir.Normalize();

					for (int i = 0; i < dirs.Length; i++)
						p[i] = Vector2.Dot(dirs[i].normalized, inputDir);

					// sort
					for (int i = 0; i < dirs.Length; i++)
					{
						for (int j = i + 1; j < dirs.Length; j++)
						{
							if (p[i] < p[j])
							{
								GameUtility.swap(ref p[i], ref p[j]);
								GameUtility.swap(ref dirs[i], ref dirs[j]);
							}
						}
					}

					var npos = Vector2.zero;
					for (int i = 1; i < dirs.Length; i++)
					{
						if (p[i] < 0.5f) break;

						npos.x = basePos.x + dirs[i].x;
						npos.y = basePos.y + dirs[i].y;
						if (CanMoveToAdj(mBasePos, npos))
						{
							targetPos = npos;
							find = true;
							break;
						}
					}
				}

				if (!find || !CanMoveToAdj(basePos, targetPos))
					targetPos = basePos;
			}

			Vector2 Velocity
			{
				get
				{
					// inputの入力値(x, y)=>マップ3Dでの入力値に変換
					var camera = Camera.main;
					var stick = SceneOwner.mBattleUI.VirtualStick;

					// Camera right and forward are flattened onto the ground and normalized, so
					// pushing the stick up moves away from the camera whatever its pitch. The
					// result holds world x and z; it is zero without a camera or stick.
					if (camera != null && stick != null)
					{
						var t = camera.transform;
						var forward = t.forward;
						var right = t.right;
						forward.y = 0;
						forward.Normalize();
						right.y = 0;
						right.Normalize();
						var v = stick.Velocity;
						return new Vector2(right.x * v.x + forward.x * v.y, right.z * v.x + forward.z * v.y);
					}
					return Vector2.zero;
				}
			}

			void SyncCameraPosition()
			{
				var pos = mController.transform.position;
				SceneOwner.SetCameraTarget(pos.x, pos.z);
			}

			public override void Update()
			{
				// The steps below run in order, and each can end the frame: finish a pending snap,
				// leave on mClickedOK, pause while the camera moves, follow a field action, then
				// do route or stick movement.
				if (mGridSnapping)
				{
					SyncCameraPosition();

					if (!mController.isIdle)
						return; //移動おわってね
					UpdateBlockMarker();
					mGridSnapping = false;
				}

				if (mClickedOK)
				{
					SceneOwner.GotoState_WaitSignal<State_WaitForLog>();
					return;
				}

				// カメラ移動中はoff
				if (SceneOwner.IsCameraMoving)
				{
					return;
				}

				if (mController.IsPlayingFieldAction)
				{
					SyncCameraPosition();
					return;
				}

				// ジャンプ部分送る
				if (mJumping)
				{
					// After a field action ends, its final position is sent once.
					mJumping = false;
					SceneOwner.SendInputMove(SceneOwner.Battle.CurrentUnit, mController);
				}

				var tr = mController.transform;
				var pos = mController.CenterPosition;
				bool moved = false;
				var pos2d = new Vector2(pos.x, pos.z);

				// ターゲットに辿り着いたらベースをそこに移動して新しいターゲットを算出する
				if (mTargetSet && GridEqualIn2D(pos2d, mTargetPos))
				{
					mBasePos = mTargetPos;
					mDestX = Mathf.FloorToInt(mBasePos.x);
					mDestY = Mathf.FloorToInt(mBasePos.y);
					SceneOwner.SendInputGridXY(SceneOwner.Battle.CurrentUnit, mDestX, mDestY, SceneOwner.Battle.CurrentUnit.Direction);
				}

				var velocity = Velocity;

				// =====ルート移動の処理
				if (mRouteSet)
				{
					SyncCameraPosition();

					// The route ends when the controller stops, or when the stick is pushed at
					// least STOP_RADIUS outside a field action. The base is then re-centered on
					// the current cell.
					if (!mController.isMoving || (Velocity.magnitude >= STOP_RADIUS && !mController.IsPlayingFieldAction))
					{
						mRouteSet = false;
						mTargetSet = false;
						mGridSnapping = false;
						mController.StopRunning();

						var cpos = mController.CenterPosition;
						var co = SceneOwner.CalcCoord(cpos);
						mDestX = co.x;
						mDestY = co.y;
						mBasePos.x = mDestX + 0.5f;
						mBasePos.y = mDestY + 0.5f;
					}

					UpdateBlockMarker();
					var current = mController.CenterPosition;
					var npos = SceneOwner.CalcCoord(current);
					// While on a route, the cell and the move are sent every frame.
					SceneOwner.SendInputGridXY(SceneOwner.Battle.CurrentUnit, npos.x, npos.y, SceneOwner.Battle.CurrentUnit.Direction);
					SceneOwner.SendInputMove(SceneOwner.Battle.CurrentUnit, mController);
					return;
				}
				// =====ここから入力用の移動機構
				if (velocity.sqrMagnitude > 0)
				{
					if (!mMoveStarted)
					{
						mMoveStarted = true;
					}

					// 入力を
					float angle = Mathf.Atan2(velocity.y, velocity.x) * Mathf.Rad2Deg;
					// Rounds the angle to the nearest 45 degrees. Input (1, 0.5) is 26.6 degrees,
					// and floor((26.6 + 22.5) / 45) * 45 = 45, so the step is (1, 1), a diagonal
					// neighbor.
					angle = (Mathf.Floor((angle + 22.5f) / 45) * 45);
					float ax = Mathf.Cos(angle * Mathf.Deg2Rad);
					float ay = Mathf.Sin(angle * Mathf.Deg2Rad);
					// Tiny cosines or sines are zeroed so a right angle gives no sideways sign,
					// leaving -1, 0 or 1 per axis.
					ax = Mathf.Abs(ax) < 0.0001f ? 0.0f : Mathf.Sign(ax);
					ay = Mathf.Abs(ay) < 0.0001f ? 0.0f : Mathf.Sign(ay);
					mTargetPos.x = mBasePos.x + ax;
					mTargetPos.y = mBasePos.y + ay;

					AdjustTargetPos(ref mBasePos, ref mTargetPos, velocity, pos2d);

					// 入力方向を向かせる
					var npos = new Vector3(velocity.x, 0, velocity.y);
					mDesiredRotation = Quaternion.LookRotation(npos);
					mHasDesiredRotation = true;

					mTargetSet = true;
					// Each frame with input restarts the snap countdown.
					mGridSnapTime = GameSettings.Instance.Quest.GridSnapDelay;
					mHasInput = true;
				}
				else
				{
					mFullAccel = false;
					mTargetSet = false;
					mHasInput = false;

					mController.StopRunning();

					// The countdown runs only once the turn toward the last input has finished. At
					// zero or below, the unit steps to the center of cell mDestX, mDestY.
					if (mGridSnapTime >= 0 && !mHasDesiredRotation)
					{
						mGridSnapTime -= Time.deltaTime;
						if (mGridSnapTime <= 0)
						{
							var grid = SceneOwner.mBattle.CurrentMap[mDestX, mDestY];
							mController.StepTo(SceneOwner.CalcGridCenter(grid));
							mGridSnapping = true;
						}
					}
				}

				var diffPos = Vector3.zero;

				if (mTargetSet)
				{
					// When both side cells are open, the unit heads straight for the target. If
					// one side is blocked, it moves along only the axis that keeps clear of that
					// cell, so it slides around the corner.
					if (CanMoveToAdjDirect(mBasePos, mTargetPos))
					{
						//十字方向
						diffPos = mTargetPos - pos2d;
					}
					else if (IsGridBlocked(pos2d.x, mTargetPos.y))
					{
						//斜め移動でx方向に進んでいる（y方向に進ませる）
						diffPos.x = mTargetPos.x - pos2d.x;
					}
					else if (IsGridBlocked(mTargetPos.x, pos2d.y))
					{
						//斜め移動でy方向にいている（x方向に進ませる）
						diffPos.y = mTargetPos.y - pos2d.y;
					}
					else
					{
						diffPos = mTargetPos - pos2d;
					}

					// Offsets shorter than STOP_RADIUS count as arrived.
					if (diffPos.magnitude < STOP_RADIUS)
						diffPos = Vector2.zero;
				}

				bool moveDir = diffPos.sqrMagnitude > 0;

				if (mHasDesiredRotation || moveDir)
				{
					Quaternion rot;
					if (!moveDir)
					{
						rot = mDesiredRotation;
					}
					else
					{
						rot = Quaternion.LookRotation(new Vector3(diffPos.x, 0, diffPos.y));
					}

					var settings = GameSettings.Instance;
					float magnitude = velocity.magnitude;
					float speedRatio = 0.0f;

					// Once fully accelerated, the rotation eases at a rate of 5 per second and
					// speed follows the stick.
					if (mFullAccel)
					{
						speedRatio = magnitude;
						mController.transform.rotation = Quaternion.Slerp(mController.transform.rotation, rot, Time.deltaTime * 5.0f);
					}
					else
					{
						// ちょっと回転先とズレていたらじわ〜っと減速して追走.
						mController.transform.rotation = Quaternion.Slerp(mController.transform.rotation, rot, Time.deltaTime * 10.0f);
						float angle = Quaternion.Angle(rot, mController.transform.rotation);

						// Before that, speed drops linearly with the remaining turn: 7.5 degrees
						// off gives half the stick magnitude, and 15 or more gives zero. Within
						// one degree the rotation snaps to its goal and the pending desired
						// rotation is cleared.
						if (magnitude > STOP_RADIUS)
						{
							if (angle < 1.0f)
							{
								// ほぼ向いたからフルスロットル
								mFullAccel = true;
								speedRatio = magnitude;
							}
							else
							{
								const float ANGLE_RANGE = 15;
								var a = Mathf.Clamp01(1.0f - angle / ANGLE_RANGE);
								speedRatio = magnitude * a;
							}
						}

						// 回転入力キャンセル条件
						if (angle < 1)
						{
							mController.transform.rotation = rot;
							mHasDesiredRotation = false;
						}
					}

					if (speedRatio > 0 && moveDir)
					{
						mController.StartRunning();
						// A ratio of 0.5 gives the midpoint between the quest's minimum and
						// maximum run speeds.
						float speed = Mathf.Lerp(settings.Quest.MapRunSpeedMin, settings.Quest.MapRunSpeedMax, speedRatio);
						var dir = new Vector3(diffPos.x, 0, diffPos.y).normalized * speed;
						// If the move triggers a field action, the destination cell comes from its
						// action point and this step is dropped. Otherwise the center position
						// advances by one frame of motion.
						if (mController.TriggerFieldAction(dir, false))
						{
							var dest = mController.FieldActionPoint;
							mDestX = Mathf.FloorToInt(dest.x);
							mDestY = Mathf.FloorToInt(dest.y);

							mHasDesiredRotation = false;
							mTargetSet = false;
							mJumping = true;

							SceneOwner.SendInputGridXY(SceneOwner.Battle.CurrentUnit, mDestX, mDestY, SceneOwner.Battle.CurrentUnit.Direction);
						}
						else
						{
							pos += dir * Time.deltaTime;
							moved = true;
						}
					}

					SceneOwner.SendInputMove(SceneOwner.Battle.CurrentUnit, mController);
				}
				
				//==================================
				//targetの位置設定
				var newCo = SceneOwner.CalcCoord(pos);
				// Entering a new cell rebuilds the attack range and the HP predictions.
				if (newCo.x != mCurrentX || newCo.y != mCurrentY)
				{
					mCurrentX = newCo.x;
					mCurrentY = newCo.y;
					RecalcAttackTargets();
				}

				if (moved)
				{
					tr.position = pos;
					UpdateBlockMarker();
					mStopTime = 0.0f;
					HideShatei();
				}
				else
				{
					mStopTime += Time.deltaTime;

					// After 0.3 seconds without moving, the range layer is drawn if it was rebuilt
					// or hidden, but only once the snap countdown is over and the unit is idle.
					if (mStopTime > 0.3f)
					{
						if ((mUpdateShateiGrid || !mShateiVisible))
						{
							if (mGridSnapTime <= 0f && mController.isIdle)
							{
								mUpdateShateiGrid = false;
								if (mShateiGrid != null)
									SceneOwner.mTacticsSceneRoot.ShowGridLayer(BattleCore.GridLayers.ATTACK, mShateiGrid, GameSettings.Instance.Colors.AttackArea);
								mShateiVisible = true;
							}
						}
					}
				}

				SyncCameraPosition();
			}

			void HideShatei()
			{
				SceneOwner.mTacticsSceneRoot.HideGridLayer(BattleCore.GridLayers.ATTACK);
				mShateiVisible = false;
			}

			void RecalcAttackTargets()
			{
				Unit unit = mController.Unit;
				// When the unit cannot attack, nothing is rebuilt and the previous range and
				// gauges stay.
				if (!unit.IsEnableAttackCondition(false))
				{
					return;
				}
				var skill = unit.GetAttackSkill();
				mUpdateShateiGrid = true;
				// The range is built from the current cell, not from the unit's exact position.
				mShateiGrid = SceneOwner.Battle.CreateSelectGridMap(unit, mCurrentX, mCurrentY, skill);
				SceneOwner.mNumHotTargets = 0;
				var units = SceneOwner.mBattle.Units;

				for (int i = 0; i < units.Count; i++)
				{
					var target = SceneOwner.FindUnitController(units[i]);
					if (target == null)
						continue;

					// For a unit in range that the attack skill may target, the command result
					// from the current cell gives each affected unit a predicted HP of current HP
					// minus hp_damage. mNumHotTargets counts each affected entry, so a unit hit
					// from several candidates counts more than once. An aimed unit missing from
					// its own result is reset to normal.
					if (mShateiGrid.isValid(units[i].x, units[i].y) && mShateiGrid.get(units[i].x, units[i].y) && SceneOwner.mBattle.CheckSkillTarget(unit, units[i], skill))
					{
						var t = units[i];
						var result = SceneOwner.mBattle.GetCommandResult(unit, mCurrentX, mCurrentY, t.x, t.y, skill);
						if (result != null && result.targets != null && result.targets.Count > 0)
						{
							bool is_target = false;
							for (int j = 0; j < result.targets.Count; j++)
							{
								var uni = result.targets[j].unit;
								var target2 = SceneOwner.FindUnitController(uni);
								if (target2 == null)
									continue;

								target2.SetHPChangeYosou((int)uni.CurrentStatus.param.hp - result.targets[j].hp_damage);
								target2.SetHPGaugeMode(TacticsUnitController.HPGaugeModes.Attack, skill, unit);
								SceneOwner.mNumHotTargets++;
								if (target == target2)
								{
									is_target = true;
								}
							}
							if (!is_target)
							{
								target.SetHPGaugeMode(TacticsUnitController.HPGaugeModes.Normal);
								target.SetHPChangeYosou(target.VisibleHPValue);
							}
						}
					}
					else
					{
						// Units out of range, or not valid targets, get their gauge reset to
						// normal.
						target.SetHPGaugeMode(TacticsUnitController.HPGaugeModes.Normal);
						target.SetHPChangeYosou(target.VisibleHPValue);
					}
				}
			}
		}
	}
}
