/*
 * Flow node that runs one location lookup through MyGPS and routes the outcome to an output pin.
 * The Start pin builds a fresh state machine whose State_Start calls StartGPS, then polls
 * MyGPS.State each frame and fires Success, Failure or Denied; the Stop pin ends an active lookup
 * and fires Stopped.
 */
using GR;

namespace SRPG
{
    [FlowNode.Pin(0,"Start",FlowNode.PinTypes.Input,0) , FlowNode.Pin(1,"Success",FlowNode.PinTypes.Output,1) , FlowNode.Pin(2,"Failure",FlowNode.PinTypes.Output,2) 
		, FlowNode.Pin(3,"Denied",FlowNode.PinTypes.Output,3) , FlowNode.Pin(100,"Stop",FlowNode.PinTypes.Input,100) , FlowNode.Pin(101,"Stopped",FlowNode.PinTypes.Output,101)
		, FlowNode.NodeType("GetGPS",32741)]

		public class FlowNode_GetGPS : FlowNode
		{
			

			private StateMachine<FlowNode_GetGPS> mStateMachine;

			public FlowNode_GetGPS()
			{
			}

			public override void OnActivate(int pinID)
			{
				if (pinID == 0)
				{
					this.mStateMachine = new StateMachine<FlowNode_GetGPS>(this);
					this.mStateMachine.GotoState<FlowNode_GetGPS.State_Start>();
					// Enabling the node is what lets Unity call Update, which drives the state
					// machine.
					base.enabled = true;
					return;
				}
				if (pinID == 100)
				{
					// Stop is ignored unless a lookup is active, since every outcome disables the
					// node.
					if (base.enabled)
					{
						MyGPS.Instance.StopGPS();
						this.Stopped();
						return;
					}
				}
			}

			private void Update()
			{
				if (this.mStateMachine != null)
				{
					this.mStateMachine.Update();
				}
			}

			/// <summary>
			/// Each outcome disables the node before firing its pin, so polling ends and a later
			/// Stop does nothing.
			/// </summary>
			private void Success()
			{
				DebugUtility.Log("GetGPS Success.");
				base.enabled = false;
				ActivateOutputLinks(1);
			}

			private void Failure()
			{
				DebugUtility.Log("GetGPS Failure.");
				base.enabled = false;
				ActivateOutputLinks(2);
			}

			private void Denied()
			{
				DebugUtility.Log("GetGPS Denied.");
				base.enabled = false;
				ActivateOutputLinks(3);
			}

			private void Stopped()
			{
				DebugUtility.Log("GetGPS Stopped.");
				base.enabled = false;
				ActivateOutputLinks(101);
			}

			public void GotoState<StateType>() where StateType : State<FlowNode_GetGPS>, new()
			{
				if (this.mStateMachine != null)
				{
					this.mStateMachine.GotoState<StateType>();
				}
			}

			private class State_Start : State<FlowNode_GetGPS>
			{
				public override void Begin(FlowNode_GetGPS self)
				{
					if (!MyGPS.Instance.StartGPS())
					{
						self.Failure();
						return;
					}
				}

				public override void Update(FlowNode_GetGPS self)
				{
					if (MyGPS.Instance.State == MyGPS.EState.BUSY)
					{
						return;
					}

					// On TIME_OUT the lookup is stopped and Failure fires.
					if (MyGPS.Instance.State == MyGPS.EState.TIME_OUT)
					{
						MyGPS.Instance.StopGPS();
						self.Failure();
					}
					else if (MyGPS.Instance.State == MyGPS.EState.SUCCESS)
					{
						self.Success();
					}
					else if (MyGPS.Instance.State == MyGPS.EState.DISABLED1 ||
						MyGPS.Instance.State == MyGPS.EState.DISABLED2)
					{
						// DISABLED1 and DISABLED2 both end in Denied.
						self.Denied();
					}
					else
					{
						// FAILED ends here, as does NOP after an outside StopGPS call.
						self.Failure();
					}
				}

				public override void End(FlowNode_GetGPS self)
				{
				}
			}
		}
}
