// Stand-in for the game's unit view: the component on a unit's GameObject; it draws nothing but walks, turns, loads and plays its unit's actions over frames.
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace SRPG
{
	public class TacticsUnitController : MonoBehaviour
	{
		public enum HPGaugeModes { Normal, Attack, Target }

		public enum DeathAnimationTypes { Normal }

		/// <summary>What the view last showed of one of its unit's shields; dirty when the shield is new or its values changed.</summary>
		public class ShieldState
		{
			public Unit.UnitShield Target;
			public bool Dirty;
			private int mShownHp = -1;
			private int mShownTurn = -1;

			public ShieldState(Unit.UnitShield target)
			{
				Target = target;
			}

			public void ClearDirty()
			{
				Dirty = false;
			}

			/// <summary>Marks the state dirty when the shield's hp or turns differ from what was shown.</summary>
			public void Refresh()
			{
				if (mShownHp != (int)Target.hp || mShownTurn != (int)Target.turn)
				{
					mShownHp = (int)Target.hp;
					mShownTurn = (int)Target.turn;
					Dirty = true;
				}
			}
		}

		/// <summary>Every live controller, in creation order.</summary>
		public static readonly List<TacticsUnitController> Instances = new List<TacticsUnitController>();

		private const float RUN_SPEED = 4f;
		private const float JUMP_SPEED = 3f;
		private const float JUMP_MIN_HEIGHT = 0.5f;
		private const float HP_GAUGE_TIME = 0.5f;
		private const float PICKUP_TIME = 1f;
		private const float TAKEN_TIME = 0.5f;
		private const float DEAD_TIME = 1f;
		private const float SKILL_WINDUP_TIME = 0.5f;
		private const float SKILL_RECOVER_TIME = 0.5f;
		private static readonly EUnitDirection[] sYawDirections = { EUnitDirection.PositiveZ, EUnitDirection.PositiveX, EUnitDirection.NegativeZ, EUnitDirection.NegativeX };

		private Unit mUnit;
		private int mLoadedFrame;
		private bool mVisible = true;

		// Walking: the points still ahead, and whether the walk turns the unit (a step does not).
		private Vector3[] mPath;
		private int mPathIndex;
		private float mPathSpeed;
		private bool mTurnAlongPath;
		private bool mFieldAction;
		private Vector2 mFieldActionPoint;
		private bool mRunning;
		private EUnitDirection mShownDirection;

		// A timed action (skill, pickup, death...) playing as a coroutine.
		private Coroutine mAction;
		private bool mBusy;
		private bool mSkillPlaying;
		private SkillSequence mSkillSequence;
		private float mVessel = 1f;
		private float mVesselTarget = 1f;
		private float mVesselSpeed;
		private float mCountDownEnd = -1f;

		// Overlays: HP gauge, owner index, cursor, aura and icons.
		private UnitGauge mGauge;
		private int mVisibleHP;
		private int mGaugeHP;
		private int mHPChangeYosou;
		private HPGaugeModes mHPGaugeMode;

		/// <summary>The HP preview the screen set: the gauge's mode and the HP it shows.</summary>
		public HPGaugeModes HPGaugeMode { get { return mHPGaugeMode; } }
		public int HPChangeYosou { get { return mHPChangeYosou; } }
		private GameObject mOwnerIndex;
		private UnitCursor mCursor;
		private GameObject mRenkeiAura;
		private Dictionary<EUnitType, bool> mGimmickIcons = new Dictionary<EUnitType, bool>();

		public int TurnCount;
		public bool AlwaysUpdate;
		public bool AutoUpdateRotation = true;
		public bool KeepUnitHidden;
		public bool CollideGround = true;
		public GridMap<int> WalkableField;
		public IntVector2 JumpMapFallPos;
		public Vector3 JumpFallPos;
		public List<ShieldState> Shields = new List<ShieldState>();

		// How the targets of the skill being played take its hits; the screen sets them from the log.
		public bool ShouldDodgeHits;
		public bool ShouldPerfectDodge;
		public bool ShouldDefendHits;
		public bool ShowCriticalEffectOnHit;
		public bool ShowBackstabEffectOnHit;
		public int DrainGemsOnHit;

		public ChargeIcon ChargeIcon { get; private set; }

		public Unit Unit { get { return mUnit; } }

		/// <summary>The unit stands on its root, so its centre on the map is the root's position.</summary>
		public Vector3 CenterPosition { get { return transform.position; } }

		public bool IsLoading { get { return Time.frameCount < mLoadedFrame; } }

		public bool isMoving { get { return mPath != null; } }

		public bool isIdle { get { return mPath == null && !mBusy; } }

		public bool IsPlayingFieldAction { get { return mFieldAction; } }

		public Vector2 FieldActionPoint { get { return mFieldActionPoint; } }

		public bool HasCursor { get { return mCursor != null; } }

		public int VisibleHPValue { get { return mVisibleHP; } }

		public bool IsHPGaugeChanging { get { return mUnit != null && mVisibleHP != mGaugeHP; } }

		public RectTransform HPGaugeTransform { get { return mGauge != null ? mGauge.GetComponent<RectTransform>() : null; } }

		private int CurrentHP { get { return mUnit != null ? (int)mUnit.CurrentStatus.param.hp : 0; } }

		private void Awake()
		{
			Instances.Add(this);
			ChargeIcon = GetComponentInChildren<ChargeIcon>(true);
			if (ChargeIcon == null)
			{
				GameObject icon = new GameObject("ChargeIcon", typeof(ChargeIcon));
				icon.transform.SetParent(transform, false);
				ChargeIcon = icon.GetComponent<ChargeIcon>();
			}
		}

		private void OnDestroy()
		{
			Instances.Remove(this);
			// The gauge and owner index live on the overlay canvas, not under the unit.
			if (mGauge != null)
			{
				Destroy(mGauge.gameObject);
			}
			if (mOwnerIndex != null)
			{
				Destroy(mOwnerIndex);
			}
		}

		/// <summary>Binds the view to its unit; the model loads over the next frame.</summary>
		public void SetupUnit(Unit unit)
		{
			mUnit = unit;
			BeginLoading();
			ResetRotation();
			ResetHPGauge();
			if (unit.IsGimmick && GetComponentInChildren<MapPickup>(true) == null)
			{
				GameObject pickup = new GameObject("Pickup", typeof(MapPickup));
				pickup.transform.SetParent(transform, false);
			}
		}

		private void BeginLoading()
		{
			mLoadedFrame = Time.frameCount + 1;
		}

		public void AssignDependentResource()
		{
			// The loaded model's materials and effects would be bound here; the stand-in has none.
		}

		public void SetVisible(bool visible)
		{
			mVisible = visible;
			if (visible)
			{
				KeepUnitHidden = false;
			}
		}

		private void Update()
		{
			float dt = Time.deltaTime;
			UpdatePath(dt);
			if (AutoUpdateRotation && isIdle && mUnit != null && mUnit.Direction != mShownDirection)
			{
				ResetRotation();
			}
			if (IsHPGaugeChanging)
			{
				int max = Mathf.Max(1, (int)mUnit.MaximumStatus.param.hp);
				int step = Mathf.Max(1, Mathf.RoundToInt(max * dt / HP_GAUGE_TIME));
				mVisibleHP = (int)Mathf.MoveTowards(mVisibleHP, mGaugeHP, step);
			}
			if (mVesselSpeed > 0f)
			{
				mVessel = Mathf.MoveTowards(mVessel, mVesselTarget, mVesselSpeed * dt);
			}
		}

		/// <summary>Units standing free (not walking a path) are kept on the top of the ground under them.</summary>
		private void LateUpdate()
		{
			if (CollideGround && mPath == null)
			{
				float height;
				if (GroundHeight(transform.position.x, transform.position.z, out height))
				{
					Vector3 pos = transform.position;
					pos.y = height;
					transform.position = pos;
				}
			}
		}

		private static bool GroundHeight(float x, float z, out float height)
		{
			RaycastHit hit;
			bool found = Physics.Raycast(new Vector3(x, 100f, z), -Vector3.up, out hit);
			height = found ? hit.point.y : 0f;
			return found;
		}

		// ---- Walking ----

		/// <summary>Walks through the points at a steady speed (RUN_SPEED when speed is not positive); returns the walk's duration in seconds.</summary>
		public float StartMove(Vector3[] points, float speed = -1f)
		{
			if (points == null || points.Length == 0)
			{
				return 0f;
			}
			BeginPath(points, speed > 0f ? speed : RUN_SPEED, true);
			float length = 0f;
			Vector3 from = transform.position;
			for (int i = 0; i < points.Length; i++)
			{
				length += (points[i] - from).magnitude;
				from = points[i];
			}
			return length / mPathSpeed;
		}

		/// <summary>Steps to the point without turning, as a grid snap does.</summary>
		public void StepTo(Vector3 position)
		{
			BeginPath(new Vector3[] { position }, RUN_SPEED, false);
		}

		private void BeginPath(Vector3[] points, float speed, bool turn)
		{
			mPath = points;
			mPathIndex = 0;
			mPathSpeed = speed;
			mTurnAlongPath = turn;
		}

		private void UpdatePath(float dt)
		{
			if (mPath == null)
			{
				return;
			}
			Vector3 pos = transform.position;
			float step = mPathSpeed * dt;
			while (mPathIndex < mPath.Length)
			{
				Vector3 delta = mPath[mPathIndex] - pos;
				float dist = delta.magnitude;
				if (mTurnAlongPath && new Vector2(delta.x, delta.z).sqrMagnitude > 1E-06f)
				{
					transform.rotation = Quaternion.LookRotation(new Vector3(delta.x, 0f, delta.z));
				}
				if (dist > step)
				{
					pos += delta * (step / dist);
					break;
				}
				pos = mPath[mPathIndex++];
				step -= dist;
			}
			transform.position = pos;
			if (mPathIndex >= mPath.Length)
			{
				mPath = null;
				mFieldAction = false;
			}
		}

		/// <summary>
		/// Starts a jump when moving along velocity would enter a walkable cell whose ground is at least
		/// JUMP_MIN_HEIGHT above or below the current one; the landing cell's centre is FieldActionPoint (x, z).
		/// With ignoreWalkable the walkable field is not consulted.
		/// </summary>
		public bool TriggerFieldAction(Vector3 velocity, bool ignoreWalkable)
		{
			Vector3 dir = new Vector3(velocity.x, 0f, velocity.z);
			if (mFieldAction || dir.sqrMagnitude <= 0f)
			{
				return false;
			}
			Vector3 pos = transform.position;
			Vector3 ahead = pos + dir.normalized * 0.5f;
			int x = Mathf.FloorToInt(ahead.x);
			int z = Mathf.FloorToInt(ahead.z);
			if (x == Mathf.FloorToInt(pos.x) && z == Mathf.FloorToInt(pos.z))
			{
				return false;
			}
			if (!ignoreWalkable && (WalkableField == null || !WalkableField.isValid(x, z) || WalkableField.get(x, z) < 0))
			{
				return false;
			}
			float from, to;
			if (!GroundHeight(pos.x, pos.z, out from) || !GroundHeight(x + 0.5f, z + 0.5f, out to) || Mathf.Abs(to - from) < JUMP_MIN_HEIGHT)
			{
				return false;
			}
			mFieldActionPoint = new Vector2(x + 0.5f, z + 0.5f);
			mFieldAction = true;
			BeginPath(new Vector3[] { new Vector3(x + 0.5f, to, z + 0.5f) }, JUMP_SPEED, true);
			return true;
		}

		/// <summary>Stops walking, jumping and any timed action where they are.</summary>
		public void CancelAction()
		{
			mPath = null;
			mFieldAction = false;
			mRunning = false;
			StopAction();
		}

		public void StartRunning()
		{
			mRunning = true;
		}

		public void StopRunning()
		{
			mRunning = false;
		}

		// ---- Facing ----

		/// <summary>Faces the unit's direction.</summary>
		public void ResetRotation()
		{
			if (mUnit != null)
			{
				transform.rotation = mUnit.Direction.ToRotation();
				mShownDirection = mUnit.Direction;
			}
		}

		/// <summary>The direction nearest the root's yaw: 0 is +Z, 90 is +X, 180 is -Z, 270 is -X.</summary>
		public EUnitDirection CalcUnitDirectionFromRotation()
		{
			int quarter = Mathf.RoundToInt(transform.rotation.eulerAngles.y / 90f) % 4;
			return sYawDirections[(quarter + 4) % 4];
		}

		/// <summary>The direction of the map vector (x, z) along its larger axis.</summary>
		public static EUnitDirection CalcUnitDirection(float x, float y)
		{
			if (Mathf.Abs(x) >= Mathf.Abs(y))
			{
				return x >= 0f ? EUnitDirection.PositiveX : EUnitDirection.NegativeX;
			}
			return y >= 0f ? EUnitDirection.PositiveZ : EUnitDirection.NegativeZ;
		}

		/// <summary>A unit in the air on a jump cast cannot act.</summary>
		public bool IsJumpCant()
		{
			return mUnit != null && mUnit.CastSkill != null && mUnit.CastSkill.CastType == ECastTypes.Jump;
		}

		// ---- Timed actions ----

		private void PlayAction(IEnumerator action)
		{
			StopAction();
			mBusy = true;
			mAction = StartCoroutine(RunAction(action));
		}

		private IEnumerator RunAction(IEnumerator action)
		{
			yield return action;
			mBusy = false;
			mSkillPlaying = false;
		}

		private void StopAction()
		{
			StopCoroutine(mAction);
			mAction = null;
			mBusy = false;
			mSkillPlaying = false;
		}

		private IEnumerator Wait(float seconds)
		{
			yield return new WaitForSeconds(seconds);
		}

		/// <summary>Plays the logged skill: a wind-up, the hit on its targets, then the recovery. The targets learn from the log how they take the hit.</summary>
		public void StartSkill(LogSkill log)
		{
			mSkillSequence = new SkillSequence();
			foreach (BattleCore.UnitResult result in log.targets)
			{
				TacticsUnitController target = Find(result.unit);
				if (target != null)
				{
					target.ShouldDodgeHits = result.is_avoid;
					target.ShouldDefendHits = result.is_guard;
					target.ShowCriticalEffectOnHit = result.is_critical;
					target.DrainGemsOnHit = result.mp_damage;
				}
			}
			PlayAction(SkillAsync(log));
			mSkillPlaying = true;
		}

		private IEnumerator SkillAsync(LogSkill log)
		{
			yield return new WaitForSeconds(SKILL_WINDUP_TIME);
			foreach (BattleCore.UnitResult result in log.targets)
			{
				TacticsUnitController target = Find(result.unit);
				if (target != null)
				{
					target.TakeHit(result);
				}
			}
			yield return new WaitForSeconds(SKILL_RECOVER_TIME);
		}

		private static TacticsUnitController Find(Unit unit)
		{
			return Instances.Find(c => c.mUnit == unit);
		}

		/// <summary>The hit reaches this unit: the screen pops up what it did over the unit, and the gauge moves to the hp after it.</summary>
		private void TakeHit(BattleCore.UnitResult result)
		{
			SceneBattle scene = SceneBattle.Instance;
			Vector3 pos = CenterPosition;
			mGaugeHP = Mathf.Clamp(mGaugeHP - result.hp_damage + result.hp_heal, 0, (int)mUnit.MaximumStatus.param.hp);
			if (scene == null)
			{
				return;
			}
			if (ShouldPerfectDodge && scene.HasPerfectAvoidPopup)
			{
				scene.PopupPefectAvoid(pos);
			}
			else if (ShouldDodgeHits || ShouldPerfectDodge)
			{
				scene.PopupMiss(pos);
			}
			else
			{
				if (ShowCriticalEffectOnHit)
				{
					scene.PopupCritical(pos);
				}
				if (ShouldDefendHits)
				{
					scene.PopupGuard(pos);
				}
				if (result.hp_damage > 0)
				{
					scene.PopupDamageNumber(pos, result.hp_damage);
				}
				if (result.hp_heal > 0)
				{
					scene.PopupHpHealNumber(pos, result.hp_heal);
				}
			}
		}

		public bool IsStartSkill()
		{
			return mSkillPlaying;
		}

		public SkillSequence.MapCameraTypes GetSkillCameraType()
		{
			return mSkillSequence != null ? mSkillSequence.MapCameraType : SkillSequence.MapCameraTypes.Default;
		}

		/// <summary>Moves the unit's vessel value to the given one over duration seconds.</summary>
		public void AnimateVessel(float value, float duration)
		{
			mVesselTarget = value;
			mVesselSpeed = duration > 0f ? Mathf.Abs(value - mVessel) / duration : float.MaxValue;
		}

		public void LoadDeathAnimation(DeathAnimationTypes type)
		{
			BeginLoading();
		}

		/// <summary>Plays the death, then the unit's GameObject is destroyed.</summary>
		public void PlayDead(DeathAnimationTypes type)
		{
			PlayAction(DeadAsync());
		}

		private IEnumerator DeadAsync()
		{
			yield return new WaitForSeconds(DEAD_TIME);
			Destroy(gameObject);
		}

		public void DeathSentenceCountDown(bool start, float duration)
		{
			mCountDownEnd = start ? Time.time + duration : -1f;
		}

		public bool IsDeathSentenceCountDownPlaying()
		{
			return Time.time < mCountDownEnd;
		}

		public void BeginLoadPickupAnimation()
		{
			BeginLoading();
		}

		public void UnloadPickupAnimation()
		{
			// The pickup animation holds nothing in the stand-in.
		}

		/// <summary>Picks up the gimmick: halfway through, the gimmick's MapPickup reports the pickup.</summary>
		public void PlayPickup(GameObject gimmick)
		{
			PlayAction(PickupAsync(gimmick));
		}

		private IEnumerator PickupAsync(GameObject gimmick)
		{
			yield return new WaitForSeconds(PICKUP_TIME * 0.5f);
			MapPickup pickup = gimmick != null ? gimmick.GetComponentInChildren<MapPickup>(true) : null;
			if (pickup != null)
			{
				pickup.Pickup();
			}
			yield return new WaitForSeconds(PICKUP_TIME * 0.5f);
		}

		public void PlayTakenAnimation()
		{
			PlayAction(Wait(TAKEN_TIME));
		}

		public void PlayIdle()
		{
			StopAction();
		}

		// ---- Scale ----

		public void ScaleHide()
		{
			transform.localScale = Vector3.zero;
		}

		public void ScaleShow()
		{
			transform.localScale = Vector3.one;
		}

		public void ResetScale()
		{
			transform.localScale = Vector3.one;
		}

		// ---- HP gauge ----

		public void InitHPGauge(Canvas canvas, UnitGauge template)
		{
			if (mGauge != null || template == null)
			{
				return;
			}
			mGauge = Instantiate(template);
			if (canvas != null)
			{
				mGauge.transform.SetParent(canvas.transform, false);
			}
		}

		public void ShowHPGauge(bool visible)
		{
			if (mGauge != null)
			{
				mGauge.gameObject.SetActive(visible);
			}
		}

		/// <summary>The gauge shows the unit's hp at once, with no preview; later it moves only at the hits the view plays.</summary>
		public void ResetHPGauge()
		{
			mVisibleHP = mGaugeHP = CurrentHP;
			mHPChangeYosou = mVisibleHP;
			mHPGaugeMode = HPGaugeModes.Normal;
		}

		public void SetHPGaugeMode(HPGaugeModes mode, SkillData skill = null, Unit attacker = null)
		{
			mHPGaugeMode = mode;
		}

		/// <summary>The hp the gauge previews the unit at after the action being chosen.</summary>
		public void SetHPChangeYosou(int hp)
		{
			mHPChangeYosou = hp;
		}

		// ---- Owner index, cursor, aura, icons ----

		public void CreateOwnerIndexUI(Canvas canvas, GameObject template, JSON_MyPhotonPlayerParam param)
		{
			if (mOwnerIndex != null || template == null)
			{
				return;
			}
			mOwnerIndex = Instantiate(template);
			if (canvas != null)
			{
				mOwnerIndex.transform.SetParent(canvas.transform, false);
			}
		}

		public void ShowOwnerIndexUI(bool visible)
		{
			if (mOwnerIndex != null)
			{
				mOwnerIndex.SetActive(visible);
			}
		}

		public void ShowCursor(UnitCursor template, Color color)
		{
			HideCursor(true);
			if (template != null)
			{
				mCursor = Instantiate(template, transform);
				mCursor.Color = color;
			}
		}

		public void HideCursor(bool immediate = false)
		{
			if (mCursor == null)
			{
				return;
			}
			if (immediate)
			{
				DestroyImmediate(mCursor.gameObject);
			}
			else
			{
				Destroy(mCursor.gameObject);
			}
			mCursor = null;
		}

		public void SetRenkeiAura(GameObject effect)
		{
			if (mRenkeiAura == null && effect != null)
			{
				mRenkeiAura = Instantiate(effect, transform);
			}
		}

		public void StopRenkeiAura()
		{
			if (mRenkeiAura != null)
			{
				Destroy(mRenkeiAura);
				mRenkeiAura = null;
			}
		}

		/// <summary>Shows the icon of the gimmick the unit stands on.</summary>
		public void SetGimmickIcon(Unit gimmick)
		{
			mGimmickIcons[gimmick.UnitType] = true;
		}

		public void HideGimmickIcon(EUnitType type)
		{
			if (mGimmickIcons.ContainsKey(type))
			{
				mGimmickIcons[type] = false;
			}
		}

		public void DeleteGimmickIconAll()
		{
			mGimmickIcons.Clear();
		}

		public void UpdateBadStatus()
		{
			// The bad status effects over the unit are art; the stand-in shows none.
		}

		// ---- Shields ----

		/// <summary>Follows the unit's shields: new ones get a state, changed ones turn dirty.</summary>
		public void UpdateShields()
		{
			if (mUnit == null)
			{
				return;
			}
			foreach (Unit.UnitShield shield in mUnit.Shields)
			{
				ShieldState state = Shields.Find(s => s.Target == shield);
				if (state == null)
				{
					state = new ShieldState(shield);
					Shields.Add(state);
				}
				state.Refresh();
			}
		}

		/// <summary>Drops the states of shields the unit no longer has.</summary>
		public void RemoveObsoleteShieldStates()
		{
			Shields.RemoveAll(s => mUnit == null || !mUnit.Shields.Contains(s.Target));
		}
	}
}
