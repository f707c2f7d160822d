using UnityEngine;

namespace SRPG
{
	/// <summary>A screen: a MonoBehaviour whose states run on a state machine.</summary>
	public abstract class Scene : MonoBehaviour
	{
		private StateMachine<SceneBattle> mStateMachine;

		private StateMachine<SceneBattle> StateMachine
		{
			get
			{
				if (mStateMachine == null)
				{
					mStateMachine = new StateMachine<SceneBattle>((SceneBattle)this);
				}
				return mStateMachine;
			}
		}

		public State<SceneBattle> CurrentState { get { return StateMachine.CurrentState; } }

		public void GotoState<StateType>() where StateType : State<SceneBattle>, new()
		{
			StateMachine.GotoState<StateType>();
		}

		public bool IsInState<StateType>() where StateType : State<SceneBattle>
		{
			return StateMachine.IsInState<StateType>();
		}

		protected void UpdateStateMachine()
		{
			StateMachine.Update();
		}
	}
}
