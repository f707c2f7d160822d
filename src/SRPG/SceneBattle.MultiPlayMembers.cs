using System;
using System.Collections;
using System.Collections.Generic;
using GR;
using UnityEngine;

namespace SRPG
{
	/// <summary>
	/// The battle screen's multiplay members: the players, what is sent and received, sync and resume.
	/// </summary>
	public partial class SceneBattle : Scene
	{
		private readonly float SEND_TURN_SEC = 0.5f;
		/// <summary>The time a player has for the input of its unit's turn.</summary>
		private const float MULTI_INPUT_TIME_SEC = 30f;

		public enum Command
		{
			None,
			GridXY,
			MoveStart,
			MoveEnd,
			MoveCancel,
			Pos,
			EntryBattle,
			GridEvent,
			UnitEnd,
			TimeLimit,
			UnitXYDir,
		}

		partial class MultiPlayInput
		{
			/// <summary>What a sent input carries; the values are the commands the receiver replays.</summary>
			public enum INPUT_TYPE
			{
				NONE,
				GRIDXY,
				MOVE_START,
				MOVE_END,
				MOVE_CANCEL,
				POS,
				ENTRYBATTLE,
				GRIDEVENT,
				UNITEND,
				UNITTL,
				UNITXYDIR,
			}
		}

		private List<MultiPlayInput> mSendList = new List<MultiPlayInput>();
		private int mCurrentSendInputUnitID;
		private float mSendTime;
		public float MultiPlayInputTimeLimit { get; set; }
		private List<MultiPlayer> mMultiPlayer = new List<MultiPlayer>();
		private List<MultiPlayerUnit> mMultiPlayerUnit = new List<MultiPlayerUnit>();
		private List<MultiPlayRecvData> mRecvBattle = new List<MultiPlayRecvData>();
		private List<MultiPlayRecvData> mRecvContinue = new List<MultiPlayRecvData>();
		private List<MultiPlayRecvData> mRecvCheck = new List<MultiPlayRecvData>();
		private List<MultiPlayCheck> mMultiPlayCheckList = new List<MultiPlayCheck>();
		private Dictionary<int, MultiPlayRecvData> mRecvCheckMyData = new Dictionary<int, MultiPlayRecvData>();
		private Dictionary<int, MultiPlayRecvData> mRecvCheckData = new Dictionary<int, MultiPlayRecvData>();
		private List<MultiPlayRecvData> mRecvGoodJob = new List<MultiPlayRecvData>();
		private bool mSetupGoodJob;
		private float mGoodJobWait;
		private EDisconnectType mDisconnectType;
		private bool mExecDisconnected;
		private bool mResumeMultiPlay;
		private bool mResumeSend;
		private List<int> mResumeAlreadyStartPlayer = new List<int>();
		public bool ResumeSuccess { get; set; }
		private int mUnitStartCountTotal;
		public int UnitStartCountTotal { get { return mUnitStartCountTotal; } }
		public int ArenaEndFinish { get; set; }
		private int mSendSequence;
		/// <summary>The map has ended: a lost link no longer stops the screen.</summary>
		private bool mMultiPlayEnded;
		/// <summary>A player's unit fell: a revive vote follows once the deaths have played.</summary>
		private bool mReviveOffer;
		/// <summary>Host: a returning player asked for the battle; it is sent at the next unit start.</summary>
		private bool mResumeRequested;
		/// <summary>Returning player: the resume info, applied once the screen waits for it.</summary>
		private string mRecvResumeJson;

		private void MultiPlayLog(string s)
		{
			DebugUtility.Log(s);
		}

		/// <summary>One message: the header, this unit start's count, the sender and the inputs as parallel arrays.</summary>
		private string CreateMultiPlayInputList(EMultiPlayRecvDataHeader header, int uid = 0, List<MultiPlayInput> list = null)
		{
			MyPhoton pt = PunMonoSingleton<MyPhoton>.Instance;
			MyPhoton.MyPlayer me = pt.GetMyPlayer();
			MultiPlayRecvData data = new MultiPlayRecvData();
			data.sq = mSendSequence++;
			data.h = (int)header;
			data.b = UnitStartCountTotal;
			data.pidx = pt.MyPlayerIndex;
			data.pid = me != null ? me.playerID : 0;
			data.uid = uid;
			if (list != null && list.Count > 0)
			{
				data.c = list.ConvertAll(p => p.c).ToArray();
				data.u = list.ConvertAll(p => p.u).ToArray();
				data.s = list.ConvertAll(p => p.s).ToArray();
				data.i = list.ConvertAll(p => p.i).ToArray();
				data.gx = list.ConvertAll(p => p.gx).ToArray();
				data.gy = list.ConvertAll(p => p.gy).ToArray();
				data.ul = list.ConvertAll(p => p.ul).ToArray();
				data.d = list.ConvertAll(p => p.d).ToArray();
				data.x = list.ConvertAll(p => p.x).ToArray();
				data.z = list.ConvertAll(p => p.z).ToArray();
				data.r = list.ConvertAll(p => p.r).ToArray();
			}
			return JsonUtility.ToJson(data);
		}

		/// <summary>A MultiPlayer per started player, and a MultiPlayerUnit per unit another player owns.
		/// A player joining a battle already running (MyPhoton.IsRejoin) waits for the host's resume info.</summary>
		private void CreateMultiPlayer()
		{
			MyPhoton pt = PunMonoSingleton<MyPhoton>.Instance;
			mMultiPlayer.Clear();
			mMultiPlayerUnit.Clear();
			foreach (JSON_MyPhotonPlayerParam param in pt.GetMyPlayersStarted())
			{
				mMultiPlayer.Add(new MultiPlayer(this, param.playerIndex, param.playerID));
			}
			for (int i = 0; i < Battle.AllUnits.Count; i++)
			{
				Unit unit = Battle.AllUnits[i];
				if (unit.OwnerPlayerIndex > 0 && unit.OwnerPlayerIndex != Battle.MyPlayerIndex)
				{
					mMultiPlayerUnit.Add(new MultiPlayerUnit(this, i, unit, mMultiPlayer.Find(p => p.PlayerIndex == unit.OwnerPlayerIndex)));
				}
			}
			ResetSync();
			if (pt.IsRejoin)
			{
				mResumeMultiPlay = true;
				Battle.IsResume = true;
				Battle.SetResumeWait();
			}
		}

		/// <summary>A player back in the room after leaving gets a new MultiPlayer at the unit start its resume info goes out at;
		/// its units take its inputs again from there (until then they are taken over as a player's who left).</summary>
		private void ReattachPlayers(MyPhoton pt)
		{
			foreach (JSON_MyPhotonPlayerParam param in pt.GetMyPlayersStarted())
			{
				int index = mMultiPlayer.FindIndex(p => p.PlayerIndex == param.playerIndex);
				if (index < 0 || mMultiPlayer[index].PlayerID == param.playerID)
				{
					continue;
				}
				MultiPlayer old = mMultiPlayer[index];
				MultiPlayer player = mMultiPlayer[index] = new MultiPlayer(this, param.playerIndex, param.playerID);
				for (int i = 0; i < mMultiPlayerUnit.Count; i++)
				{
					MultiPlayerUnit unit = mMultiPlayerUnit[i];
					if (unit.Owner == old)
					{
						mMultiPlayerUnit[i] = new MultiPlayerUnit(this, unit.UnitID, unit.Unit, player);
					}
				}
			}
		}

		/// <summary>At each unit start: the inputs of the last unit go out, the count of unit starts grows, the current
		/// unit's MultiPlayerUnit begins and the others end, the input time restarts and the state is checked.</summary>
		private void BeginMultiPlayer()
		{
			SendInputFlush();
			if (mResumeRequested)
			{
				mResumeRequested = false;
				ReattachPlayers(PunMonoSingleton<MyPhoton>.Instance);
				Battle.IsResume = true;
				mResumeSend = false;
				SendResumeInfo();
			}
			++mUnitStartCountTotal;
			Battle.EntryBattleMultiPlayTimeUp = false;
			Battle.MultiPlayDisconnectAutoBattle = false;
			Unit current = Battle.CurrentUnit;
			mCurrentSendInputUnitID = Battle.AllUnits.IndexOf(current);
			MultiPlayInputTimeLimit = current.OwnerPlayerIndex == Battle.MyPlayerIndex ? MULTI_INPUT_TIME_SEC : 0f;
			foreach (MultiPlayerUnit unit in mMultiPlayerUnit)
			{
				if (unit.Unit == current)
				{
					unit.Begin(this);
				}
				else
				{
					unit.End(this);
				}
			}
			SendCheckMultiPlay();
		}

		private void EndMultiPlayer()
		{
			if (Battle.IsMultiPlay)
			{
				SendInputFlush();
				mMultiPlayEnded = true;
			}
			foreach (MultiPlayerUnit unit in mMultiPlayerUnit)
			{
				unit.End(this);
			}
		}

		private void ResetMultiPlayerTransform(Unit unit)
		{
			TacticsUnitController controller = FindUnitController(unit);
			if (controller != null)
			{
				controller.transform.position = CalcGridCenter(unit.x, unit.y);
				controller.transform.rotation = unit.Direction.ToRotation();
			}
		}

		/// <summary>Gives the moving player more time for its input.</summary>
		private void ExtentionMultiInputTime(bool isMove)
		{
			MultiPlayInputTimeLimit += isMove ? 5f : 10f;
		}

		/// <summary>Whether a player need not be waited for: itself, one who left, or one already playing when this one returned.</summary>
		private bool IsSyncFree(MultiPlayer player)
		{
			MyPhoton.MyPlayer me = PunMonoSingleton<MyPhoton>.Instance.GetMyPlayer();
			return player.NotifyDisconnected || (me != null && me.playerID == player.PlayerID) || mResumeAlreadyStartPlayer.Contains(player.PlayerID);
		}

		private bool CheckSync()
		{
			return mMultiPlayer.TrueForAll(p => !p.SyncWait || IsSyncFree(p));
		}

		private bool CheckResumeSync()
		{
			return mMultiPlayer.Count > 0 && mMultiPlayer.TrueForAll(p => !p.SyncResumeWait || IsSyncFree(p));
		}

		private void ResetSync()
		{
			foreach (MultiPlayer player in mMultiPlayer)
			{
				player.SyncWait = true;
				player.SyncResumeWait = true;
			}
		}

		/// <summary>
		/// Each frame of a multiplay battle: a lost link leads to State_Disconnected (unless the screen chose to leave,
		/// mExecDisconnected, which closes the link); what arrived is handed on; the battle starts once every player has
		/// loaded; the players' checks are compared; the input time runs; the inputs go out once per send turn.
		/// </summary>
		private void UpdateMultiPlay()
		{
			if (mBattle == null || !mBattle.IsMultiPlay || mMultiPlayer.Count == 0)
			{
				return;
			}
			MyPhoton pt = PunMonoSingleton<MyPhoton>.Instance;
			if (!pt.IsConnected())
			{
				if (!mExecDisconnected && !mMultiPlayEnded)
				{
					mExecDisconnected = true;
					MultiPlayLog("[PUN] disconnected" + (mDisconnectType == EDisconnectType.BAN ? " (BAN)" : ""));
					GotoState<State_Disconnected>();
				}
				return;
			}
			if (mExecDisconnected)
			{
				pt.Disconnect();
				return;
			}
			foreach (MyPhoton.MyEvent ev in pt.GetEvents())
			{
				RecvEvent(pt, ev);
			}
			RecvBattleInputs();
			if (mResumeMultiPlay && !mResumeSend && mBattle.FinishLoad)
			{
				SendRequestResume();
			}
			if (mRecvResumeJson != null && IsInState<State_SyncResume>())
			{
				RecvResume(mRecvResumeJson);
				mRecvResumeJson = null;
				mResumeSend = false;
				ResumeSuccess = true;
				MultiPlayLog("[PUN] resumed at unit start " + mUnitStartCountTotal);
			}
			if (!mBattle.SyncStart && mBattle.FinishLoad && mMultiPlayer.TrueForAll(p => p.FinishLoad || p.NotifyDisconnected))
			{
				mBattle.SyncStart = true;
				MultiPlayLog("[PUN] every player has loaded");
			}
			CheckMultiPlay();
			UpdateMultiPlayInputTime();
			mSendTime += Time.deltaTime;
			if (mSendTime >= SEND_TURN_SEC)
			{
				SendInputFlush();
			}
		}

		/// <summary>One event from the room: a message by its header (resume info by its send type) or a player leaving.</summary>
		private void RecvEvent(MyPhoton pt, MyPhoton.MyEvent ev)
		{
			MultiPlayer player = mMultiPlayer.Find(p => p.PlayerID == ev.playerID);
			if (ev.code == MyPhoton.EVENT_CODE.PlayerLeft)
			{
				if (player != null && !player.NotifyDisconnected)
				{
					player.NotifyDisconnected = true;
					MultiPlayLog("[PUN] player left: playerIndex " + player.PlayerIndex);
				}
				return;
			}
			if (ev.type == MyPhoton.SEND_TYPE.Resume)
			{
				mRecvResumeJson = mResumeMultiPlay ? ev.json : mRecvResumeJson;
				return;
			}
			MultiPlayRecvData data = null;
			try
			{
				data = JSONParser.parseJSONObject<MultiPlayRecvData>(ev.json);
			}
			catch (Exception)
			{
			}
			if (data == null)
			{
				DebugUtility.LogWarning("[PUN] unreadable message from playerID " + ev.playerID);
				return;
			}
			switch ((EMultiPlayRecvDataHeader)data.h)
			{
			case EMultiPlayRecvDataHeader.INPUT:
				mRecvBattle.Add(data);
				break;
			case EMultiPlayRecvDataHeader.CHECK:
				mRecvCheck.RemoveAll(p => p.pidx == data.pidx);
				mRecvCheck.Add(data);
				if (!mRecvCheckData.ContainsKey(data.b))
				{
					mRecvCheckData.Add(data.b, data);
				}
				break;
			case EMultiPlayRecvDataHeader.GOODJOB:
				mRecvGoodJob.Add(data);
				break;
			case EMultiPlayRecvDataHeader.CONTINUE:
				mRecvContinue.Add(data);
				break;
			case EMultiPlayRecvDataHeader.FINISH_LOAD:
				if (player != null)
				{
					player.FinishLoad = true;
				}
				break;
			case EMultiPlayRecvDataHeader.SYNC:
				if (player != null)
				{
					player.SyncWait = false;
				}
				break;
			case EMultiPlayRecvDataHeader.SYNC_RESUME:
				if (player != null)
				{
					player.SyncResumeWait = false;
				}
				break;
			case EMultiPlayRecvDataHeader.REQUEST_RESUME:
				mResumeRequested = pt.IsHost();
				break;
			case EMultiPlayRecvDataHeader.RESUME_SUCCESS:
				mBattle.IsResume = false;
				MultiPlayLog("[PUN] resume succeeded: playerID " + ev.playerID);
				break;
			case EMultiPlayRecvDataHeader.IGNORE_MY_DISCONNECT:
				if (player != null)
				{
					player.NotifyDisconnected = true;
				}
				break;
			}
		}

		/// <summary>Inputs reach their unit once this screen has come to the unit start they were sent at; older ones are dropped.</summary>
		private void RecvBattleInputs()
		{
			while (mRecvBattle.Count > 0 && mRecvBattle[0].b <= mUnitStartCountTotal)
			{
				MultiPlayRecvData data = mRecvBattle[0];
				mRecvBattle.RemoveAt(0);
				MultiPlayerUnit unit = mMultiPlayerUnit.Find(u => u.UnitID == data.uid);
				if (data.b < mUnitStartCountTotal || unit == null)
				{
					DebugUtility.LogWarning("[PUN] input dropped. uid:" + data.uid + " b:" + data.b + "/" + mUnitStartCountTotal);
					continue;
				}
				unit.RecvInput(this, data);
			}
		}

		/// <summary>
		/// The time for the local player's input: it runs while the player commands its unit. When it is up the unit is
		/// handed over: the stick state does it itself; elsewhere a walk not applied is cancelled, the time-up input goes
		/// out and the unit waits (GotoMapCommand).
		/// </summary>
		private void UpdateMultiPlayInputTime()
		{
			Unit unit = Battle.CurrentUnit;
			if (MultiPlayInputTimeLimit <= 0f || unit == null || unit.OwnerPlayerIndex != Battle.MyPlayerIndex || Battle.IsUnitAuto(unit) || Battle.EntryBattleMultiPlayTimeUp)
			{
				return;
			}
			bool stick = IsInState<State_MapMoveSelect_Stick>();
			if (!stick && !IsInState<State_MapCommandV2>() && !IsInState<State_SelectSkillV2>() && !IsInState<State_SelectItemV2>()
				&& !IsInState<State_SelectTargetV2>() && !IsInState<State_InputDirection>() && !IsInState<State_SelectGridEventV2>())
			{
				return;
			}
			MultiPlayInputTimeLimit -= Time.deltaTime;
			if (MultiPlayInputTimeLimit > 0f)
			{
				return;
			}
			MultiPlayInputTimeLimit = 0f;
			MultiPlayLog("[PUN] input time up: " + unit.UnitName);
			if (stick)
			{
				Battle.EntryBattleMultiPlayTimeUp = true;
				return;
			}
			TacticsUnitController controller = FindUnitController(unit);
			if (controller != null && !unit.IsUnitFlag(EUnitFlag.Moved))
			{
				IntVector2 at = CalcCoord(controller.CenterPosition);
				if (at.x != unit.x || at.y != unit.y)
				{
					SendInputMoveEnd(unit, true);
				}
				controller.CancelAction();
				ResetMultiPlayerTransform(unit);
			}
			SendInputUnitTimeLimit(unit);
			SendInputFlush();
			Battle.EntryBattleMultiPlayTimeUp = true;
			CloseBattleUI();
			GotoMapCommand();
		}

		/// <summary>
		/// What a log leads to in multiplay before it plays (State_WaitForLog asks): the map start waits for every
		/// player (State_MultiPlaySync); a loss offers a continue vote; once a player's unit has fallen and the deaths
		/// have played, a revive vote (it cancels itself while the quest's multiDead is not met). True when a state was entered.
		/// </summary>
		private bool GotoMultiPlayState(BattleLog log)
		{
			if (!Battle.IsMultiPlay)
			{
				return false;
			}
			LogDead dead = log as LogDead;
			LogMapEnd end = log as LogMapEnd;
			if (log is LogMapStart)
			{
				RemoveLog();
				GotoState<State_MultiPlaySync>();
				return true;
			}
			if (dead != null)
			{
				mReviveOffer |= dead.self.OwnerPlayerIndex > 0;
				return false;
			}
			if (end != null)
			{
				mReviveOffer = false;
				if (end.result != BattleCore.QuestResult.Lose)
				{
					return false;
				}
				RemoveLog();
				GotoState<State_MultiPlayContinue>();
				return true;
			}
			if (mReviveOffer && !Battle.Logs.Contains<LogMapEnd>())
			{
				mReviveOffer = false;
				GotoState<State_MultiPlayRevive>();
				return true;
			}
			return false;
		}
	}
}
