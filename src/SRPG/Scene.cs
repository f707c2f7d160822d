/*
 * A screen base class that runs its states on a StateMachine, created on first use. GotoState
 * reports a readable state name through StateEntered before switching, which is how BattleHost
 * records States.
 */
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
					// The cast throws for any Scene subclass that is not a SceneBattle.
					mStateMachine = new StateMachine<SceneBattle>((SceneBattle)this);
				}
				return mStateMachine;
			}
		}

		/// <summary>Called with the name of each state the screen enters.</summary>
		public event System.Action<string> StateEntered;

		public void GotoState<StateType>() where StateType : State<SceneBattle>, new()
		{
			if (StateEntered != null)
			{
				// The event is raised before the machine switches, so listeners record the name
				// before the new state runs.
				StateEntered(StateName(typeof(StateType)));
			}
			StateMachine.GotoState<StateType>();
		}

		public bool IsInState<StateType>() where StateType : State<SceneBattle>
		{
			return StateMachine.IsInState<StateType>();
		}

		private static string StateName(System.Type type)
		{
			if (!type.IsGenericType)
			{
				return type.Name;
			}
			// Strips the arity suffix and recurses into the type arguments; for example,
			// State_Foo`1 with argument Bar becomes "State_Foo<Bar>".
			string name = type.Name.Substring(0, type.Name.IndexOf('`'));
			return name + "<" + string.Join(",", System.Array.ConvertAll(type.GetGenericArguments(), StateName)) + ">";
		}

		protected void UpdateStateMachine()
		{
			StateMachine.Update();
		}
	}
}
