// Stand-in for the game's tutorial trigger node: fires its output when the battle event it waits for happens on the turn it waits for.
using UnityEngine;

namespace SRPG
{
	[FlowNode.Pin(1, "Triggered", FlowNode.PinTypes.Output, 1)]
	public class FlowNode_TutorialTrigger : FlowNode
	{
		public enum TriggerTypes
		{
			UnitStart,
			UnitMoveStart,
			HotTargetsChange,
			TargetChange,
			SelectDirectionStart,
		}

		public TriggerTypes Trigger;
		/// <summary>The unit's turn it waits for; 0 for any turn.</summary>
		public int Turn;
		/// <summary>The unit it waits for (unit iname); empty for any unit.</summary>
		public string UnitID;
		private bool mTriggered;

		public override void OnActivate(int pinID)
		{
		}

		public void OnUnitStart(Unit unit, int turn)
		{
			Check(TriggerTypes.UnitStart, unit, turn);
		}

		public void OnUnitMoveStart(Unit unit, int turn)
		{
			Check(TriggerTypes.UnitMoveStart, unit, turn);
		}

		public void OnHotTargetsChange(Unit unit, int turn)
		{
			Check(TriggerTypes.HotTargetsChange, unit, turn);
		}

		public void OnTargetChange(Unit unit, int turn)
		{
			Check(TriggerTypes.TargetChange, unit, turn);
		}

		public void OnSelectDirectionStart(Unit unit, int turn)
		{
			Check(TriggerTypes.SelectDirectionStart, unit, turn);
		}

		/// <summary>Fires once, the first time its event happens for its unit on its turn.</summary>
		private void Check(TriggerTypes trigger, Unit unit, int turn)
		{
			if (mTriggered || trigger != Trigger || (Turn != 0 && turn != Turn))
			{
				return;
			}
			if (!string.IsNullOrEmpty(UnitID) && (unit == null || unit.UnitParam.iname != UnitID))
			{
				return;
			}
			mTriggered = true;
			ActivateOutputLinks(1);
		}
	}
}
