/*
 * Replays another player's unit on this client by consuming its queued network commands in paced
 * batches, then interpolating its transform toward the targets those commands set and snapping it
 * to the grid once it has stopped. The same partial class also holds the multiplayer states that
 * surround that play. One state gathers a continue or revive request from every started player,
 * drains mRecvContinue, and acts only when all pooled requests match. Another sends SYNC or
 * SYNC_RESUME until CheckSync or CheckResumeSync passes, moving through State_SyncResume until the
 * resume succeeds. A generic state waits for mUISignal to clear, and the map-load state pops
 * leftover tactics scenes before starting an async load.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace SRPG
{
    public partial class SceneBattle : Scene
    {
        //
        // 他プレイヤーユニットの制御
        //
        partial class MultiPlayerUnit
        {
            /// <summary>
            /// Snap lifecycle. NOP allows a snap once the unit has stayed still long enough. ACTIVE
            /// makes Update return early until the controller is idle after StepTo. DONE blocks
            /// further snaps until position interpolation starts again, which resets the state to
            /// NOP.
            /// </summary>
            enum EGridSnap
            {
                NOP,    //  グリッドスナップ不要
                ACTIVE, //  グリッドスナップ中
                DONE,   //  グリッドスナップ完了
                NUM,
            }

            /// <summary>
            /// Runs in three phases each frame. It checks the guards, releases this send-turn's
            /// queued commands spread over SEND_TURN_SEC, and then, unless control was handed back
            /// through AutoUpdateRotation, moves and rotates the unit toward mTargetPos3D and
            /// mTargetRot.
            /// </summary>
            public void Update( SceneBattle self)
            {
                // Nothing is processed until mBegin is set.
                if (!mBegin)
                    return;

                var unit_cont = self.FindUnitController(mUnit);
                // A dead unit or one without a controller is left alone, and its queued commands
                // stay in mRecv.
                if (unit_cont == null || mUnit.IsDead)
                    return;
                // Commands are applied only while the scene is in State_MapCommandMultiPlay.
                if (!self.IsInState<State_MapCommandMultiPlay>())
                    return;

                // Switched off every frame so this method drives rotation itself. Branches that
                // hand the unit back set it to true, and the check before interpolation then skips
                // the manual movement.
                unit_cont.AutoUpdateRotation = false;
                // While a snap runs, the rest of the frame waits for the StepTo motion to finish.
                // The snap is then marked DONE so it does not start again.
                if (mGridSnap == EGridSnap.ACTIVE)
                {
                    if (!unit_cont.isIdle)
                        return;
                    mGridSnap = EGridSnap.DONE;
                }
                // A field action such as a jump owns the transform, so the whole frame is skipped
                // until it ends.
                if (unit_cont.IsPlayingFieldAction)
                    return;

                // With nothing queued, a possible disconnect is checked, but only after the unit
                // has reached its last received grid cell.
                if (mRecv.Count <= 0)
                {
                    if (Owner != null &&
                        IsMoveCompleted(self, mGridX, mGridY, unit_cont))
                    {
                        //  プレイヤーが切断している状況
                        var photon = PunMonoSingleton<MyPhoton>.Instance;
                        // The owner is looked up among the room players by PlayerID. A missing
                        // entry or a player whose start flag is false counts as disconnected.
                        var players = photon.GetRoomPlayerList();
                        var myplayer = players.Find(p => p.playerID == Owner.PlayerID);

                        // On disconnect the unit is placed at its logical cell, its action is
                        // cancelled and its rotation restored. Time-up and auto-battle are then
                        // flagged, and the scene returns to the map command.
                        if (myplayer == null || !myplayer.start)
                        {
                            var t = unit_cont.transform;
                            // The chained assignment sets both the target and the transform, so
                            // interpolation sees zero distance afterward.
                            mTargetPos3D = t.position = self.CalcGridCenter(mUnit.x, mUnit.y);
                            unit_cont.CancelAction();
                            t.rotation = mTargetRot = mUnit.Direction.ToRotation();
                            unit_cont.AutoUpdateRotation = true;
                            self.Battle.EntryBattleMultiPlayTimeUp = true;
                            self.Battle.MultiPlayDisconnectAutoBattle = true;
                            self.GotoMapCommand();
                            DebugUtility.LogWarning("[PUN] detect player disconnected");
                        }
                    }
                    // 遅延しているだけの可能性もあるので、切断しても
                    //  Unitの制御は入力データがあるかぎり暫く続行します
                }
                else if (Owner != null)
                {
                    // Time elapsed in the current send turn. It drives how many commands of the
                    // batch may be applied so far.
                    mTurnSec += Time.deltaTime;

                    #region １Turnに送信するコマンド数の決定
                    //  解析している送信タイミングがズレる可能性があるので
                    //  コマンド終了時に送信しているタイミングの先頭を
                    //  対象に送信を行う
                    if (mTurnCmdNum < 0)
                    {
                        // A value of -1 means the batch size for this send turn has not been
                        // worked out yet. It is recomputed here from the head of the queue.
                        mTurnCmdNum = 0;
                        var sendTurn = mRecv[0].t;
                        if (sendTurn > mCurrentTurn)
                        {
                            //  不正の疑い
                            DebugUtility.LogError("[PUN] illegal send turn:" + sendTurn + " <> " + mCurrentTurn);
                        }
                        else if (sendTurn < mCurrentTurn)
                        {
                            //  送信タイミングの飛ばしが発生した
                            DebugUtility.LogWarning("[PUN] skip send turn:" + sendTurn + " <> " + mCurrentTurn);
                        }
                        // Counts the leading commands stamped with the same turn as the head. For
                        // example, queued turns [3,3,3,4] give a batch of 3.
                        while (mTurnCmdNum < mRecv.Count)
                        {
                            var input = mRecv[mTurnCmdNum];
                            if (input.t != sendTurn)
                                break;
                            ++mTurnCmdNum;
                        }

                        self.MultiPlayLog("[PUN] start send turn:" + sendTurn+"/" +mCurrentTurn +" cmdNum:"+mTurnCmdNum + " recvTurnNum:" + mRecvTurnNum +" recvCount:"+mRecv.Count);
                    }
                    #endregion

                    #region １Turn分のコマンド送信
                    // Releases commands in proportion to elapsed time, capped at the batch size.
                    // For example, with a batch of 4 and SEND_TURN_SEC of 1, mTurnSec 0.6 gives
                    // (int)2.4 = 2, so up to two commands are applied so far.
                    int turn_chg = Math.Min(mTurnCmdNum, (int)(mTurnSec * mTurnCmdNum / self.SEND_TURN_SEC));
                    while (mTurnCmdDoneNum < turn_chg)
                    {
                        // Outcome of the command: -1 means wait and keep it at the head for a
                        // later frame, 0 means consumed, 1 means consumed and leave for
                        // State_WaitForLog, and 2 means consumed and end the turn.
                        int ent = 0;
                        // The head is always the next command because every consumed command is
                        // removed below.
                        var input = mRecv[0];
                        switch (input.c)
                        {
                            case (int)EBattleMPCommand.NONE:
                                break;
                            // Only records the destination cell and facing. The logical move
                            // happens at MOVE_END, and the visual one through MOVE_XZO targets and
                            // the final snap.
                            case (int)EBattleMPCommand.GRID_XY:
                                mGridX = input.gx;
                                mGridY = input.gy;
                                mDir = (EUnitDirection)input.d;
                                self.MultiPlayLog("recv GRID_XY:" + mGridX + " " + mGridY);
                                break;
                            // Consumed with no effect.
                            case (int)EBattleMPCommand.MOVE_XY:
                                break;
                            case (int)EBattleMPCommand.MOVE_END:
                                self.MultiPlayLog("recv MOVE_END:" + mGridX + " " + mGridY);
                                // A mismatch is only logged. The move uses the cell from the last
                                // GRID_XY, not the one in this command.
                                if (mGridX != input.gx || mGridY != input.gy)
                                {
                                    DebugUtility.LogWarning("move pos not match gx:" + mGridX + " gy:" + mGridY + " tx:" + input.gx + " ty:" + input.gy);
                                }
                                self.Battle.MoveMultiPlayer(mUnit, mGridX, mGridY, mDir);
                                break;
                            // Restores the unit's start cell and facing, then takes the reset
                            // transform as the target so nothing interpolates. DONE keeps the snap
                            // from running for the cancelled move.
                            case (int)EBattleMPCommand.MOVE_CANCEL:
                                mGridX = mUnit.startX;
                                mGridY = mUnit.startY;
                                mDir = mUnit.startDir;
                                self.ResetMultiPlayerTransform(mUnit);
                                mTargetPos3D = unit_cont.transform.position;
                                mTargetRot = unit_cont.transform.rotation;
                                mGridSnap = EGridSnap.DONE;
                                self.MultiPlayLog("[PUN] recv MOVE_CANCEL (" + mGridX + "," + mGridY + ")" + mDir + "");
                                break;
                            // Sets a raw 3D target and a yaw of input.r degrees around the up
                            // axis.
                            case (int)EBattleMPCommand.MOVE_XZO:
                                mTargetPos3D = GetPosition3D(self, input.x, input.z);
                                mTargetRot = Quaternion.AngleAxis(input.r, Vector3.up);
                                break;
                            case (int)EBattleMPCommand.ENTRY_BATTLE:
                                {
                                    // A Wait command ends the unit's map command without entering
                                    // battle. Because ent stays 0, the loop goes on to the next
                                    // queued command.
                                    var cmd = (EBattleCommand)input.d;
                                    if (cmd == EBattleCommand.Wait)
                                    {
                                        self.Battle.MapCommandEnd(mUnit);
                                        break;
                                    }
                                    // An out-of-range unit index becomes a null target rather than
                                    // an exception.
                                    var target = (input.u < 0 || input.u >= self.Battle.AllUnits.Count) ? null : self.Battle.AllUnits[input.u];
                                    var skill = mUnit.GetSkillData(input.s);
                                    var item = GameManager.Instance.Player.FindInventoryByItemID(input.i);
                                    var gx = input.gx;
                                    var gy = input.gy;
                                    var ul = input.ul != 0;

                                    // Entry waits until the visual unit has settled on its logical
                                    // cell. With ent at -1 the command stays queued and is retried
                                    // on a later frame.
                                    if (!IsMoveCompleted(self, mUnit.x, mUnit.y, unit_cont))
                                    {
                                        //  まだ移動が終わっていないのでまだエントリーできない
                                        self.MultiPlayLog("[PUN]waiting move completed for ENTRY_BATTLE... SNAP:"+mGridSnap+ " RUN:" + mIsRunning+ " ux:"+mUnit.x + " uy:" + mUnit.y);
                                        ent = -1;
                                        break;
                                    }
                                    self.MultiPlayLog("[PUN]MultiPlayerUnit ENTRY_BATTLE");
                                    self.HideAllHPGauges();
                                    self.HideAllUnitOwnerIndex();
                                    // After entry, the targets are synced to the unit's resulting
                                    // cell and direction so interpolation does not pull it back to
                                    // an old target.
                                    self.Battle.EntryBattleMultiPlay(cmd, mUnit, target, skill, item, gx, gy, ul);
                                    ++ent;
                                    mDir = mUnit.Direction;
                                    mTargetRot = mDir.ToRotation();
                                    mGridX = mUnit.x;
                                    mGridY = mUnit.y;
                                    mTargetPos3D = self.CalcGridCenter(mGridX, mGridY);
                                }
                                break;
                            case (int)EBattleMPCommand.GRID_EVENT:
                                {
                                    //  マスイベントは、移動終了でトリガーされるので
                                    //  位置座標が異なる場合はログを表示
                                    //  本来は発生しないログではあるが、
                                    //  なんらかの事象が発生しているので表示させとく
                                    if (mGridX != input.gx || mGridY != input.gy)
                                    {
                                        DebugUtility.LogWarning("GRID_EVENT move pos not match gx:" + mGridX + " gy:" + mGridY + " tx:" + input.gx + " ty:" + input.gy);
                                    }
                                    if (!IsMoveCompleted(self, mUnit.x, mUnit.y, unit_cont))
                                    {
                                        //  まだ移動が終わっていないのでまだイベント実行を行わない
                                        self.MultiPlayLog("[PUN]waiting move completed for GRID_EVENT...begin:" + mBegin + " run:" + mIsRunning + " snap:" + mGridSnap + " ux:" + mUnit.x + " uy:" + mUnit.y);
                                        ent = -1;
                                        break;
                                    }
                                    self.MultiPlayLog("[PUN]MultiPlayerUnit GRID_EVENT");
                                    // Runs the on-grid event triggers for the unit's current cell,
                                    // once movement has completed.
                                    self.Battle.ExecuteEventTriggerOnGrid(mUnit, EEventTrigger.ExecuteOnGrid);
                                    ++ent;
                                }
                                break;
                            case (int)EBattleMPCommand.UNIT_END:
                                {
                                    //  マスイベントは、移動終了でトリガーされるので
                                    //  位置座標が異なる場合はログを表示
                                    //  本来は発生しないログではあるが、
                                    //  なんらかの事象が発生しているので表示させとく
                                    if (mGridX != input.gx || mGridY != input.gy)
                                    {
                                        DebugUtility.LogWarning("UNIT_END move pos not match gx:" + mGridX + " gy:" + mGridY + " tx:" + input.gx + " ty:" + input.gy);
                                    }
                                    if (!IsMoveCompleted(self, mUnit.x, mUnit.y, unit_cont))
                                    {
                                        //  まだ移動が終わっていないのでまだ終了できない
                                        self.MultiPlayLog("[PUN]waiting move completed for UNIT_END...begin:" + mBegin + " run:"+mIsRunning + " snap:" + mGridSnap+ " ux:" + mUnit.x + " uy:" + mUnit.y);
                                        ent = -1;
                                        break;
                                    }
                                    self.MultiPlayLog("[PUN]MultiPlayerUnit UNIT_END");
                                    // Ends the unit's action, facing the direction carried in the
                                    // command.
                                    self.Battle.CommandWait((EUnitDirection)input.d);
                                    ++ent;
                                }
                                break;
                            case (int)EBattleMPCommand.UNIT_TIME_LIMIT:
                                {
                                    //  マスイベントは、移動終了でトリガーされるので
                                    //  位置座標が異なる場合はログを表示
                                    //  本来は発生しないログではあるが、
                                    //  なんらかの事象が発生しているので表示させとく
                                    if (mGridX != input.gx || mGridY != input.gy)
                                    {
                                        DebugUtility.LogWarning("UNIT_TIME_LIMIT move pos not match gx:" + mGridX + " gy:" + mGridY + " tx:" + input.gx + " ty:" + input.gy);
                                    }
                                    if (!IsMoveCompleted(self, mUnit.x, mUnit.y, unit_cont))
                                    {
                                        //  まだ移動が終わっていないのでまだ終了できない
                                        self.MultiPlayLog("[PUN]waiting move completed for UNIT_TIME_LIMIT...begin:" + mBegin + " run:" + mIsRunning + " snap:" + mGridSnap+ " ux:" + mUnit.x + " uy:" + mUnit.y);
                                        ent = -1;
                                        break;
                                    }
                                    // Applies the sent facing. ent 2 then ends the turn with the
                                    // time-up flag instead of going to State_WaitForLog.
                                    mUnit.Direction = (EUnitDirection)input.d;
                                    ent += 2;
                                    self.MultiPlayLog("[PUN]UnitTimeUp!");
                                }
                                break;
                            case (int)EBattleMPCommand.UNIT_XYDIR:
                                //  位置情報はGRID_XYと重複しているが
                                //  GRID_XY送信時に待機判定されている場合は
                                //  UNIT_ENDやGRID_EVENTが送信されない
                                //  これはサーバーからの通知の競合によるものであり
                                //  disconnectなどが起こると発生すると思われる
                                //  この状態で次のターンに移り、敵をエントリーすると
                                //  敵位置の更新が表示されずに終了してしまうので
                                //  UNIT_XYDIRを追加して新段階で向き直させる
                                mUnit.x = mGridX = input.gx;
                                mUnit.y = mGridY = input.gy;
                                mUnit.Direction = (EUnitDirection)(mDir = (EUnitDirection)input.d);
                                self.MultiPlayLog("recv UNIT_XYDIR:" + mGridX + " " + mGridY + " " + mDir);
                                break;
                        }
                        // A waiting command stops the batch without being removed or counted, so
                        // mTurnCmdDoneNum still matches what was applied.
                        if (ent < 0)
                            break;
                        mRecv.RemoveAt(0);
                        ++mTurnCmdDoneNum;
                        // After an entry, grid event or unit end, the loop stops. Remaining
                        // commands stay queued, and the progress in mTurnCmdDoneNum is kept.
                        if (ent == 1)
                        {
                            //  待機システムの開始
                            unit_cont.AutoUpdateRotation = true;
                            self.GotoState<State_WaitForLog>();
                            break;
                        }
                        else if(ent == 2)
                        {
                            //  ターン終了
                            unit_cont.AutoUpdateRotation = true;
                            self.Battle.EntryBattleMultiPlayTimeUp = true;
                            self.GotoMapCommand();
                            break;
                        }
                    }
                    // When the whole batch is applied, the expected turn advances. The timer
                    // resets, and -1 makes the next frame size the next batch.
                    if (mTurnCmdDoneNum >= mTurnCmdNum)
                    {
                        self.MultiPlayLog("[PUN] done send turn:" +mCurrentTurn + " cmdNum:" + mTurnCmdNum + " recvTurnNum:" + mRecvTurnNum + " recvCount:" + mRecv.Count);

                        ++mCurrentTurn;
                        mTurnSec = 0f;
                        mTurnCmdDoneNum = 0;
                        mTurnCmdNum = -1;
                    }
                    #endregion
                }

                //  補間されているならいじらない
                if (unit_cont.AutoUpdateRotation)
                    return;

                // Counts the unfinished interpolations, position and rotation. Each one that
                // completes lowers it, and 0 means fully settled.
                int prev = 2;
                var disp = mTargetPos3D - unit_cont.transform.position;
                // Height is ignored so a terrain height difference does not keep the unit moving.
                disp.y = 0f;
                var dist = disp.magnitude;
                var dispEle = unit_cont.transform.eulerAngles;
                var dispEle_1 = mTargetRot.eulerAngles;
                var dispRot = dispEle.y - dispEle_1.y;
                // Normalises the yaw difference to -180..180. For example, 350 - 10 = 340 becomes
                // -20, giving the short way round.
                while (dispRot < -180f)
                {
                    dispRot += 360;
                }
                while(dispRot > 180f)
                {
                    dispRot -= 360;
                }
                // Moving again resets the snap to NOP so that a new snap happens after this
                // movement stops.
                if (dist >= 0.01f)
                {
                    //  位置補間実行中
                    mGridSnap = EGridSnap.NOP;
                }
                else
                {
                    //  位置補間完了
                    unit_cont.transform.position = mTargetPos3D;
                    dist = 0;
                    --prev;
                }
                if (Math.Abs(dispRot) < 1f)
                {
                    //  角度補間完了
                    unit_cont.transform.rotation = mTargetRot;
                    dispRot = 0;
                    --prev;
                }
                // Stillness time builds up only while both position and rotation are settled, and
                // is capped at 1 second.
                if (prev <= 0)
                {
                    mStopTime += Time.deltaTime;
                    mStopTime = Math.Min(mStopTime, 1f);
                }
                else
                {
                    //  補間移動
                    var disp3 = mTargetPos3D - unit_cont.transform.position;
                    // Field actions are tested against the remaining displacement. If one starts,
                    // its landing point becomes the new target and the running flag is cleared.
                    if (unit_cont.TriggerFieldAction(disp3, false))
                    {
                        //  フィールドアクションを再生する場合はその到達点を目標にする
                        mIsRunning = false;
                        mTargetPos3D = GetPosition3D(self, unit_cont.FieldActionPoint.x, unit_cont.FieldActionPoint.y);
                        self.MultiPlayLog("start jump gx:" + mGridX + " gy:" + mGridY + " tgt:(" + mTargetPos3D.x + "," + mTargetPos3D.y + "," + mTargetPos3D.z + ") pos:(" + unit_cont.transform.position.x + "," + unit_cont.transform.position.y + "," + unit_cont.transform.position.z + ")");
                    }
                    else
                    {
                        //  フィールドアクションを再生しない場合は通常移動
                        unit_cont.transform.position += disp3 * GameSettings.Instance.Quest.MapRunSpeedMax * Time.deltaTime;
                        // The running animation starts only once per movement.
                        if (dist > 0f && !mIsRunning)
                        {
                            unit_cont.StartRunning();
                            mIsRunning = true;
                        }
                    }
                    // The rotation eases toward the target, with t = deltaTime * 10 capped at 1.
                    unit_cont.transform.rotation = Quaternion.Slerp(unit_cont.transform.rotation, mTargetRot, Math.Min(1f, Time.deltaTime * 10f));
                    // Any movement restarts the stillness timer.
                    mStopTime = 0;
                }

                // Half a second of stillness is needed before running stops and a snap is
                // considered.
                if (mStopTime < 0.5f)
                {
                    //  positionの補間が完了しないと
                    //  トリガーの発動は行わない
                    //  waitが発動してもpositionが変化している場合は
                    //  とりあえず続行
                    return;
                }

                if (mIsRunning)
                {
                    unit_cont.StopRunning();
                    mIsRunning = false;
                }

                // A snap that is already active or done is not repeated at the same spot.
                if (mGridSnap != EGridSnap.NOP)
                {
                    //  既に適用しているのでスナップさせない
                    self.MultiPlayLog("skip snap gx:" + mGridX + " gy:" + mGridY + " tgt:(" + mTargetPos3D.x + "," + mTargetPos3D.y + "," + mTargetPos3D.z + ") pos:(" + unit_cont.transform.position.x + "," + unit_cont.transform.position.y + "," + unit_cont.transform.position.z + ")");
                    return;
                }

                //  グリッドスナップ開始
                mTargetPos3D = self.CalcGridCenter(mGridX, mGridY);
                unit_cont.StepTo(mTargetPos3D);
                mGridSnap = EGridSnap.ACTIVE;

                self.MultiPlayLog("start snap gx:" + mGridX + " gy:" + mGridY + " tgt:(" + mTargetPos3D.x + "," + mTargetPos3D.y + "," + mTargetPos3D.z + ") pos:(" + unit_cont.transform.position.x + "," + unit_cont.transform.position.y + "," + unit_cont.transform.position.z + ")");
            }
        }
        //
        // マルチプレイ：切断
        //
        class State_Disconnected : State<SceneBattle>
        {
            /// <summary>
            /// Overrides nothing, so it behaves only as the base State does.
            /// </summary>
            public State_Disconnected()
            {
            }
        }
        //
        // マルチプレイ：リトライ（ユニット復活）
        //
        class State_MultiPlayContinueBase : State<SceneBattle>
        {
            /// <summary>
            /// One player's continue decision as sent or received. units starts as an empty list so
            /// that order-sensitive comparisons work even when no units were chosen.
            /// </summary>
            protected class MultiPlayContinueRequest
            {
                public int playerID;
                public bool flag;
                public List<int> units = new List<int>();
                public int seed;
                public long btlid;
            }

            /// <summary>
            /// The latest request per player, this client's own included. Each player's entry is
            /// replaced on receipt and compared for agreement before anything is executed.
            /// </summary>
            private List<MultiPlayContinueRequest> mReqPool = new List<MultiPlayContinueRequest>();
            /// <summary>
            /// False until the first Update sets up selections and the UI. It is reset to false
            /// when agreement fails, so the next frame starts the round again.
            /// </summary>
            private bool mInitFlag;
            /// <summary>
            /// The oldest player at setup, treated as the room owner whose choice the others copy.
            /// </summary>
            private int mRoomOwnerPlayerID;

            /// <summary>
            /// Seed and battle id agreed for the continue. The owner takes them from
            /// GlobalVars.MultiPlayBattleCont, and other players take them from the owner's
            /// request.
            /// </summary>
            public int Seed { get; set; }
            public long BtlID { get; set; }

            /// <summary>
            /// Broadcasts a CONTINUE message and records the same request locally, so this client's
            /// own answer joins the agreement check. It returns null when this client has no
            /// player.
            /// </summary>
            private MultiPlayContinueRequest SendMultiPlayContinueRequest(SceneBattle self, bool flag, List<int> units, int seed, long btlid)
            {
                var photon = PunMonoSingleton<MyPhoton>.Instance;
                var player = photon.GetMyPlayer();
                if (player == null)
                {
                    return null;
                }

                var inputs = new List<MultiPlayInput>();
                // With no units, one input is still sent so that the seed and battle id reach the
                // other players.
                if (units == null || units.Count <= 0)
                {
                    var input = new MultiPlayInput();
                    input.s = seed.ToString();
                    input.i = btlid.ToString();
                    inputs.Add(input);
                }
                else
                {
                    for (int i = 0; i < units.Count; ++i)
                    {
                        var input = new MultiPlayInput();
                        input.s = seed.ToString();
                        input.i = btlid.ToString();
                        input.u = units[i];
                        inputs.Add(input);
                    }
                }
                // The continue flag travels as 1 or 0 in the message list argument, and the inputs
                // carry the seed, id and units.
                var msg = self.CreateMultiPlayInputList(EMultiPlayRecvDataHeader.CONTINUE, flag?1:0, inputs);
                photon.SendRoomMessage(true, msg);

                var req = new MultiPlayContinueRequest();
                req.playerID = player.playerID;
                req.flag = flag;
                // A null unit list is stored as the empty default.
                req.units = units ?? req.units;
                req.seed = seed;
                req.btlid = btlid;
                mReqPool.Add(req);
                return req;
            }

            /// <summary>
            /// Each frame it checks prerequisites, initialises once, and takes in received
            /// requests. The owner then sends its choice or the other players echo the owner's, and
            /// it waits for every started player. When all requests match it executes the continue
            /// or the cancel.
            /// </summary>
            public override void Update(SceneBattle self)
            {
                var photon = PunMonoSingleton<MyPhoton>.Instance;
                var me = photon.GetMyPlayer();
                var others = photon.GetRoomPlayerList();
                var starts = photon.GetMyPlayersStarted();
                // If any connection object or the multiplayer UI is missing, the state cancels
                // immediately.
                if (me == null || others == null || starts == null || self.mBattleUI_MultiPlay == null)
                {
                    Cancel();
                    return;
                }
                if (!mInitFlag)
                {
                    // Clears any previous selection so the owner must choose again.
                    GlobalVars.SelectedMultiPlayContinue = GlobalVars.EMultiPlayContinue.PENDING;
                    GlobalVars.SelectedMultiPlayerUnitIDs = null;
                    mReqPool.Clear();
                    mRoomOwnerPlayerID = photon.GetOldestPlayer();
                    OpenUI(mRoomOwnerPlayerID == me.playerID);
                    mInitFlag = true;
                }

                // Drains received continue data in order, comparing each entry's b against
                // UnitStartCountTotal.
                while (self.mRecvContinue.Count > 0)
                {
                    var input = self.mRecvContinue[0];
                    // Data for a later point stays queued, and draining stops until this client
                    // catches up.
                    if (input.b > self.UnitStartCountTotal)
                    {
                        DebugUtility.LogWarning("[PUN] new turn data. sq:" + input.sq + " h:" + (EMultiPlayRecvDataHeader)input.h + " b:" + input.b + "/" + self.UnitStartCountTotal + " test:" + self.mRecvBattle.FindIndex(r => r.b < input.b));
                        break;
                    }
                    // Data from an earlier point is logged and then discarded by the removal
                    // below.
                    if (input.b < self.UnitStartCountTotal)
                    {
                        DebugUtility.LogWarning("[PUN] old turn data. sq:" + input.sq + " h:" + (EMultiPlayRecvDataHeader)input.h + " b:" + input.b + "/" + self.UnitStartCountTotal);
                    }
                    else if (input.h == (int)EMultiPlayRecvDataHeader.CONTINUE)
                    {
                        //  届いたデータが最新のデータであり、内容が合致している
                        mReqPool.RemoveAll(r => r.playerID == input.pid);
                        {
                            var req = new MultiPlayContinueRequest();
                            req.playerID = input.pid;
                            // The continue flag arrives in uid, and any nonzero value means
                            // continue.
                            req.flag = (input.uid != 0);
                            if (input.i != null && input.i.Length > 0)
                                long.TryParse(input.i[0], out req.btlid);
                            if (input.s != null && input.s.Length > 0)
                                int.TryParse(input.s[0], out req.seed);
                            if (input.u != null)
                            {
                                for (int i = 0; i < input.u.Length; ++i)
                                {
                                    // Negative unit indices are skipped.
                                    if (input.u[i] < 0)
                                        continue;
                                    req.units.Add(input.u[i]);
                                }
                            }
                            mReqPool.Add(req);
                        }
                    }
                    self.mRecvContinue.RemoveAt(0);
                }

                // If no requests are known and the owner has left the room, the round is
                // abandoned. Clearing mInitFlag makes the next frame pick the new oldest player
                // and reopen the UI.
                if (mReqPool.Count == 0 && others.Find(p => p.playerID == mRoomOwnerPlayerID) == null)
                {
                    mInitFlag = false;
                    CloseUI(mRoomOwnerPlayerID == me.playerID, false);
                    return;
                }

                var reqSelf = mReqPool.Find(r => r.playerID == me.playerID);
                if (reqSelf != null)
                {
                    //  送信済み、何もしない

                }
                else if (me.playerID == mRoomOwnerPlayerID)
                {
                    //  RoomOwnerかつリクエストが未送信の場合
                    //  中断、または未応答の場合送信しない

                    if (GlobalVars.SelectedMultiPlayContinue == GlobalVars.EMultiPlayContinue.PENDING)
                    {
                        //  処理中断
                        return;
                    }

                    // Battle continuation data, when present, provides the agreed battle id and
                    // seed.
                    if (GlobalVars.MultiPlayBattleCont != null && GlobalVars.MultiPlayBattleCont.btlinfo != null)
                    {
                        BtlID = GlobalVars.MultiPlayBattleCont.btlid;
                        Seed = GlobalVars.MultiPlayBattleCont.btlinfo.seed;
                    }

                    reqSelf = SendMultiPlayContinueRequest(self,
                               GlobalVars.SelectedMultiPlayContinue == GlobalVars.EMultiPlayContinue.CONTINUE,
                               GlobalVars.SelectedMultiPlayerUnitIDs,
                               Seed, BtlID);
                }
                else
                {
                    //  RoomOwnerではなくリクエストが未送信
                    int roomOnwerPlayerID = photon.GetOldestPlayer();
                    var reqOnwer = mReqPool.Find(r => r.playerID == roomOnwerPlayerID);
                    if (reqOnwer == null)
                    {
                        //  RoomOwner未応答中
                        return;
                    }
                    //  送信前はGlobalVarsの初期値が供給されているので
                    //  RoomOwnerで指定されている値に合わせる
                    BtlID = reqOnwer.btlid;
                    Seed = reqOnwer.seed;
                    reqSelf = SendMultiPlayContinueRequest(self,
                               reqOnwer.flag,
                               reqOnwer.units,
                               Seed, BtlID);
                }

                //  プレイヤーの入力が確定状態かどうか参照
                foreach (var player in others)
                {
                    if (!player.start)
                        continue;
                    var req = mReqPool.Find(r => r.playerID == player.playerID);
                    if (req == null)
                    {
                        //  他プレイヤー未応答中
                        return;
                    }
                }

                //  全プレイヤーかつRoomOwnerだった自分の入力が一致しているか精査
                foreach (var req in mReqPool)
                {
                    if (reqSelf.flag != req.flag ||
                        !reqSelf.units.SequenceEqual(req.units) ||
                        reqSelf.seed != req.seed ||
                        reqSelf.btlid != req.btlid)
                    {
                        mInitFlag = false;
                        CloseUI(mRoomOwnerPlayerID == me.playerID, false);
                        return;
                    }
                }

                //  入力が全プレイヤーで一致したので完了
                CloseUI(mRoomOwnerPlayerID == me.playerID, true);
                // Agreement on "do not continue" cancels. Agreement on "continue" executes with
                // the agreed units.
                if (!reqSelf.flag)
                {
                    Cancel();
                }
                else
                {
                    ExecContinue(reqSelf.units);

                    //  復活したユニットに関わる状況により
                    //  参照ログが変わるので
                    //  リプレイ整合性チェックのために要リセット
                    self.ResetCheckData();
                }
            }

            /// <summary>
            /// Hooks for the derived states: UI open and close, executing the agreed choice, and
            /// cancelling. Here they do nothing.
            /// </summary>
            protected virtual void OpenUI(bool roomOwner) { }
            protected virtual void CloseUI(bool roomOwner, bool decided) { }
            protected virtual void ExecContinue(List<int> units) { }
            protected virtual void Cancel() { }
        }
        class State_MultiPlayRevive : State_MultiPlayContinueBase
        {
            public State_MultiPlayRevive() : base()
            {
            }

            /// <summary>
            /// Counts dead units with OwnerPlayerIndex above 0 and compares the count with the
            /// quest's multiDead, treated as at least 1. For example, with multiDead 2 and one such
            /// unit dead, revive is not offered and the state cancels.
            /// </summary>
            public override void Begin(SceneBattle self)
            {
                int multiDeadMax = 0;
                foreach (var unit in self.Battle.Units)
                {
                    if (unit.OwnerPlayerIndex > 0 && unit.IsDead)
                    {
                        ++multiDeadMax;
                    }
                }
                var quest = self.Battle.GetQuest();
                int multiDead = quest == null ? 1 : (int)quest.multiDead;
                multiDead = Math.Max(1, multiDead);
                if (multiDeadMax < multiDead)
                {
                    //  多人数プレイでの全滅人数制限を満たしていない
                    //  リトライ不可
                    Cancel();
                    return;
                }
            }

            /// <summary>
            /// The owner chooses the units to revive, and every other player sees a waiting
            /// display.
            /// </summary>
            protected override void OpenUI(bool roomOwner)
            {
                if (roomOwner)
                    self.mBattleUI_MultiPlay.StartSelectRevive();
                else
                    self.mBattleUI_MultiPlay.ShowWaitRevive();
            }
            /// <summary>
            /// On the owner's side nothing is hidden here. Other players hide their waiting display
            /// whether or not a decision was reached.
            /// </summary>
            protected override void CloseUI(bool roomOwner, bool decided)
            {
                if (roomOwner)
                {
                }
                else
                    self.mBattleUI_MultiPlay.HideWaitRevive();
            }
            /// <summary>
            /// Flags ReqRevive only on in-range, existing, dead units. Any other index is ignored,
            /// and play resumes through State_WaitForLog.
            /// </summary>
            protected override void ExecContinue(List<int> units)
            {
                if (units != null)
                {
                    for (int i = 0; i < units.Count; ++i)
                    {
                        if (units[i] < 0 || units[i] >= self.Battle.AllUnits.Count)
                            continue;
                        var unit = self.Battle.AllUnits[units[i]];
                        if (unit == null || !unit.IsDead)
                            continue;
                        unit.ReqRevive = true;
                    }
                }
                self.GotoState<State_WaitForLog>();
            }
            /// <summary>
            /// Revive is declined or impossible, so play resumes without flagging any unit.
            /// </summary>
            protected override void Cancel()
            {
                self.GotoState<State_WaitForLog>();
            }
        }
        class State_MultiPlayContinue : State_MultiPlayContinueBase
        {
            /// <summary>
            /// mOpenMenu is whether the waiting menu is shown, and mOpenMenuReq is whether it
            /// should be. Update reconciles the two.
            /// </summary>
            private bool mOpenMenu;
            private bool mOpenMenuReq;

            public State_MultiPlayContinue() : base()
            {
            }

            /// <summary>
            /// Only players other than the owner ask for the waiting menu. The owner gets the
            /// continue selection instead.
            /// </summary>
            protected override void OpenUI(bool roomOwner)
            {
                if (roomOwner)
                {
                    self.mBattleUI_MultiPlay.StartSelectContinue();
                    mOpenMenuReq = false;
                }
                else
                {
                    self.mBattleUI_MultiPlay.ShowWaitContinue();
                    mOpenMenuReq = true;
                }
            }
            /// <summary>
            /// Players other than the owner keep the menu request after a failed round and drop it
            /// only once a decision is made.
            /// </summary>
            protected override void CloseUI(bool roomOwner, bool decided)
            {
                if (roomOwner)
                {
                    mOpenMenuReq = false;
                }
                else
                {
                    self.mBattleUI_MultiPlay.HideWaitContinue();
                    if (decided)
                        mOpenMenuReq = false;
                }
            }
            /// <summary>
            /// Syncs the waiting menu with the request before running the shared agreement logic.
            /// Opening is put off while a "quest_lose(Clone)" child is present under the battle UI.
            /// </summary>
            public override void Update(SceneBattle self)
            {
                if (mOpenMenu && !mOpenMenuReq)
                {
                    //  もうメニューを開いているがやっぱり消す
                    self.mBattleUI.OnMPSelectContinueWaitingEnd();
                    mOpenMenu = mOpenMenuReq;
                }
                else if (!mOpenMenu && mOpenMenuReq)
                {
                    //  まだメニューを開いてないがちゃんと開くけど
                    if (self.mBattleUI.gameObject.transform.Find("quest_lose(Clone)") == null)
                    {
                        //  敗北演出中なら開かない
                        self.mBattleUI.OnMPSelectContinueWaitingStart();
                        mOpenMenu = mOpenMenuReq;
                    }
                }
                base.Update(self);
            }

            /// <summary>
            /// Closes the waiting menu if it is open and restarts the battle with the agreed battle
            /// id and seed. It then refreshes the unit queue and returns to State_WaitForLog.
            /// </summary>
            protected override void ExecContinue(List<int> units)
            {
                if (mOpenMenu)
                    self.mBattleUI.OnMPSelectContinueWaitingEnd();

                self.MultiPlayLog("[MultiPlayContinue] btlid:" + self.Battle.BtlID + " > " + BtlID + ", seed:" + Seed);
                self.Battle.ContinueStart(BtlID, Seed);
                UnitQueue.Instance.Refresh(0);
                self.GotoState<State_WaitForLog>();
            }

            /// <summary>
            /// Declining to continue is handled as a disconnect: the disconnect is flagged and this
            /// client's disconnect judgement is waived. The quest then exits once the UI signal
            /// clears.
            /// </summary>
            protected override void Cancel()
            {
                if (mOpenMenu)
                    self.mBattleUI.OnMPSelectContinueWaitingEnd();

                //  切断処理を実行
                self.mExecDisconnected = true;
                //  続行を行わないので放判定も無効化
                self.SendIgnoreMyDisconnect();
                //  切断した場合と処理は同じですがquestlose演出は抜けてもらいます
                self.GotoState_WaitSignal<State_ExitQuest>();
            }
        }
        //
        // マルチプレイ：同期待ち
        //
        class State_MultiPlaySync : State<SceneBattle>
        {
            /// <summary>
            /// mSend becomes true after a send succeeds. mSendResume records that a SYNC_RESUME was
            /// sent.
            /// </summary>
            private bool mSend;
            private bool mSendResume;
    
            public State_MultiPlaySync()
            {
            }
            /// <summary>
            /// The sync-wait display is shown only when another player is in the room.
            /// </summary>
            public override void Begin(SceneBattle self)
            {
                var photon = PunMonoSingleton<MyPhoton>.Instance;
                mSend = false;
                mSendResume = false;
                if (photon.GetCurrentRoom().playerCount > 1)
                {
                    self.mBattleUI_MultiPlay.OnOtherPlayerSyncStart();
                }
            }
            public override void Update(SceneBattle self)
            {
                // Retries every frame until a send succeeds. While the resume has not succeeded
                // and no SYNC_RESUME has gone out yet, it keeps sending so that one does.
                if (!mSend || (!mSendResume && self.Battle.ResumeState != Network.ResumeStates.Success))
                    SendSync();

                // Either a normal sync or a resume sync lets the state advance.
                if (self.CheckSync() || self.CheckResumeSync())
                {
                    self.ResetSync();
                    self.mBattleUI_MultiPlay.OnOtherPlayerSyncEnd();
                    //  再開前の状態でターンを与えるのでStartOrderを呼ぶ
                    if(self.ResumeSuccess)
                    {
                        self.Battle.StartOrder(false, false);
                        self.ResumeSuccess = false;
                    }
                    // If the resume is still pending, the state waits in State_SyncResume, which
                    // comes back here once ResumeState reaches Success.
                    if (self.Battle.ResumeState != Network.ResumeStates.Success)
                    {
                        self.Battle.SetResumeWait();
                        //  リトライ待機状態へ
                        self.GotoState<State_SyncResume>();
                        return;
                    }
                    self.GotoState<State_WaitForLog>();
                }
            }
            public override void End(SceneBattle self)
            {
            }
            /// <summary>
            /// Sends SYNC_RESUME while the resume is unfinished and SYNC otherwise. mSend takes the
            /// send result so failed sends are retried, and a successful resume is also announced.
            /// </summary>
            private void SendSync()
            {
                var photon = PunMonoSingleton<MyPhoton>.Instance;
                string msg = string.Empty;
                if (self.Battle.ResumeState != Network.ResumeStates.Success)
                {
                    msg = self.CreateMultiPlayInputList(SceneBattle.EMultiPlayRecvDataHeader.SYNC_RESUME);
                    mSend = photon.SendRoomMessage(true, msg);
                    mSendResume = true;
                }
                else
                {
                    msg = self.CreateMultiPlayInputList(SceneBattle.EMultiPlayRecvDataHeader.SYNC);
                    mSend = photon.SendRoomMessage(true, msg);
                }
                if(self.ResumeSuccess)
                {
                    self.SendResumeSuccess();
                }
            }
        }
        //
        // リプレイ再開完了：同期待ち
        //
        class State_SyncResume : State<SceneBattle>
        {
            public State_SyncResume()
            {
            }
            public override void Begin(SceneBattle self)
            {
            }
            /// <summary>
            /// Polls each frame and returns to the sync state once ResumeState reaches Success.
            /// </summary>
            public override void Update(SceneBattle self)
            {
                //  Syncに戻る
                if (self.Battle.ResumeState == Network.ResumeStates.Success)
                {
                    self.GotoState<State_MultiPlaySync>();
                }
            }
            public override void End(SceneBattle self)
            {
            }
        }
        //
        // パズバト：UI入力待ち
        //
        class State_WaitSignal<T> : State<SceneBattle> where T : State<SceneBattle>, new()
        {
            /// <summary>
            /// Holds the scene until mUISignal is false, then enters state T.
            /// mIsWaitingForBattleSignal is set while it waits.
            /// </summary>
            public State_WaitSignal()
            {
            }
            /// <summary>
            /// Checks the signal immediately on entry, so an already-clear signal moves on without
            /// waiting a frame.
            /// </summary>
            public override void Begin(SceneBattle self)
            {
                self.mIsWaitingForBattleSignal = true;
                Update(self);
            }
            public override void Update(SceneBattle self)
            {
                if (self.mUISignal == false)
                {
                    self.mIsWaitingForBattleSignal = false;
                    self.GotoState<T>();
                }
            }
        }
        //
        // マップロード
        //
        partial class State_LoadMapV2 : State<SceneBattle>
        {
            private bool mReady;
            public State_LoadMapV2()
            {
            }
            /// <summary>
            /// Pops every remaining tactics scene, flags the scene loaded and the camera for
            /// updating, and starts the asynchronous map load. The UI height is then set for the
            /// current unit.
            /// </summary>
            public override void Begin(SceneBattle self)
            {
                // 残っている全てのシーンをpop
                while (TacticsSceneSettings.SceneCount > 0)
                {
                    // Pops one scene at a time until SceneCount reaches 0.
                    TacticsSceneSettings.PopFirstScene();
                }
                self.IsLoaded = true;
                self.mUpdateCameraPosition = true;
                Debug.Log("======= LOAD MAP START (" + self.Battle.MapIndex + ")");
                self.BeginLoadMapAsync();
                self.SetUnitUiHeight(self.mBattle.CurrentUnit);
            }
        }
    }
}
