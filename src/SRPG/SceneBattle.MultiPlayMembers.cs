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

		/// <summary>A MultiPlayer per started player, and a MultiPlayerUnit per unit another player owns.</summary>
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
		}

		private void BeginMultiPlayer()
		{
			mCurrentSendInputUnitID = Battle.AllUnits.IndexOf(Battle.CurrentUnit);
			foreach (MultiPlayerUnit unit in mMultiPlayerUnit)
			{
				if (unit.Unit == Battle.CurrentUnit)
				{
					unit.Begin(this);
				}
			}
		}

		private void EndMultiPlayer()
		{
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

		private bool CheckSync()
		{
			return mMultiPlayer.TrueForAll(p => !p.SyncWait);
		}

		private bool CheckResumeSync()
		{
			return mMultiPlayer.Count > 0 && mMultiPlayer.TrueForAll(p => !p.SyncResumeWait);
		}

		private void ResetSync()
		{
			foreach (MultiPlayer player in mMultiPlayer)
			{
				player.SyncWait = true;
				player.SyncResumeWait = true;
			}
		}
	}
}
