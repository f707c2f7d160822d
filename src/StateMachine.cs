/// <summary>One state of an owner's state machine; each call gets the owner as self.</summary>
public abstract class State<T>
{
	/// <summary>The owner, set before Begin.</summary>
	public T self;

	public virtual void Begin(T self) { }
	public virtual void Update(T self) { }
	public virtual void End(T self) { }
}

/// <summary>Holds the owner's current state; GotoState ends it and begins a new one at once.</summary>
public class StateMachine<T>
{
	private readonly T mOwner;
	private State<T> mState;

	public StateMachine(T owner)
	{
		mOwner = owner;
	}

	public void GotoState<StateType>() where StateType : State<T>, new()
	{
		GotoState(new StateType());
	}

	public void GotoState(State<T> state)
	{
		if (mState != null)
		{
			mState.End(mOwner);
		}
		mState = state;
		mState.self = mOwner;
		mState.Begin(mOwner);
	}

	public bool IsInState<StateType>() where StateType : State<T>
	{
		return mState is StateType;
	}

	public void Update()
	{
		if (mState != null)
		{
			mState.Update(mOwner);
		}
	}
}
