/*
 * Declares the nested enums, delegates and small classes that SceneBattle uses for unit markers,
 * state transitions, multiplay messages and commands, disconnects, target selection and treasure
 * drops, plus a target-selector parameter object held by each SceneBattle.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SRPG
{
	public partial class SceneBattle
	{
		public enum UnitMarkerTypes
		{
			Target,
			Enemy,
			/// <summary>
			/// As the last member, MAX has the value 2, the count of the markers before it.
			/// </summary>
			MAX,
		}

		public enum StateTransitionTypes
		{
			Forward,
			Cancel,
			SEQUENCE_NEXT,
		}

		public enum EMultiPlayRecvDataHeader
		{
			INPUT,
			CHECK,
			GOODJOB,
			CONTINUE,
			FINISH_LOAD,
			SYNC,
			SYNC_RESUME,
			REQUEST_RESUME,
			RESUME_SUCCESS,
			IGNORE_MY_DISCONNECT,
			NUM,
		}

		public enum EBattleMPCommand
		{
			NONE,
			GRID_XY,
			MOVE_XY,
			MOVE_END,
			MOVE_CANCEL,
			MOVE_XZO,
			ENTRY_BATTLE,
			GRID_EVENT,
			UNIT_END,
			UNIT_TIME_LIMIT,
			UNIT_XYDIR,
		}

		public enum EDisconnectType
		{
			NONE,
			BAN,
		}

		public delegate void SelectTargetCallback();

		public delegate void SelectTargetPositionWithSkill(int x, int y, SkillData skill, bool bUnitLockTarget);

		public delegate void SelectTargetPositionWithItem(int x, int y, ItemData item);

		/// <summary>What the target selection state works with: the skill or item, and what to call on accept and cancel.</summary>
		private class TargetSelectorParam
		{
			public SkillData Skill;
			public ItemData Item;
			/// <summary>
			/// It is typed as Delegate so either accept delegate above can be stored, and it must
			/// be cast before it is called.
			/// </summary>
			public Delegate OnAccept;
			public SelectTargetCallback OnCancel;
			public Unit DefaultTarget;
			public bool AllowTargetChange;
		}

		/// <summary>A treasure a dead enemy leaves where it fell.</summary>
		public class TreasureSpawnInfo
		{
			public Unit.UnitDrop Drop;
			public Vector3 Position;
		}

		private TargetSelectorParam mTargetSelectorParam = new TargetSelectorParam();
	}
}
