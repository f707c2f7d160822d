// Stand-in for the game's battle UI node: holds the battle windows, shows and hides them on the screen's notifications and passes each notification on as an output pin.
using UnityEngine;

namespace SRPG
{
	public class FlowNode_BattleUI : FlowNode
	{
		/// <summary>
		/// Output pins, one per notification of the screen.
		/// </summary>
		public enum Pins
		{
			QuestStart = 1,
			QuestStartShort,
			QuestStartArena,
			QuestEnd,
			MapStart,
			MapEnd,
			CommandSelectStart = 10,
			CommandSelect,
			InputMoveStart,
			InputDirectionStart,
			InputDirectionEnd,
			InputTimeLimit,
			ItemSelectStart = 20,
			ItemSelectEnd,
			SkillSelectStart,
			SkillSelectEnd,
			GridEventSelectStart,
			GridEventSelectEnd,
			TargetSelectStart = 30,
			TargetSelectEnd,
			VersusStart,
			VersusEnd,
			MapViewStart,
			MapViewEnd,
			MapViewSelectUnit,
			MapViewSelectGrid,
			MPSelectContinueWaitingStart = 40,
			MPSelectContinueWaitingEnd,
		}

		public UnitCommands CommandWindow;
		public BattleItemWindow ItemWindow;
		public UnitAbilitySkillList SkillWindow;
		public BattleTargetWindow TargetMain;
		public BattleTargetWindow TargetSub;
		public BattleTargetWindow TargetObjectSub;
		public VirtualStick VirtualStick;
		public UnitQueue UnitQueue;
		/// <summary>
		/// GameObjectIDs of the height display and the arena / remaining action counters.
		/// </summary>
		public string MapHeightID = "MAP_HEIGHT";
		public string ArenaActionCountID = "ARENA_ACTION_COUNT";
		public string PlayerActionCountID = "PLAYER_ACTION_COUNT";
		public string EnemyActionCountID = "ENEMY_ACTION_COUNT";

		/// <summary>
		/// The windows are this object's children, made here when the UI object comes without
		/// them. Item, skill and target windows start closed.
		/// </summary>
		private void Awake()
		{
			Transform t = transform;
			CommandWindow = UIUtility.Child(t, CommandWindow, "CommandWindow");
			ItemWindow = UIUtility.Child(t, ItemWindow, "ItemWindow");
			SkillWindow = UIUtility.Child(t, SkillWindow, "SkillWindow");
			TargetMain = UIUtility.Child(t, TargetMain, "TargetMain");
			TargetSub = UIUtility.Child(t, TargetSub, "TargetSub");
			TargetObjectSub = UIUtility.Child(t, TargetObjectSub, "TargetObjectSub");
			VirtualStick = UIUtility.Child(t, VirtualStick, "VirtualStick");
			UnitQueue = UIUtility.Child(t, UnitQueue, "UnitQueue");
			IDPart<MapHeight>(MapHeightID);
			IDPart<ArenaActionCount>(ArenaActionCountID);
			IDPart<ArenaActionCount>(PlayerActionCountID);
			IDPart<ArenaActionCount>(EnemyActionCountID);
			ItemWindow.gameObject.SetActive(false);
			SkillWindow.gameObject.SetActive(false);
			TargetMain.gameObject.SetActive(false);
			TargetSub.gameObject.SetActive(false);
			TargetObjectSub.gameObject.SetActive(false);
		}

		private void IDPart<T>(string id) where T : Component
		{
			T part = UIUtility.Child<T>(transform, null, id);
			GameObjectID goid = part.GetComponent<GameObjectID>();
			if (goid == null)
			{
				goid = part.gameObject.AddComponent<GameObjectID>();
			}
			goid.ID = id;
		}

		/// <summary>Input pins: the OK and back buttons of the item, skill, grid event and facing windows.</summary>
		public const int PIN_NEXT = 100;
		public const int PIN_CANCEL = 101;

		/// <summary>A window's OK goes on to the next step, its back button cancels; the screen's current state decides what that means.</summary>
		public override void OnActivate(int pinID)
		{
			if (SceneBattle.Instance == null)
			{
				return;
			}
			if (pinID == PIN_NEXT)
			{
				SceneBattle.Instance.RequestStateChange(SceneBattle.StateTransitionTypes.SEQUENCE_NEXT);
			}
			else if (pinID == PIN_CANCEL)
			{
				SceneBattle.Instance.RequestStateChange(SceneBattle.StateTransitionTypes.Cancel);
			}
		}

		private void Notify(Pins pin)
		{
			ActivateOutputLinks((int)pin);
		}

		private void ShowWindow(Component window, bool show)
		{
			if (window != null)
			{
				window.gameObject.SetActive(show);
			}
		}

		public void Show()
		{
			gameObject.SetActive(true);
		}

		public void Hide()
		{
			gameObject.SetActive(false);
		}

		public void OnQuestStart() { Notify(Pins.QuestStart); }
		public void OnQuestStart_Short() { Notify(Pins.QuestStartShort); }
		public void OnQuestStart_Arena() { Notify(Pins.QuestStartArena); }
		public void OnMapStart() { Notify(Pins.MapStart); }
		public void OnCommandSelectStart() { Notify(Pins.CommandSelectStart); }
		public void OnCommandSelect() { Notify(Pins.CommandSelect); }
		public void OnInputMoveStart() { Notify(Pins.InputMoveStart); }
		public void OnInputDirectionStart() { Notify(Pins.InputDirectionStart); }
		public void OnInputDirectionEnd() { Notify(Pins.InputDirectionEnd); }
		public void OnGridEventSelectStart() { Notify(Pins.GridEventSelectStart); }
		public void OnGridEventSelectEnd() { Notify(Pins.GridEventSelectEnd); }
		public void OnTargetSelectStart() { Notify(Pins.TargetSelectStart); }
		public void OnTargetSelectEnd() { Notify(Pins.TargetSelectEnd); }
		public void OnVersusStart() { Notify(Pins.VersusStart); }
		public void OnVersusEnd() { Notify(Pins.VersusEnd); }
		public void OnMapViewStart() { Notify(Pins.MapViewStart); }
		public void OnMapViewEnd() { Notify(Pins.MapViewEnd); }
		public void OnMapViewSelectUnit() { Notify(Pins.MapViewSelectUnit); }
		public void OnMapViewSelectGrid() { Notify(Pins.MapViewSelectGrid); }
		public void OnMPSelectContinueWaitingStart() { Notify(Pins.MPSelectContinueWaitingStart); }
		public void OnMPSelectContinueWaitingEnd() { Notify(Pins.MPSelectContinueWaitingEnd); }

		public void OnItemSelectStart()
		{
			ShowWindow(ItemWindow, true);
			Notify(Pins.ItemSelectStart);
		}

		public void OnItemSelectEnd()
		{
			ShowWindow(ItemWindow, false);
			Notify(Pins.ItemSelectEnd);
		}

		public void OnSkillSelectStart()
		{
			ShowWindow(SkillWindow, true);
			Notify(Pins.SkillSelectStart);
		}

		public void OnSkillSelectEnd()
		{
			ShowWindow(SkillWindow, false);
			Notify(Pins.SkillSelectEnd);
		}

		/// <summary>
		/// Time is up for the player's input: open selection windows close.
		/// </summary>
		public void OnInputTimeLimit()
		{
			ShowWindow(ItemWindow, false);
			ShowWindow(SkillWindow, false);
			Notify(Pins.InputTimeLimit);
		}

		public void OnQuestEnd()
		{
			Notify(Pins.QuestEnd);
		}

		public void OnMapEnd()
		{
			ShowWindow(ItemWindow, false);
			ShowWindow(SkillWindow, false);
			Notify(Pins.MapEnd);
		}
	}
}
