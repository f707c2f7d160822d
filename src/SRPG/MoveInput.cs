namespace SRPG
{
	/// <summary>A way of moving the current unit on the battle map (the virtual stick and so on).</summary>
	public abstract class MoveInput
	{
		public delegate void AttackTargetSelectEvent(Unit target);

		public SceneBattle SceneOwner;

		/// <summary>Called when the player picks an attack target while moving.</summary>
		public AttackTargetSelectEvent OnAttackTargetSelect;

		public virtual bool IsBusy { get { return false; } }

		public virtual void Start() { }

		public virtual void Update() { }

		public virtual void End() { }

		public virtual void Reset() { }

		protected void SelectAttackTarget(Unit target)
		{
			if (OnAttackTargetSelect != null)
			{
				OnAttackTargetSelect(target);
			}
		}
	}
}
