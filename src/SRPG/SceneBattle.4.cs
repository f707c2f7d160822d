/*
 * Handles the battle scene's overlay UI. It spawns popup prefabs (guard, critical, parameter and
 * condition changes, skill name) and queues them through Popup2D, which parents each one to the
 * overlay canvas. LayoutPopups and LayoutGauges each take a camera, project the queued world
 * points onto that canvas, reorder popups by priority, spread HP gauges apart, and use position
 * caches so unchanged positions are not rewritten. The rest decides which unit controllers always
 * update, shows the combo aura, drives the virtual stick from drags, tracks one jump-spot effect
 * per unit, and loads shield effect prefabs asynchronously so that SpawnShieldEffect can place
 * them once they are ready.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SRPG
{
	public partial class SceneBattle : Scene
	{
		/// <summary>
		/// This and the five methods after it share one shape: when the matching prefab field is
		/// set, a fresh copy is queued at the world position, and yOffset is added in canvas units
		/// after projection. With no prefab nothing happens.
		/// </summary>
		public void PopupGuard(Vector3 position, float yOffset = 0)
		{
			if (mGuardPopup != null)
				Popup2D(
					GameObject.Instantiate(mGuardPopup),
					position, yOffset: yOffset);
		}

		public void PopupAbsorb(Vector3 position, float yOffset = 0)
		{
			if (mAbsorbPopup != null)
				Popup2D(
					GameObject.Instantiate(mAbsorbPopup),
					position, yOffset: yOffset);
		}

		public void PopupCritical(Vector3 position, float yOffset = 0)
		{
			if (mCriticalPopup != null)
				Popup2D(
					GameObject.Instantiate(mCriticalPopup),
					position, yOffset: yOffset);
		}

		public void PopupBackstab(Vector3 position, float yOffset = 0)
		{
			if (mBackstabPopup != null)
				Popup2D(
					GameObject.Instantiate(mBackstabPopup),
					position, yOffset: yOffset);
		}

		public void PopupWeak(Vector3 position, float yOffset = 0)
		{
			if (mWeakPopup != null)
				Popup2D(
					GameObject.Instantiate(mWeakPopup),
					position, yOffset: yOffset);
		}

		public void PopupResist(Vector3 position, float yOffset = 0)
		{
			if (mResistPopup != null)
				Popup2D(
					GameObject.Instantiate(mResistPopup),
					position, yOffset: yOffset);
		}

		public void PopupGoodJob(Vector3 position, GameObject prefab, Sprite sprite = null)
		{
			if (prefab == null)
				return;

			var popup = GameObject.Instantiate(prefab);
			if (popup == null)
				return;

			// The Image lookup is skipped when no sprite is given, so the prefab keeps its own
			// picture. Otherwise only the first Image found among the children is replaced.
			var image = (sprite == null) ? null : popup.GetComponentInChildren<Image>();
			if (image != null)
				image.sprite = sprite;

			Popup2D(popup, position);
		}

		private Transform CreateParamChangeEffect(ParamTypes type, bool isDebuff)
		{
			// Returning null means "add nothing"; both callers check for it before parenting.
			if (mParamChangeEffectTemplate == null)
				return null;

			GameObject go = GameObject.Instantiate(mParamChangeEffectTemplate) as GameObject;
			BuffEffectText bet = go.GetComponent<BuffEffectText>();
			if (bet != null)
				bet.SetText(type, isDebuff);
			return go.transform;
		}

		/// <summary>
		/// Adds one text effect per set bit. For each parameter type the buff entry goes in before
		/// the debuff entry, so a type set in both masks shows twice. If either mask is null,
		/// nothing is queued.
		/// </summary>
		public void PopupParamChange(Vector3 position, BuffBit buff, BuffBit debuff)
		{
			if (buff == null || debuff == null)
				return;

			// The container is queued even when no bit is set, in which case it stays empty.
			GameObject container = new GameObject("Params", typeof(RectTransform), typeof(DelayStart));
			Transform trans = container.transform;

			for (int i = 0; i < SkillParam.MAX_PARAMTYPES; i++)
			{
				ParamTypes type = (ParamTypes)i;
				if (buff.CheckBit(type))
				{
					Transform effect = CreateParamChangeEffect(type, false);
					if (effect != null)
						effect.SetParent(trans, false);
				}
				if (debuff.CheckBit(type))
				{
					Transform effect = CreateParamChangeEffect(type, true);
					if (effect != null)
						effect.SetParent(trans, false);
				}
			}

			Popup2D(container, position);
		}

		private Transform CreateConditionChangeEffect(EUnitCondition condition)
		{
			if (mConditionChangeEffectTemplate == null)
				return null;

			GameObject go = GameObject.Instantiate(mConditionChangeEffectTemplate) as GameObject;
			CondEffectText cet = go.GetComponent<CondEffectText>();
			if (cet != null)
				cet.SetText(condition);
			return go.transform;
		}

		public void PopupConditionChange(Vector3 position, EUnitCondition fails)
		{
			GameObject container = new GameObject("Conditions", typeof(RectTransform), typeof(DelayStart));
			Transform trans = container.transform;

			for (int i = 0; i < (int)Unit.MAX_UNIT_CONDITION; i++)
			{
				// Conditions are single-bit flags. For i = 3 the tested flag is 1 << 3 = 8, and an
				// effect is added only if that bit is set in fails. The loop runs from the lowest
				// bit upward for MAX_UNIT_CONDITION bits.
				EUnitCondition condition = (EUnitCondition)(1 << i);
				if ((condition & fails) != (EUnitCondition)0)
				{
					Transform effect = CreateConditionChangeEffect(condition);
					if (effect != null)
						effect.SetParent(trans, false);
				}
			}

			Popup2D(container, position);
		}

		public void ShowSkillNamePlate(string skillName)
		{
			mSkillNamePlate.SetSkillName(skillName);
			mSkillNamePlate.Open();
			// Re-parenting with worldPositionStays false keeps the plate's own local layout under
			// the overlay canvas.
			mSkillNamePlate.transform.SetParent(OverlayCanvas.transform, false);
		}

		public void Popup2D(GameObject go, Vector3 position, int priority = 0, float yOffset = 0)
		{
			// This goes through Instance rather than this object. When Instance is null the popup
			// is neither tracked nor parented.
			if (Instance != null)
				Instance.InternalPopup2D(go, position, priority, yOffset);
		}

		private void InternalPopup2D(GameObject go, Vector3 position, int priority, float yOffset = 0)
		{
			if (go == null)
				return;

			// Clearing the cache makes the next LayoutPopups rewrite every popup's position, not
			// just the new one's.
			var data = new PupupData(position, priority, yOffset);
			mPopups.Add(new KeyValuePair<PupupData, GameObject>(data, go));
			go.transform.SetParent(OverlayCanvas.transform, false);
			this.mPopupPositionCache.Clear();
		}

		private void LayoutPopups(Camera cam)
		{
			var canvas = OverlayCanvas;
			if (canvas == null)
				return;

			var rect = canvas.transform as RectTransform;

			// Takes the current sibling indices of the queued popups and sorts them ascending;
			// destroyed entries count as 0. These slots are handed back below, so the popups keep
			// the same set of hierarchy positions while their order follows priority.
			var originalOrders = new int[mPopups.Count];
			for (var i = 0; i < mPopups.Count; i++)
			{
				var value = mPopups[i];
				var go = value.Value;

				if (go != null)
					originalOrders[i] = go.transform.GetSiblingIndex();
			}
			Array.Sort<int>(originalOrders);

			var priorities = new int[mPopups.Count];
			var sorted = new GameObject[mPopups.Count];
			for (var i = 0; i < mPopups.Count; i++)
			{
				var data = mPopups[i];
				if (data.Value != null)
				{
					priorities[i] = data.Key.priority;
					sorted[i] = data.Value;
				}
			}
			// An exchange sort on ascending priority that swaps the objects along with their
			// priorities. For example, priorities [2,0,1] become [0,1,2].
			for (var i = 0; i < priorities.Length - 1; i++)
			{
				for (var j = i + 1; j < priorities.Length; j++)
				{
					if (priorities[i] > priorities[j])
					{
						var tmp = priorities[i];
						priorities[i] = priorities[j];
						priorities[j] = tmp;

						var goTmp = sorted[i];
						sorted[i] = sorted[j];
						sorted[j] = goTmp;
					}
				}
			}

			// The i-th lowest priority takes the i-th smallest sibling index. In Unity UI it is
			// drawn earlier, so it appears beneath popups with higher priority.
			for (var i = 0; i < sorted.Length; i++)
			{
				if (sorted[i] != null)
					sorted[i].transform.SetSiblingIndex(originalOrders[i]);
			}

			for (int i = 0; i < mPopups.Count; i++)
			{
				var data = mPopups[i];
				var go = data.Value;
				if (go == null)
				{
					// Destroyed popups are dropped here. The i-- makes the next pass look at the
					// entry that moved into the freed slot.
					mPopups.RemoveAt(i--);
					continue;
				}

				var position = cam.WorldToScreenPoint(mPopups[i].Key.position);
				// Screen pixels are scaled to canvas units by the canvas-to-screen ratio. For
				// example, x = 960 on a 1920-pixel-wide screen with a 1280-wide canvas gives 640.
				position.x = position.x / Screen.width * rect.rect.width;
				position.y = position.y / Screen.height * rect.rect.height;
				position.y += mPopups[i].Key.yOffset;


				if (this.isScreenMirroring)
				{
					// Mirroring flips x across the canvas width: 640 on a 1280-wide canvas stays
					// 640, and 100 becomes 1180.
					position.x = rect.rect.width - position.x;
				}

				var tr = go.transform as RectTransform;
				// The anchors are set at zero so that anchoredPosition counts from the canvas's
				// bottom-left corner, matching the scaled screen point. The write is skipped when
				// the cached point is unchanged.
				if (!mPopupPositionCache.ContainsKey(tr) || mPopupPositionCache[tr] != position)
				{
					tr.anchorMin = tr.anchorMax = Vector2.zero;
					tr.anchoredPosition = position;

					mPopupPositionCache[tr] = position;
				}
			}

			// While shown, the marker follows the current unit's center, converted into the touch
			// controller's local space. The cache stores the screen point, while the local point
			// is what gets written. In both branches the animator's visible flag mirrors
			// mDisplayBlockedGridMarker.
			if (mBlockedGridMarker != null)
			{
				if (this.mDisplayBlockedGridMarker)
				{
					TacticsUnitController tsu = FindUnitController(this.mBattle.CurrentUnit);
					if (tsu != null)
					{
						Vector3 pos = cam.WorldToScreenPoint(tsu.CenterPosition);
						Vector2 pos2;
						RectTransformUtility.ScreenPointToLocalPointInRectangle(this.mTouchController.GetRectTransform(), pos, null, out pos2);
						RectTransform tmarker = this.mBlockedGridMarker.GetComponent<RectTransform>();
						if (!this.mPopupPositionCache.ContainsKey(tmarker) || this.mPopupPositionCache[tmarker] != pos)
						{
							this.mPopupPositionCache[tmarker] = pos;
							tmarker.anchoredPosition = pos2;
						}
					}
				}
				else
				{
					GameUtility.ToggleGraphic(mBlockedGridMarker, true);
				}

				var markerAnim = this.mBlockedGridMarker.GetComponent<Animator>();
				markerAnim.SetBool("visible", this.mDisplayBlockedGridMarker);
			}
		}

		/// <summary>
		/// Gathers every active HP gauge, anchors each one world unit above its controller, and
		/// projects it to canvas units like the popups. ApplyAvoidance then pushes overlapping
		/// circles apart before any changed positions are written.
		/// </summary>
		private void LayoutGauges(Camera cam)
		{
			var canvas = OverlayCanvas;
			if (canvas == null)
				return;

			var controllers = TacticsUnitController.Instances;
			var rect = canvas.transform as RectTransform;

			this.mLayoutGauges.Clear();

			var points = new List<Vector3>();
			for (var i = 0; i < controllers.Count; i++)
			{
				var controller = controllers[i];
				var gauge = controller.HPGaugeTransform;
				if (gauge == null || !gauge.gameObject.activeInHierarchy)
					continue;

				var position = controller.transform.position + Vector3.up;

				// radical arrangement and external asset installation(HPGauge Canvas->overlay canvas)
				if (gauge.parent != rect)
					gauge.SetParent(rect, false);

				position = cam.WorldToScreenPoint(position);
				position.x = position.x / Screen.width * rect.rect.width;
				position.y = position.y / Screen.height * rect.rect.height;
				points.Add(position);
				this.mLayoutGauges.Add(gauge);
			}

			// Gauges and points were filled together, so index i refers to the same unit in both.
			// Each circle packs x and y in canvas units, z as the collision radius, and w as zero.
			var circles = new Vector4[this.mLayoutGauges.Count];
			for (var i = 0; i < this.mLayoutGauges.Count; i++)
			{
				circles[i].x = points[i].x;
				circles[i].y = points[i].y;
				circles[i].z = this.mGaugeCollisionRadius;
				circles[i].w = 0f;
			}

			GameUtility.ApplyAvoidance(ref circles, 3, this.mGaugeYAspectRatio);

			for (var i = 0; i < this.mLayoutGauges.Count; i++)
			{
				var gauge = this.mLayoutGauges[i];
				var pos = new Vector2(circles[i].x, circles[i].y);
				// Positions come from the circles after avoidance, not from the raw projection.
				if (!this.mGaugePositionCache.ContainsKey(gauge) || this.mGaugePositionCache[gauge] != pos)
				{
					this.mGaugePositionCache[gauge] = pos;
					gauge.anchorMin = gauge.anchorMax = Vector2.zero;
					gauge.anchoredPosition = pos;
				}
			}
		}

		public bool UISignal
		{
			get
			{
				return mUISignal;
			}

			set
			{
				mUISignal = value;
			}
		}

		/// <summary>
		/// Leaves AlwaysUpdate true only on the given controller, even one outside mTacticsUnits.
		/// Passing null clears the flag on all of them.
		/// </summary>
		private void SetPrioritizedUnit(TacticsUnitController controller)
		{
			if (controller != null)
				controller.AlwaysUpdate = true;

			for (var i = 0; i < this.mTacticsUnits.Count; i++)
			{
				if (this.mTacticsUnits[i] != controller)
					this.mTacticsUnits[i].AlwaysUpdate = false;
			}
		}

		/// <summary>
		/// A null list clears every flag; otherwise membership in the list decides each unit's
		/// flag.
		/// </summary>
		private void SetPrioritizedUnits(List<TacticsUnitController> controllers)
		{
			if (controllers == null)
			{
				for (var i = 0; i < this.mTacticsUnits.Count; i++)
					this.mTacticsUnits[i].AlwaysUpdate = false;
				return;
			}

			for (var i = 0; i < this.mTacticsUnits.Count; i++)
			{
				if (controllers.Contains(this.mTacticsUnits[i]))
					this.mTacticsUnits[i].AlwaysUpdate = true;
				else
					this.mTacticsUnits[i].AlwaysUpdate = false;
			}
		}

		/// <summary>
		/// The aura goes on the current unit and on each controller whose unit is a helper, and
		/// only when visible is true and helpers exist. Every other case stops the aura on all
		/// controllers. Showing it does not stop auras already running on other units.
		/// </summary>
		private void ToggleRenkeiAura(bool visible)
		{
			if (visible)
			{
				var helpers = this.mBattle.HelperUnits;
				if (helpers.Count > 0)
				{
					var subject = FindUnitController(this.mBattle.CurrentUnit);
					if (subject != null)
						subject.SetRenkeiAura(this.mRenkeiAuraEffect);

					for (var i = 0; i < this.mTacticsUnits.Count; i++)
					{
						if (helpers.Contains(this.mTacticsUnits[i].Unit))
							this.mTacticsUnits[i].SetRenkeiAura(this.mRenkeiAuraEffect);
					}
					return;
				}
			}

			for (var i = 0; i < this.mTacticsUnits.Count; i++)
				this.mTacticsUnits[i].StopRenkeiAura();
		}

		private void OnDrag()
		{
			// The stick reacts only during a map command for a unit that is not auto-controlled,
			// and not once its skill has started.
			if (!mBattle.IsMapCommand || mBattle.IsUnitAuto(mBattle.CurrentUnit))
				return;

			var tsu = FindUnitController(mBattle.CurrentUnit);
			if (tsu != null && tsu.IsStartSkill())
				return;

			var vstick = this.mBattleUI.VirtualStick;
			if (vstick != null)
			{
				vstick.Visible = true;
				vstick.SetPosition(mTouchController.DragStart);
				vstick.Delta = mTouchController.DragDelta;
			}
		}

		private void OnDragEnd()
		{
			// These are the same guards as OnDrag, so the stick is hidden only if they still pass
			// when the drag ends.
			if (!mBattle.IsMapCommand || mBattle.IsUnitAuto(mBattle.CurrentUnit))
				return;

			var tsu = FindUnitController(mBattle.CurrentUnit);
			if (tsu != null && tsu.IsStartSkill())
				return;

			var vstick = this.mBattleUI.VirtualStick;
			if (vstick != null)
				vstick.Visible = false;
		}

		private void ToggleJumpSpots(bool visible)
		{
			for (var i = 0; i < this.mJumpSpotEffects.Count; i++)
				this.mJumpSpotEffects[i].Value.SetActive(visible);
		}

		/// <summary>
		/// First spawns an effect at the grid center for each living unit casting a Jump skill that
		/// is not yet tracked. Then it drops entries whose unit no longer qualifies. The second
		/// loop runs backward so that RemoveAt does not shift entries still to be checked.
		/// </summary>
		private void RefreshJumpSpots()
		{
			if (this.mJumpSpotEffectTemplate == null)
				return;

			for (var i = 0; i < this.mBattle.Units.Count; i++)
			{
				var unit = this.mBattle.Units[i];
				if (unit.IsDead || unit.CastSkill == null || unit.CastSkill.CastType != ECastTypes.Jump)
					continue;

				var skip = false;
				for (var j = 0; j < this.mJumpSpotEffects.Count; j++)
				{
					if (this.mJumpSpotEffects[j].Key == unit)
					{
						skip = true;
						break;
					}
				}

				if (skip)
					continue;

				var position = CalcGridCenter(unit.x, unit.y);
				var go = Instantiate(this.mJumpSpotEffectTemplate, position, Quaternion.identity) as GameObject;
				this.mJumpSpotEffects.Add(new KeyValuePair<Unit, GameObject>(unit, go));
			}

			for (var i = this.mJumpSpotEffects.Count - 1; i >= 0; i--)
			{
				var unit = this.mJumpSpotEffects[i].Key;
				if (unit.IsDead || unit.CastSkill == null || unit.CastSkill.CastType != ECastTypes.Jump)
				{
					// The emitters are stopped and OneShotParticle is added instead of
					// deactivating the object, so the effect is no longer tracked here.
					GameUtility.StopEmitters(this.mJumpSpotEffects[i].Value);
					this.mJumpSpotEffects[i].Value.AddComponent<OneShotParticle>();
					this.mJumpSpotEffects.RemoveAt(i);
				}
			}
		}

		/// <summary>
		/// Collects distinct shield skills that name a defend effect and are not yet in
		/// mShieldEffects, then starts a single loading coroutine. When none are found, no
		/// coroutine starts and mLoadingShieldEffects keeps its value.
		/// </summary>
		private void LoadShieldEffects()
		{
			var units = this.mBattle.AllUnits;
			List<SkillParam> skills = null;

			for (var i = 0; i < units.Count; i++)
			{
				var unit = units[i];
				for (var j = 0; j < unit.Shields.Count; j++)
				{
					var shield = unit.Shields[j].skill;
					var spell = shield.SkillParam;
					if (string.IsNullOrEmpty(spell.defend_effect))
						continue;
					if (this.mShieldEffects.ContainsKey(spell))
						continue;

					// The list is created lazily, so null means nothing to load. The Contains
					// check drops skills shared by several units.
					if (skills == null)
						skills = new List<SkillParam>();
					else if (skills.Contains(spell))
						continue;

					skills.Add(spell);
				}
			}

			if (skills != null)
			{
				this.mLoadingShieldEffects = true;
				StartCoroutine(LoadShieldEffectsAsync(skills));
			}
		}

		private IEnumerator LoadShieldEffectsAsync(List<SkillParam> skills)
		{
			for (int i = 0; i < skills.Count; i++)
			{
				// Loads happen one after another; each one finishes before the next request
				// starts.
				var req = GameUtility.LoadResourceAsyncChecked<GameObject>("Effects/" + skills[i].defend_effect);
				yield return req.StartCoroutine();
				// If the asset is not a GameObject, null is stored, and SpawnShieldEffect then
				// returns null for that skill.
				this.mShieldEffects[skills[i]] = req.asset as GameObject;
			}
			this.mLoadingShieldEffects = false;
		}

		private GameObject SpawnShieldEffect(TacticsUnitController unit, SkillParam skill, int value, int valueMax, int turn, int turnMax)
		{
			// Returns null while the skill's prefab is still loading or failed to load.
			if (!this.mShieldEffects.ContainsKey(skill))
				return null;

			var prefab = this.mShieldEffects[skill];
			if (prefab == null)
				return null;

			var go = GameObject.Instantiate(prefab, unit.transform.position, Quaternion.identity) as GameObject;
			var anim = go.GetComponent<Animator>();

			if (anim != null)
			{
				// value
				anim.SetInteger("shield_val", value);
				// The normalized values are set only when the maximum is positive, which avoids
				// dividing by zero. For example, a value of 30 out of 120 gives 0.25.
				if (valueMax > 0)
					anim.SetFloat("shield_val_norm", (float)value / (float)valueMax);

				// turn
				anim.SetInteger("shield_turn", turn);
				if (turnMax > 0)
					anim.SetFloat("shield_turn_norm", (float)turn / (float)turnMax);
			}

			return go;
		}

		private partial class UnitParamMenu
		{
			private Vector2 mScrollPos;
			private int mUnitSelectIndex;
			private int mElemSelectIndex;
			private string[] SelectElementNames = { "ステータス", "アビリティ", "状態異常" };
		}
	}
}
