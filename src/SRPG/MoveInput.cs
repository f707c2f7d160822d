namespace SRPG
{
	/// <summary>A way of moving the current unit on the battle map (the virtual stick and so on).</summary>
	public abstract class MoveInput
	{
		public SceneBattle SceneOwner;

		public virtual bool IsBusy { get { return false; } }

		public virtual void Start() { }

		public virtual void Update() { }

		public virtual void End() { }

		public virtual void Reset() { }
	}
}
