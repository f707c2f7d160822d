/*
 * Queues and sends this player's battle inputs to the room during multiplayer, cross-checks
 * per-turn battle state with other players, shares stamp popups, and restores an interrupted
 * multiplayer battle. Each SendInput method appends one MultiPlayInput record to mSendList, and
 * SendInputFlush sends the whole queue as one room message. SendCheckMultiPlay stores a snapshot
 * per battle turn in mRecvCheckMyData, and CheckMultiPlay compares it with the matching entry in
 * mRecvCheckData, disconnecting on mismatch. For resume, the host serializes every unit plus the
 * random generator states in SendResumeInfo, and RecvResume applies them. Both sides refer to
 * units by their index in Battle.AllUnits.
 */
using UnityEngine;
using System;
using GR;
using System.Collections.Generic;
using System.Linq;

namespace SRPG
{
	public partial class SceneBattle
	{
		// INSERT BEGIN {5C5F077D-3537-434E-B226-8488AACCA78A}
		/// <summary>
		/// 溜まった入力をまとめて送信する
		/// </summary>
		private void SendInputFlush()
        {
			var pun = PunMonoSingleton<MyPhoton>.Instance;
			// The queue is sent only when it holds records, but it is cleared and mSendTime is
			// reset on every call, so the send timer restarts even when nothing went out.
			if (mSendList.Count > 0)
			{
				// All queued records go in one message, tagged with mCurrentSendInputUnitID.
				string json = CreateMultiPlayInputList(EMultiPlayRecvDataHeader.INPUT, mCurrentSendInputUnitID, mSendList);
				pun.SendRoomMessage(true, json);
			}
			mSendList.Clear();
			mSendTime = 0.0f;
		}

		private void SendInputMove(Unit unit, TacticsUnitController controller)
		{
			// In single play, or once the entry-battle time-up flag is set, the input is dropped
			// rather than queued; every SendInput method below uses the same two guards.
			if (Battle.IsMultiPlay == false) return;
			if (Battle.EntryBattleMultiPlayTimeUp) return;

			// Only the horizontal position (x, z) and the Y rotation are recorded; height is not
			// sent.
			var worldPos = controller.transform.position;
			var worldRotY = controller.transform.rotation.eulerAngles.y;
			var input = new MultiPlayInput();
			input.c = (int)MultiPlayInput.INPUT_TYPE.POS;
			input.x = worldPos.x;
			input.z = worldPos.z;
			input.r = worldRotY;
			mSendList.Add(input);
		}

		private void SendInputGridXY(Unit unit, int gridX, int gridY, EUnitDirection dir)
		{
			if (Battle.IsMultiPlay == false) return;
			if (Battle.EntryBattleMultiPlayTimeUp) return;

			// Records a grid cell and facing, unlike SendInputMove, which records a free world
			// position.
			var input = new MultiPlayInput();
			input.c = (int)MultiPlayInput.INPUT_TYPE.GRIDXY;
			input.gx = gridX;
			input.gy = gridY;
			input.d = (int)dir;
			mSendList.Add(input);
			MultiPlayLog("[PUN] SendInputGridXY x:" + gridX + " y:" + gridY);
		}

		private void SendInputMoveStart(Unit unit)
		{
			if (Battle.IsMultiPlay == false) return;
			if (Battle.EntryBattleMultiPlayTimeUp) return;

			// A bare marker record with no position data.
			var input = new MultiPlayInput();
			input.c = (int)MultiPlayInput.INPUT_TYPE.MOVE_START;
			mSendList.Add(input);
		}

		private void SendInputMoveEnd(Unit unit, bool cancel)
		{
			if (Battle.IsMultiPlay == false) return;
			if (Battle.EntryBattleMultiPlayTimeUp) return;

			var input = new MultiPlayInput();
			// A cancelled move and a finished move differ only in the type code; both record the
			// unit's current cell and direction.
			input.c = cancel ? (int)MultiPlayInput.INPUT_TYPE.MOVE_CANCEL : (int)MultiPlayInput.INPUT_TYPE.MOVE_END;
			input.gx = unit.x;
			input.gy = unit.y;
			input.d = (int)unit.Direction;
			mSendList.Add(input);
			MultiPlayLog("[PUN] SendInputMoveEnd cancel:" + cancel);
		}

		private void SendInputEntryBattle(EBattleCommand type, Unit unit, Unit enemy, SkillData skill, ItemData item, int gx, int gy, bool bUnitLockTarget)
		{
			if (Battle.IsMultiPlay == false) return;
			if (Battle.EntryBattleMultiPlayTimeUp) return;

			// Queues the unit's current cell and facing first, so that record comes before the
			// battle command in the same flush.
			SendInputUnitXYDir(unit, unit.x, unit.y, unit.Direction);

			var input = new MultiPlayInput();
			input.c = (int)MultiPlayInput.INPUT_TYPE.ENTRYBATTLE;
			if (enemy != null)
			{
				// The target is sent as its index in Battle.AllUnits; FindIndex yields -1 if the
				// enemy is not in the list.
				input.u = Battle.AllUnits.FindIndex(u => u == enemy);
			}
			if (skill != null)
			{
				input.s = skill.SkillID;
				// A Jump cast skill sets MultiPlayInputTimeLimit to 0, the same value
				// SendInputUnitEnd sets when a unit's action ends.
				if (skill.CastType == ECastTypes.Jump)
					MultiPlayInputTimeLimit = 0;
			}
			if (item != null)
			{
				input.i = item.ItemID;
			}
			input.gx = gx;
			input.gy = gy;
			// The d field carries the battle command type here rather than a direction, and ul
			// carries the lock-target flag as 1 or 0.
			input.d = (int)type;
			input.ul = bUnitLockTarget ? 1 : 0;
			mSendList.Add(input);
			MultiPlayLog("[PUN] SendInputEntryBattle (" + unit.x + "," + unit.y + ")" + unit.Direction + "(" + (enemy == null ? "null" : enemy.UnitName) + "[" + input.u + "]," + (skill == null ? "null" : skill.SkillID) + "," + (item == null ? "null" : item.ItemID) + ")");
		}

		private void SendInputGridEvent(Unit unit)
		{
			if (Battle.IsMultiPlay == false) return;
			if (Battle.EntryBattleMultiPlayTimeUp) return;

			// A unit that has not moved only produces a warning; the record is still queued.
			if (!Battle.CurrentUnit.IsUnitFlag(EUnitFlag.Moved)) DebugUtility.LogWarning("SendInputGridEvent not moved");

			var input = new MultiPlayInput();
			input.c = (int)MultiPlayInput.INPUT_TYPE.GRIDEVENT;
			input.gx = unit.x;
			input.gy = unit.y;
			input.d = (int)unit.Direction;
			mSendList.Add(input);
			MultiPlayLog("[PUN] SendInputUnitTimeLimit");
		}

		private void SendInputUnitEnd(Unit unit, EUnitDirection dir)
		{
			if (Battle.IsMultiPlay == false) return;
			if (Battle.EntryBattleMultiPlayTimeUp) return;

			if (!Battle.CurrentUnit.IsUnitFlag(EUnitFlag.Moved)) DebugUtility.LogWarning("SendInputUnitEnd not moved");

			var input = new MultiPlayInput();
			input.c = (int)MultiPlayInput.INPUT_TYPE.UNITEND;	//ユニット終了
			input.gx = unit.x;
			input.gy = unit.y;
			// Uses the passed direction, not unit.Direction, so callers can send a facing that has
			// not yet been applied to the unit.
			input.d = (int)dir;
			mSendList.Add(input);
			MultiPlayLog("[PUN] SendInputUnitEnd");

			// ユニット終了を送ったら次に行動するユニットの制限時間はリセットする
			MultiPlayInputTimeLimit = 0;
		}

		private void SendInputUnitTimeLimit(Unit unit)
		{
			if (Battle.IsMultiPlay == false) return;
			if (Battle.EntryBattleMultiPlayTimeUp) return;

			var input = new MultiPlayInput();
			// Records the unit's cell and facing for the time-limit case.
			input.c = (int)MultiPlayInput.INPUT_TYPE.UNITTL;	//9:制限時間そのユニット行動時
			input.gx = unit.x;
			input.gy = unit.y;
			input.d = (int)unit.Direction;
			mSendList.Add(input);
			MultiPlayLog("[PUN] SendInputUnitTimeLimit");
		}

		private void SendInputUnitXYDir(Unit unit, int gridX, int gridY, EUnitDirection dir)
		{
			if (Battle.IsMultiPlay == false) return;
			if (Battle.EntryBattleMultiPlayTimeUp) return;

			var input = new MultiPlayInput();
			// Also queued by SendInputEntryBattle ahead of the battle command.
			input.c = (int)MultiPlayInput.INPUT_TYPE.UNITXYDIR;
			input.gx = gridX;
			input.gy = gridY;
			input.d  = (int)dir;
			mSendList.Add(input);
			MultiPlayLog("[PUN] SendInputUnitXYDir x:" + gridX + " y:" + gridY + " dir:" + dir);
		}

		/// <summary>
		/// 自分が切断したのを無視するコマンド全員が取得する
		/// </summary>
		private bool SendIgnoreMyDisconnect()
		{
			// Returns true in single play without sending, so callers see success in both modes.
			if (Battle.IsMultiPlay == false) return true;

			// No unit ID or input list is attached; the header alone carries the meaning.
			string json = CreateMultiPlayInputList(EMultiPlayRecvDataHeader.IGNORE_MY_DISCONNECT, 0, null);

			var pun = PunMonoSingleton<MyPhoton>.Instance;
			// Bypasses mSendList and calls SendFlush right away, so this message does not wait for
			// the next input flush and is not blocked by the time-up flag.
			pun.SendRoomMessage(true, json);
			pun.SendFlush();
			MultiPlayLog("[PUN]SendIgnoreMyDisconnect");
			return true;
		}
		// INSERT END {5C5F077D-3537-434E-B226-8488AACCA78A}

		// INSERT BEGIN {35425336-CE06-4169-B9E6-AB940DE6B6AA}
		/// <summary>
		/// 状態のチェックデータをクリアする
		/// </summary>
		public void ResetCheckData()
		{
			// Only mRecvCheck and mMultiPlayCheckList are cleared; the per-turn dictionaries used
			// by CheckMultiPlay are left as they are.
			mRecvCheck.Clear();
			mMultiPlayCheckList.Clear();
		}

		/// <summary>
		/// 戦闘の結果に誤差がないかチェックする
		/// </summary>
		private bool SendCheckMultiPlay()
		{
			// Returns true in single play, so callers can treat the check as passed.
			if (Battle.IsMultiPlay == false) return true;
			var pun = PunMonoSingleton<MyPhoton>.Instance;

			// Random-state checking is optional and depends on the multiplayer UI; without that UI
			// it is off.
			bool bCheckRand = mBattleUI_MultiPlay != null ? mBattleUI_MultiPlay.CheckRandCheat : false;
			List<MultiPlayInput> ulist = new List<MultiPlayInput>();
			// Builds one record per unit in Battle.AllUnits order, reusing the input fields: c
			// holds HP, gx and gy hold the cell, d holds the direction.
			for (int i = 0; i < Battle.AllUnits.Count; i++)
			{
				var u = Battle.AllUnits[i];
				var mp = new MultiPlayInput();
				mp.c = (int)u.CurrentStatus.param.hp;
				mp.gx = u.x;
				mp.gy = u.y;
				mp.d = (int)u.Direction;

				// When the random check is off, both values are 0 and s becomes "0 / 0"; otherwise
				// for example generator values 12345 and 678 give "12345 / 678".
				var rand = bCheckRand ? Battle.CloneRand() : null;
				var randDamage = bCheckRand ? Battle.CloneRandDamage() : null;

				uint randValue = (uint)(rand == null ? 0 : rand.Get());
				uint damageValue = (uint)(randDamage == null ? 0 : randDamage.Get());
				mp.s = randValue.ToString() + " / " + damageValue.ToString();

				ulist.Add(mp);
			}
			string json = CreateMultiPlayInputList(EMultiPlayRecvDataHeader.CHECK, 0, ulist);
			// Only the oldest player in the room sends the snapshot, but every player records its
			// own snapshot below.
			if (pun.IsOldestPlayer())
			{
				pun.SendRoomMessage(true, json);
			}

			// The player's own JSON is parsed back into MultiPlayRecvData so it has the same shape
			// as snapshots received from others.
			var data = JSONParser.parseJSONObject<MultiPlayRecvData>(json);

			// Replaces any earlier snapshot from the same player index.
			mRecvCheck.RemoveAll(p => p.pidx == data.pidx);
			mRecvCheck.Add(data);

			// 送信用データ収集
			if (!mRecvCheckMyData.ContainsKey(data.b))
				mRecvCheckMyData.Add(data.b, data);

			Debug.Log("*****SendCheckData******::" + data.b);

			return true;
		}

		private bool CheckMultiPlay()
		{
			if (Battle.IsMultiPlay == false) return true;
			// 存在しないなら今回は確認を行わない
			if (mRecvCheckData.Count <= 0|| mRecvCheckMyData.Count <= 0) return true;

			bool next = true;
			MultiPlayRecvData tempData = null;
			MultiPlayRecvData myData = null;

			// Works on a copy of the entries because matched keys are removed from
			// mRecvCheckMyData inside the loop.
			List<KeyValuePair<int, MultiPlayRecvData>> tempKvps = mRecvCheckMyData.ToList();

			// 送られてきたデータの数分だけチェックを行う
			foreach (var kvp in tempKvps)
			{
				var mine = new MultiPlayCheck();
				myData = kvp.Value;
				mine.playerID = myData.pid;
				mine.playerIndex = myData.pidx;
				mine.battleTurn = myData.b;
				mine.hp = myData.c;
				mine.gx = myData.gx;
				mine.gy = myData.gy;
				mine.dir = myData.d;
				// Only the first element of s is compared as the random-state string, or null when
				// none was sent.
				mine.rnd = myData.s == null || myData.s.Length <= 0 ? null : myData.s[0];
				// Only turns present on both sides are compared; an unmatched snapshot of this
				// player stays for a later call.
				if (mRecvCheckData.TryGetValue(kvp.Key, out tempData))
				{
					var other = new MultiPlayCheck();
					other.playerID = tempData.pid;
					other.playerIndex = tempData.pidx;
					other.battleTurn = tempData.b;
					other.hp = tempData.c;
					other.gx = tempData.gx;
					other.gy = tempData.gy;
					other.dir = tempData.d;
					other.rnd = tempData.s == null || tempData.s.Length <= 0 ? null : tempData.s[0];

					// The &= keeps the result false once any turn mismatches, so one bad turn
					// fails the whole check.
					next &= other.IsEqual(mine);
					if (next == false)
					{
						string log = string.Empty;
						// On mismatch, logs every unit's name and cell to help locate the
						// divergence.
						for (int i = 0; i < Battle.AllUnits.Count; i++)
						{
							log += Battle.AllUnits[i].UnitName;
							log += "-pos:" + Battle.AllUnits[i].x + "," + Battle.AllUnits[i].y;
						}
						DebugUtility.LogWarning(log);
					}

					// 送信用データから比較したデータを削除
					// 比率の低い戦闘の最後にMultiPlayCheckがあると後でズレて通信が時間切れしてしまう場合があるので
					// ここで消して比較で抜け落ちない様にチェックしておく
					mRecvCheckMyData.Remove(kvp.Key);
					// Both matched entries are removed so each turn is compared only once.
					mRecvCheckData.Remove(kvp.Key);

					DebugUtility.LogWarning(mine.ToString());
					DebugUtility.LogWarning(other.ToString());
				}
			}

			var pun = PunMonoSingleton<MyPhoton>.Instance;
			if (next == true)
			{
				Debug.Log("Check OK!");
			}
			else
			{
				// A mismatch sets the disconnect type to BAN, leaves the room, and returns false.
				mDisconnectType = EDisconnectType.BAN;
				pun.Disconnect();
				return false;
			}

			return true;
		}

		// INSERT END {35425336-CE06-4169-B9E6-AB940DE6B6AA}

		// INSERT BEGIN {E19DB30B-ABED-4532-B658-300E251FCD8B}
		/// <summary>
		/// good job!用にTouch入力を取得するのに必要
		/// </summary>
		SRPG_TouchInputModule GetTouchInputModule()
		{
			// Looks up the event system object by its name; returns null when that object or the
			// component is missing.
			var obj = GameObject.Find("EVENTSYSTEM");
			return obj == null ? null : obj.GetComponent<SRPG_TouchInputModule>();
		}

		public void SetupGoodJob()
		{
			// The flag prevents subscribing the double-tap handler twice.
			if (mSetupGoodJob == true) return;

			var inputModule = GetTouchInputModule();
			// If the input module is missing the flag stays false, so a later call can try again.
			if (inputModule == null) return;
			inputModule.OnDoubleTap += OnDoubleTap;
			mSetupGoodJob = true;
		}

		public void CleanupGoodJob()
		{
			// Only unsubscribes when SetupGoodJob succeeded; a missing module leaves the flag set.
			if (mSetupGoodJob == false) return;

			var inputModule = GetTouchInputModule();
			if (inputModule == null) return;
			inputModule.OnDoubleTap -= OnDoubleTap;
			mSetupGoodJob = false;
		}

		private void AddGoodJob(int gx, int gy, int unitID = -1)
		{
			if (Battle.IsMultiPlay == false) return;
			// Rate limit of one stamp per second; mGoodJobWait counts down in UpdateGoodJob.
			if (mGoodJobWait > 0.0f) return;
			mGoodJobWait = 1.0f;

			// The cooldown has already started, so an out-of-range cell still uses up the second
			// without sending anything.
			if (gx < 0 || gx >= Battle.CurrentMap.Width || gy < 0 || gy >= Battle.CurrentMap.Height) return;

			var stampWindow = mBattleUI_MultiPlay == null ? null : mBattleUI_MultiPlay.StampWindow;

			var list = new List<MultiPlayInput>();
			var input = new MultiPlayInput();
			input.gx = gx;
			input.gy = gy;
			// c carries the selected stamp ID, or -1 when no stamp window exists.
			input.c = stampWindow == null ? -1 : stampWindow.SelectStampID;
			list.Add(input);
			// unitID goes in the ID slot; -1 marks a stamp on a grid cell rather than a unit.
			string json = CreateMultiPlayInputList(EMultiPlayRecvDataHeader.GOODJOB, unitID, list);

			var myPhoton = PunMonoSingleton<MyPhoton>.Instance;
			myPhoton.SendRoomMessage(true, json);

			// The player's own stamp is parsed back and queued in mRecvGoodJob, so it pops up
			// locally through the same path as stamps from others.
			var recvData = JSONParser.parseJSONObject<MultiPlayRecvData>(json);

			mRecvGoodJob.Add(recvData);
		}

		public void OnDoubleTap(Vector2 pos)
		{
		}

		private void OnGoodJobClickGrid(Grid grid)
		{
			AddGoodJob(grid.x, grid.y);
		}

		private void OnGoodJobClickUnit(TacticsUnitController controller)
		{
			var unit = controller.Unit;
			// Sends the unit's index in Battle.AllUnits; the cell 0,0 passes the bounds check in
			// AddGoodJob and is replaced by the unit's cell in UpdateGoodJob.
			int id = Battle.AllUnits.FindIndex(u => u == unit);
			if (id < 0) return;

			AddGoodJob(0, 0, id);
		}

		private void UpdateGoodJob()
		{
			// Until SetupGoodJob succeeds, the cooldown does not tick and queued stamps are not
			// shown.
			if (mSetupGoodJob == false) return;

			if (mGoodJobWait > 0.0f) mGoodJobWait -= Time.deltaTime;

			bool opened = mBattleUI_MultiPlay != null && mBattleUI_MultiPlay.StampWindowIsOpened;
			if (opened == true)
			{
				// While the stamp window is open, the stamp click handlers are installed only into
				// empty slots, so other click handlers are not overwritten.
				if (mOnGridClick == null) mOnGridClick = OnGoodJobClickGrid;
				if (mOnUnitClick == null) mOnUnitClick = OnGoodJobClickUnit;
			}
			else
			{
				// On close, a slot is cleared only if it still holds the stamp handler, leaving
				// other handlers in place.
				if (mOnGridClick == OnGoodJobClickGrid) mOnGridClick = null;
				if (mOnUnitClick == OnGoodJobClickUnit) mOnUnitClick = null;
			}

			// 他のプレイヤーから共有してきた内容をポップアップ
			var d = new MultiPlayInput();
			foreach (var data in mRecvGoodJob)
			{
				// 送信されてきた数で表示する
				int id = data.c == null || data.c.Length <= 0 ? d.c : data.c[0];
				int gx = data.gx == null || data.gx.Length <= 0 ? d.gx : data.gx[0];
				int gy = data.gy == null || data.gy.Length <= 0 ? d.gy : data.gy[0];
				int uid = data.uid;
				// A valid unit index overrides the sent cell with that unit's current position, so
				// the stamp follows the unit.
				if (0 <= uid && uid < Battle.AllUnits.Count)
				{
					// ユニットに対してクリックしたとき
					gx = Battle.AllUnits[uid].x;
					gy = Battle.AllUnits[uid].y;
				}
				// Needs a map and a height map, and the cell must be inside the map.
				if (Battle.CurrentMap != null && mHeightMap != null &&
					0 <= gx && gx < Battle.CurrentMap.Width && 0 <= gy && gy < Battle.CurrentMap.Height)
				{
					var target = CalcGridCenter(Battle.CurrentMap[gx, gy]);

					var stampWindow = mBattleUI_MultiPlay == null ? null : mBattleUI_MultiPlay.StampWindow;
					// A stamp ID outside the sprite or prefab arrays gives null, and PopupGoodJob
					// is still called with it.
					var sprite = stampWindow == null || stampWindow.Sprites == null || id < 0 || id >= stampWindow.Sprites.Length ? null : stampWindow.Sprites[id];
					var prefab = stampWindow == null || stampWindow.Prefabs == null || id < 0 || id >= stampWindow.Prefabs.Length ? null : stampWindow.Prefabs[id];
					PopupGoodJob(target, prefab, sprite);
				}
			}
			// Cleared every frame, so each stamp pops up once.
			mRecvGoodJob.Clear();
		}
		// INSERT END {E19DB30B-ABED-4532-B658-300E251FCD8B}

		// INSERT BEGIN {C63E9D31-CBBC-4838-91C8-911844D965B6}
		/// <summary>
		/// 自身のロード完了情報をSendする
		/// </summary>
		public bool SendFinishLoad()
		{
			var pun = PunMonoSingleton<MyPhoton>.Instance;
			// Finds this player's entry in mMultiPlayer by Photon player ID.
			var myPlayer = pun.GetMyPlayer();
			var mine = mMultiPlayer.Find(p => p.PlayerID == myPlayer.playerID);
			string json = CreateMultiPlayInputList(EMultiPlayRecvDataHeader.FINISH_LOAD, 0, null);
			bool ret = pun.SendRoomMessage(true, json);
			// The local load-finished flag is set whatever the send returns; the send result goes
			// to the caller.
			if (mine != null) mine.FinishLoad = true;
			return ret;
		}

		/// <summary>
		/// 自分が復帰数値で問題なかったことを知らせるコマンド
		/// </summary>
		public void SendResumeSuccess()
		{
			// mResumeSend takes the send result, so a failed send leaves it false and the next
			// call tries again; the same flag also guards SendRequestResume and SendResumeInfo.
			if (mResumeSend == true) return;  // 送信済み

			var pun = PunMonoSingleton<MyPhoton>.Instance;
			string json = CreateMultiPlayInputList(EMultiPlayRecvDataHeader.RESUME_SUCCESS, 0, null);
			mResumeSend = pun.SendRoomMessage(true, json);
		}

		/// <summary>
		/// バトル復帰情報を要求するように送る
		/// </summary>
		public void SendRequestResume()
		{
			// Only sent while resume mode is on, which RecvResume turns off.
			if (mResumeMultiPlay == false) return;
			if (mResumeSend == true) return; // 送信済み

			var pun = PunMonoSingleton<MyPhoton>.Instance;
			string json = CreateMultiPlayInputList(EMultiPlayRecvDataHeader.REQUEST_RESUME, 0, null);
			mResumeSend = pun.SendRoomMessage(true, json);

			// レジューム開始済みリスト作成
			var roomUserList = pun.GetRoomPlayerList();
			foreach (var rUser in roomUserList)
			{
				MyPhoton.MyPlayer tempPlayer = rUser;
				var user = mMultiPlayer.Find(p => p.PlayerID == tempPlayer.playerID);
				if (tempPlayer.start)
				{
					mResumeAlreadyStartPlayer.Add(tempPlayer.playerID);
					if (user != null) user.FinishLoad = true;
				}
			}
		}

		// 引数の内容と一致するユニットが配列の中で何番かを探索
		public int SearchUnitIndex(Unit target)
		{
			// The index returned here is how unit references travel in resume data; GetResumeUnit
			// turns it back into a unit, and -1 means none.
			if (target == null) return -1; // 見つからない

			for (int i = 0; i < Battle.AllUnits.Count; i++)
			{
				// Linear search using Equals, so the first equal unit in Battle.AllUnits wins.
				if (Battle.AllUnits[i].Equals(target))
					return i;
			}
			return -1; // 見つからない
		}

		/// <summary>
		/// ホストがバトル復帰情報をSendする
		/// </summary>
		public void SendResumeInfo()
		{
			var pun = PunMonoSingleton<MyPhoton>.Instance;

			// Sent only when a resume is needed, only by the host, and only once per successful
			// send.
			if (Battle.IsResume == false) return;   // 途中復帰が必要ない
			if (pun.IsHost() == false) return;      // ホストではない
			if (mResumeSend == true) return;        // 送信済み済み

			var list = new List<MultiPlayInput>();
			MultiPlayResumeParam resumeInfo = new MultiPlayResumeParam();
			// The array is sized to Battle.AllUnits; null units leave null slots, which RecvResume
			// skips.
			resumeInfo.unit = new MultiPlayResumeUnitData[Battle.AllUnits.Count];
			string log = string.Empty;

			// ユニット情報格納
			for (int i = 0; i < Battle.AllUnits.Count; i++)
			{
				var unit = Battle.AllUnits[i];
				if (unit == null)
					continue;

				var cont = FindUnitController(Battle.AllUnits[i]);
				
				resumeInfo.unit[i] = new MultiPlayResumeUnitData();
				var Status = unit.CurrentStatus;
				var ud = resumeInfo.unit[i];

				// ユニットの情報
				ud.name = unit.UnitName;// 座標、バフ、デバフ処理用に名前を送る
				ud.hp = (int)Status.param.hp;
				ud.gem = unit.Gems;
				ud.dir = (int)unit.Direction;
				ud.x = unit.x;
				ud.y = unit.y;
				// Targets are stored as indices via SearchUnitIndex; a missing target becomes -1.
				ud.target = SearchUnitIndex(unit.Target);// 探索をして渡してあげる
				ud.ragetarget = SearchUnitIndex(unit.RageTarget);
				ud.aiindex = (int)unit.AIActionIndex;	// aiアクションを再開するときに必要になる(期間限定クエスト)
				ud.aiturn = (int)unit.AIActionTurnCount;
				// Defaults to -1 and is overwritten only when the unit is casting a skill.
				ud.casttarget = -1;
				if (unit.CastSkill != null)
				{
					ud.castskill = unit.CastSkill.SkillParam.iname;
					ud.casttime = (int)unit.CastTime;
					ud.castindex = (int)unit.CastIndex;
					if (unit.CastSkillGridMap != null)
					{
						ud.grid_w = unit.CastSkillGridMap.w;
						ud.grid_h = unit.CastSkillGridMap.h;
						if (unit.CastSkillGridMap.data != null)
							ud.castgrid = new int[unit.CastSkillGridMap.data.Length];
						// The cast grid is packed as 1 for true and 0 for false, with its width
						// and height sent alongside.
						for (int l = 0; l < unit.CastSkillGridMap.data.Length; l++)
							ud.castgrid[l] = unit.CastSkillGridMap.data[l] ? 1 : 0;
					}
					ud.targetgrid = unit.GridTarget;
					ud.casttarget = SearchUnitIndex(unit.UnitTarget);
				}
				ud.chargetime = (int)unit.ChargeTime;

				// 死んでるかどうか……
				if (unit.IsGimmick)
				{
					// For gimmick units, "dead" means the gimmick is disabled rather than the
					// unit's IsDead state.
					ud.isDead = unit.IsDisableGimmick() ? 1 : 0;
				}
				else
				{
					ud.isDead = unit.IsDead ? 1 : 0;
				}
				ud.deathcnt = unit.DeathCount;
				ud.autojewel = unit.AutoJewel;
				ud.waitturn = unit.WaitClock;
				ud.moveturn = unit.WaitMoveTurn;
				ud.actcnt = unit.ActionCount;
				ud.turncnt = cont != null ? cont.TurnCount : 0;
				ud.search = unit.IsUnitFlag(EUnitFlag.Searched) ? 1 : 0;
				ud.trgcnt = 0;
				if (unit.EventTrigger != null) ud.trgcnt = (int)unit.EventTrigger.Count;

				var dicSkillUseCounter = unit.GetSkillUseCount();
				// Skill use counts are split into parallel name and count arrays in the
				// dictionary's enumeration order, so index n of each array belongs to the same
				// skill.
				int useCounterCount = dicSkillUseCounter.Keys.Count;
				if (useCounterCount > 0)
				{
					ud.skillname = new string[useCounterCount];
					ud.skillcnt = new int[useCounterCount];
					for (int cntIndex = 0; cntIndex < useCounterCount; cntIndex++)
					{
						ud.skillname[cntIndex] = dicSkillUseCounter.Keys.ToArray()[cntIndex].SkillParam.iname;
						ud.skillcnt[cntIndex] = dicSkillUseCounter.Values.ToArray()[cntIndex];
					}
				}

				var buffList = unit.BuffAttachments;
				if (buffList.Count > 0)
				{
					// Each buff is sent with its user and check target as unit indices and its
					// skill as a name, which RecvResume resolves back on the receiving side.
					ud.buff = new MultiPlayResumeBuff[buffList.Count];
					for (int j = 0; j < buffList.Count; j++)
					{
						ud.buff[j] = new MultiPlayResumeBuff();
						ud.buff[j].unitindex = SearchUnitIndex(buffList[j].user);
						ud.buff[j].checkunit = SearchUnitIndex(buffList[j].CheckTarget);
						ud.buff[j].timing = (int)buffList[j].CheckTiming;
						ud.buff[j].condition = (int)buffList[j].UseCondition;
						ud.buff[j].turn = (int)buffList[j].turn;
						ud.buff[j].passive = (bool)buffList[j].IsPassive;
						ud.buff[j].type = (int)buffList[j].BuffType;
						ud.buff[j].calc = (int)buffList[j].CalcType;	// 効果量計算
						ud.buff[j].iname = null;
						if (buffList[j].skill != null)
						{
							SkillData s = buffList[j].user.GetSkillData(buffList[j].skill.SkillParam.iname);
							ud.buff[j].iname = buffList[j].skill.SkillParam.iname;
						}
					}
				}

				var condList = unit.CondAttachments;
				if (condList.Count > 0)
				{
					// Conditions reuse the buff record type; here type holds CondType and calc
					// holds Condition.
					ud.cond = new MultiPlayResumeBuff[condList.Count];
					for (int k = 0; k < condList.Count; k++)
					{
						ud.cond[k] = new MultiPlayResumeBuff();
						ud.cond[k].unitindex = SearchUnitIndex(condList[k].user);
						ud.cond[k].checkunit = SearchUnitIndex(condList[k].CheckTarget);
						ud.cond[k].timing = (int)condList[k].CheckTiming;
						ud.cond[k].condition = (int)condList[k].UseCondition;
						ud.cond[k].turn = (int)condList[k].turn;
						ud.cond[k].passive = (bool)condList[k].IsPassive;
						ud.cond[k].type = (int)condList[k].CondType;
						ud.cond[k].calc = (int)condList[k].Condition;	// 効果量計算(性質)
						ud.cond[k].iname = null;
						if (condList[k].skill != null)
						{
							SkillData s = condList[k].user.GetSkillData(condList[k].skill.SkillParam.iname);
							ud.cond[k].iname = condList[k].skill.SkillParam.iname;
						}
					}
				}
				
				log += unit.UnitName;
				log += "- pos:" + unit.x + "," + unit.y;
			}
			DebugUtility.LogWarning(log);

			// The static cast counter is sent so that cast ordering continues from the same value
			// after resume.
			resumeInfo.unitcastindex = (int)Unit.UNIT_CAST_INDEX;

			var rand = Battle.CloneRand();
			var randDamage = Battle.CloneRandDamage();
			var randSeed = rand.GetSeed();
			var randDmgSeed = randDamage.GetSeed();
			// Each generator's state is copied as four 32-bit words from GetSeed; RecvResume
			// writes them back one word at a time.
			resumeInfo.rndseed = new UInt32[4];
			resumeInfo.dmgrndseed = new UInt32[4];

			for (int i = 0; i < 4; ++i)
			{
				resumeInfo.rndseed[i] = randSeed[i];
				resumeInfo.dmgrndseed[i] = randDmgSeed[i];
			}
			resumeInfo.seed = Battle.Seed;
			resumeInfo.damageseed = Battle.DamageSeed;
			resumeInfo.unitstartcount = UnitStartCountTotal;
			resumeInfo.treasurecount = (int)TreasureCount;
			// Serialized with JsonUtility instead of CreateMultiPlayInputList and sent with the
			// Resume send type.
			string json = JsonUtility.ToJson(resumeInfo);

			mResumeSend = pun.SendRoomMessage(true, json, MyPhoton.SEND_TYPE.Resume);
			Debug.Log("Send ResumeInfo!!!");
		}

		private Unit GetResumeUnit(int index)
		{
			// Any out-of-range index, including -1, gives null; for example a target of -1 yields
			// no target.
			return 0 <= index && index < Battle.AllUnits.Count ? Battle.AllUnits[index] : null;
		}

		private void RecvResume(string json)
		{
			var resumeInfo = JsonUtility.FromJson<MultiPlayResumeParam>(json);

			List<MultiPlayResumeSkillData> bufflist = new List<MultiPlayResumeSkillData>();
			List<MultiPlayResumeSkillData> condlist = new List<MultiPlayResumeSkillData>();
			Unit t = null, r = null, c = null;

			// Bounded by both lengths, so a size mismatch between sender and receiver never
			// indexes past either array.
			for (int i = 0; i < resumeInfo.unit.Length && i < Battle.AllUnits.Count; i++)
			{
				if (resumeInfo.unit[i] == null)
					continue;

				// 送られてきた数字は配列の順番になっているので
				// 添え字扱うと同じItemとして処理できるので添え字でアクセスする
				t = GetResumeUnit(resumeInfo.unit[i].target);
				r = GetResumeUnit(resumeInfo.unit[i].ragetarget);
				c = GetResumeUnit(resumeInfo.unit[i].casttarget);

				// The buff and condition lists are cleared and refilled for each unit.
				bufflist.Clear();
				for (int j = 0; j < resumeInfo.unit[i].buff.Length; j++)
				{
					var buff = resumeInfo.unit[i].buff[j];
					MultiPlayResumeSkillData item = new MultiPlayResumeSkillData();
					item.user = GetResumeUnit(buff.unitindex);
					item.check = GetResumeUnit(buff.checkunit);
					// The skill is looked up by name on the user unit; with no user the skill
					// stays null.
					item.skill = item.user != null ? item.user.GetSkillData(buff.iname) : null;
					bufflist.Add(item);
				}
				condlist.Clear();
				for (int k = 0; k < resumeInfo.unit[i].cond.Length; k++)
				{
					var cond = resumeInfo.unit[i].cond[k];
					MultiPlayResumeSkillData item = new MultiPlayResumeSkillData();
					item.user = GetResumeUnit(cond.unitindex);
					item.check = GetResumeUnit(cond.checkunit);
					item.skill = item.user != null ? item.user.GetSkillData(cond.iname) : null;
					condlist.Add(item);
				}

				Battle.AllUnits[i].SetupResume(resumeInfo.unit[i], t, r, c, bufflist, condlist);
				var cont = FindUnitController(Battle.AllUnits[i]);
				if (cont != null)
				{
					// ターンカウントを保存
					// ターン開始時にだすと一ターン目のユニットが味方でも敵でも再度ターン開始することになるので
					cont.TurnCount = resumeInfo.unit[i].turncnt;
					// 先に死者を復活させて半透明してたらメッシュを削除して半透明中断(※行動順取得処理に属するので、動いたらすべての番兵が立つので注意)
					if (Battle.AllUnits[i].IsDead)
					{
						// Dead units are handled through ResumeDead, then their controller is
						// hidden, their HP gauge is turned off, and they are dropped from
						// mTacticsUnits.
						Battle.ResumeDead(Battle.AllUnits[i]); // ※死者の行動はやめておく。蘇生できないから妙にめんどくさい

						// 直後に半透明でデスポーンさせるので
						cont.gameObject.SetActive(false);
						cont.ShowHPGauge(false);
						mTacticsUnits.Remove(cont);
					}

					// Units whose gimmick is already disabled are hidden as well.
					if (Battle.AllUnits[i].IsGimmick && Battle.AllUnits[i].IsDisableGimmick())
					{
						// ギミック破壊後の後はあらかじめキャラそのものを出さなくしておく
						cont.gameObject.SetActive(false);
					}
				}
				
				// メッシュの先頭位置をワールド座標からローカル座標へ戻す
				// ユニットのx, y以外の座標を飛ばす
				ResetMultiPlayerTransform(Battle.AllUnits[i]);
			}

			Unit.UNIT_CAST_INDEX = resumeInfo.unitcastindex;

			// ランダム値をセットするためのインデックスを求める
			for (int i = 0; i < resumeInfo.rndseed.Length; ++i)
			{
				Battle.SetRandSeed(i, resumeInfo.rndseed[i]);
			}

			for (int i = 0; i < resumeInfo.dmgrndseed.Length; ++i)
			{
				Battle.SetRandDamageSeed(i, resumeInfo.dmgrndseed[i]);
			}

			// The seeds are set after the per-word random states.
			Battle.DamageSeed = resumeInfo.damageseed;
			Battle.Seed = resumeInfo.seed;
			mUnitStartCountTotal = resumeInfo.unitstartcount;
			TreasureCount = resumeInfo.treasurecount;

			// UI側のスコアアップ表示は常時表示タイプの表示オブジェクトなので、初期的な
			// すべての表示更新をここで通しておく
			GameObject tr = GameObjectID.FindGameObject("UI_TREASURE");
			// Refreshes the treasure UI once, because its display only updates when told to.
			if (tr != null) GameParameter.UpdateAll(tr);

			// The action order is rebuilt only after all unit and random state is restored;
			// turning resume mode off then makes SendRequestResume do nothing.
			Battle.StartOrder(true, true);
			mResumeMultiPlay = false;
		}


		// INSERT END {C63E9D31-CBBC-4838-91C8-911844D965B6}

		/// <summary>
		/// 敵ユニットかどうかでUnitGaugeテンプレートを差し替える
		/// </summary>
		private UnitGauge GetGaugeTemplateFor(Unit unit)
		{
			// Enemies use the enemy gauge template, falling back to the shared template when none
			// is set.
			if (unit.Side == EUnitSide.Enemy)
			{
				return EnemyGaugeOverlayTemplate != null ? EnemyGaugeOverlayTemplate : GaugeOverlayTemplate;
			}
			return GaugeOverlayTemplate;
		}
	}
}
