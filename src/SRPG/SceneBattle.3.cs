/*
 * Handles the battle map's presentation and input. It updates gimmick icons, height and
 * action-count displays and command buttons, and routes item, skill and map-view choices into
 * target selection. It also samples terrain height, maps clicks to grid cells or units, loads the
 * battle UI assets and pools unit markers and damage popups. Selection methods fill the shared
 * mTargetSelectorParam and then enter a state through State_WaitSignal; the accept handlers apply
 * movement before acting and waiting for the log. LoadUIAsync fills the template fields that the
 * popup and marker methods use, builds the touch area whose clicks reach OnClickBackground, and
 * ends by starting the quest.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using GR;
using UnityEngine;
using UnityEngine.UI;

namespace SRPG
{
	public partial class SceneBattle : Scene
	{
		/// <summary>
		/// Sorts controllers into active gimmicks and living non-gimmick units, then matches each
		/// unit against the gimmicks on the same grid cell. A matched gimmick is scale-hidden and
		/// removed, so it can pair with at most one unit in this pass. Each gimmick examined before
		/// the match is scale-shown.
		/// </summary>
		private void OnGimmickUpdate()
		{
			List<TacticsUnitController> unitControllers = new List<TacticsUnitController>();
			List<TacticsUnitController> gimmickControllers = new List<TacticsUnitController>();
			for (int i = 0; i < this.mBattle.Units.Count; i++)
			{
				TacticsUnitController tacticsUnitController = this.FindUnitController(this.mBattle.Units[i]);
				if (tacticsUnitController != null)
				{
					// A gimmick whose gimmick behaviour is disabled falls through to the else
					// branch, so it is handled as an ordinary unit while alive.
					if (this.mBattle.Units[i].IsGimmick && !this.mBattle.Units[i].IsDisableGimmick())
					{
						gimmickControllers.Add(tacticsUnitController);
					}
					else if (!this.mBattle.Units[i].IsDead)
					{
						unitControllers.Add(tacticsUnitController);
					}
				}
			}
			for (int j = 0; j < unitControllers.Count; j++)
			{
				TacticsUnitController unitController = unitControllers[j];
				IntVector2 unitCoord = this.CalcCoord(unitController.CenterPosition);
				bool iconSet = false;
				for (int k = 0; k < gimmickControllers.Count; k++)
				{
					TacticsUnitController gimmickController = gimmickControllers[k];
					// Guards against comparing a controller with itself.
					if (unitController != gimmickController)
					{
						IntVector2 gimmickCoord = this.CalcCoord(gimmickController.CenterPosition);
						if (unitCoord == gimmickCoord)
						{
							// While the unit has a pending cast skill, no icon is set even though
							// the gimmick is hidden under it. iconSet then stays false, so the
							// block below hides or deletes the unit's icons.
							if (unitControllers[j].Unit.CastSkill == null)
							{
								iconSet = true;
								unitController.SetGimmickIcon(gimmickControllers[k].Unit);
							}
							gimmickController.ScaleHide();
							// Removing while iterating is fine because the loop breaks right
							// after. The removed gimmick is neither matched nor re-shown for later
							// units.
							gimmickControllers.Remove(gimmickController);
							break;
						}
						gimmickController.ScaleShow();
					}
				}
				if (!iconSet)
				{
					// For the unit whose turn it is, icons are hidden by unit type rather than
					// deleted.
					if (unitControllers[j].Unit == this.Battle.CurrentUnit)
					{
						unitController.HideGimmickIcon(unitControllers[j].Unit.UnitType);
					}
					else
					{
						unitController.DeleteGimmickIconAll();
					}
				}
			}
		}
		/// <summary>
		/// Clears gimmick icons from every non-gimmick unit that has a controller; gimmick units
		/// themselves are left as they are.
		/// </summary>
		private void DeleteOnGimmickIcon()
		{
			for (int i = 0; i < this.mBattle.Units.Count; i++)
			{
				if (!this.mBattle.Units[i].IsGimmick)
				{
					TacticsUnitController tacticsUnitController = this.FindUnitController(this.mBattle.Units[i]);
					if (tacticsUnitController != null)
					{
						tacticsUnitController.DeleteGimmickIconAll();
					}
				}
			}
		}
		/// <summary>
		/// Does nothing when no MapHeight object is registered under the battle UI's id.
		/// </summary>
		private void SetUnitUiHeight(Unit FocusUnit)
		{
			MapHeight mapHeight = GameObjectID.FindGameObject<MapHeight>(this.mBattleUI.MapHeightID);
			if (mapHeight != null)
			{
				mapHeight.FocusUnit = FocusUnit;
			}
		}
		/// <summary>
		/// Clears any focus unit before setting an explicit height, so the display is no longer
		/// tied to a unit.
		/// </summary>
		private void SetUiHeight(int Height)
		{
			MapHeight mapHeight = GameObjectID.FindGameObject<MapHeight>(this.mBattleUI.MapHeightID);
			if (mapHeight != null)
			{
				mapHeight.FocusUnit = null;
				mapHeight.Height = Height;
			}
		}
		private void ArenaActionCountEnable(bool enable)
		{
			GameObject countObject = GameObjectID.FindGameObject(this.mBattleUI.ArenaActionCountID);
			if (countObject)
			{
				countObject.SetActive(enable);
			}
		}
		/// <summary>
		/// The effect plays only when the stored count differs, so repeated calls with the same
		/// value stay quiet.
		/// </summary>
		private void ArenaActionCountSet(uint count)
		{
			ArenaActionCount arenaActionCount = GameObjectID.FindGameObject<ArenaActionCount>(this.mBattleUI.ArenaActionCountID);
			if (arenaActionCount && arenaActionCount.ActionCount != count)
			{
				arenaActionCount.ActionCount = count;
				arenaActionCount.PlayEffect();
			}
		}
		private void RemainingActionCountEnable(bool pc_enable, bool ec_enable)
		{
			GameObject playerCountObject = GameObjectID.FindGameObject(this.mBattleUI.PlayerActionCountID);
			if (playerCountObject)
			{
				playerCountObject.SetActive(pc_enable);
			}
			GameObject enemyCountObject = GameObjectID.FindGameObject(this.mBattleUI.EnemyActionCountID);
			if (enemyCountObject)
			{
				enemyCountObject.SetActive(ec_enable);
			}
		}
		/// <summary>
		/// Unlike the arena counter, each counter must also be active and enabled. A counter turned
		/// off by RemainingActionCountEnable keeps its old value and is not updated while hidden.
		/// </summary>
		private void RemainingActionCountSet(uint pc_count, uint ec_count)
		{
			ArenaActionCount playerActionCount = GameObjectID.FindGameObject<ArenaActionCount>(this.mBattleUI.PlayerActionCountID);
			if (playerActionCount != null && playerActionCount.isActiveAndEnabled && playerActionCount.ActionCount != pc_count)
			{
				playerActionCount.ActionCount = pc_count;
				playerActionCount.PlayEffect();
			}
			ArenaActionCount enemyActionCount = GameObjectID.FindGameObject<ArenaActionCount>(this.mBattleUI.EnemyActionCountID);
			if (enemyActionCount != null && enemyActionCount.isActiveAndEnabled && enemyActionCount.ActionCount != ec_count)
			{
				enemyActionCount.ActionCount = ec_count;
				enemyActionCount.PlayEffect();
			}
		}

		/// <summary>
		/// Snaps the unit's controller to the centre of the grid cell under its current centre
		/// position. Expects the unit to have a controller.
		/// </summary>
		private void StepToNear(Unit unit)
		{
			TacticsUnitController tacticsUnitController = this.FindUnitController(unit);
			IntVector2 coord = this.CalcCoord(tacticsUnitController.CenterPosition);
			Grid grid = this.mBattle.CurrentMap[coord.x, coord.y];
			tacticsUnitController.StepTo(this.CalcGridCenter(grid));
		}
		/// <summary>
		/// Every state change in this file goes through this helper, which enters State_WaitSignal
		/// with the wanted state as its type argument.
		/// </summary>
		private void GotoState_WaitSignal<T>() where T : State<SceneBattle>, new()
		{
			base.GotoState<SceneBattle.State_WaitSignal<T>>();
		}
		/// <summary>
		/// Builds the command-window button mask from the current unit's state. Move depends only
		/// on the move condition. Action and its sub-buttons appear only while the Action flag is
		/// unset. Item and Skill also need the battle not to disable them, and IsRenkei needs
		/// Attack plus at least one helper unit. Example: a unit that has acted but may still move
		/// gets Move|Misc.
		/// </summary>
		private void RefreshMapCommands()
		{
			Unit currentUnit = this.mBattle.CurrentUnit;
			UnitCommands.ButtonTypes buttonTypes = (UnitCommands.ButtonTypes)0;
			if (currentUnit.IsEnableMoveCondition(false))
			{
				buttonTypes |= UnitCommands.ButtonTypes.Move;
			}
			if (!currentUnit.IsUnitFlag(EUnitFlag.Action))
			{
				buttonTypes |= UnitCommands.ButtonTypes.Action;
				if (currentUnit.IsEnableItemCondition(false) && !this.mBattle.CheckDisableItems(currentUnit))
				{
					buttonTypes |= UnitCommands.ButtonTypes.Item;
				}
				if (currentUnit.IsEnableAttackCondition(false))
				{
					buttonTypes |= UnitCommands.ButtonTypes.Attack;
					if (this.mBattle.HelperUnits.Count > 0)
					{
						buttonTypes |= UnitCommands.ButtonTypes.IsRenkei;
					}
				}
				if (currentUnit.IsEnableSkillCondition(false) && !this.mBattle.CheckDisableAbilities(currentUnit))
				{
					buttonTypes |= UnitCommands.ButtonTypes.Skill;
				}
			}
			// Misc is always offered, whatever the unit's state.
			buttonTypes |= UnitCommands.ButtonTypes.Misc;
			// The mask is only applied when a command window exists; the cancel button is forced
			// visible with it.
			if (this.mBattleUI.CommandWindow != null)
			{
				this.mBattleUI.CommandWindow.CancelButton.SetActive(true);
				this.mBattleUI.CommandWindow.VisibleButtons = buttonTypes;
			}
		}
		/// <summary>
		/// Map view reuses target selection with no skill and no accept callback, which sends
		/// GotoSelectTarget to State_PreMapviewV2; cancelling returns to the map command.
		/// </summary>
		private void GotoMapViewMode()
		{
			this.mBattleUI.OnMapViewStart();
			this.GotoSelectTarget((SkillData)null, new SceneBattle.SelectTargetCallback(this.GotoMapCommand), (SceneBattle.SelectTargetPositionWithSkill)null, null, true);
		}
		private void GotoItemSelect()
		{
			this.mBattleUI.OnItemSelectStart();
			if (this.mBattleUI.ItemWindow != null)
			{
				this.mBattleUI.ItemWindow.Refresh();
			}
			this.GotoState_WaitSignal<SceneBattle.State_SelectItemV2>();
		}
		/// <summary>
		/// Accept handler for item targeting; nothing happens unless ApplyUnitMovement(false)
		/// returns true.
		/// </summary>
		private void OnSelectItemTarget(int x, int y, ItemData item)
		{
			if (this.ApplyUnitMovement(false))
			{
				this.HideAllHPGauges();
				this.HideAllUnitOwnerIndex();
				// In multiplay the item is not used and an error is logged, but the scene still
				// moves on to State_WaitForLog.
				if (Battle.IsMultiPlay)
				{
					Debug.LogError("Item! Cheat!");
					this.GotoState_WaitSignal<SceneBattle.State_WaitForLog>();
				}
				else
				{
					this.mBattle.UseItem(this.mBattle.CurrentUnit, x, y, item);
					this.GotoState_WaitSignal<SceneBattle.State_WaitForLog>();
				}
			}
		}
		/// <summary>
		/// Skill overload: Item is cleared so an earlier item choice cannot leak into skill
		/// targeting. A null skill selects map view instead of skill target selection.
		/// </summary>
		private void GotoSelectTarget(SkillData skill, SceneBattle.SelectTargetCallback cancel, SceneBattle.SelectTargetPositionWithSkill accept, Unit defaultTarget = null, bool allowTargetChange = true)
		{
			this.mTargetSelectorParam.Skill = skill;
			this.mTargetSelectorParam.Item = null;
			this.mTargetSelectorParam.OnAccept = accept;
			this.mTargetSelectorParam.OnCancel = cancel;
			this.mTargetSelectorParam.DefaultTarget = defaultTarget;
			this.mTargetSelectorParam.AllowTargetChange = allowTargetChange;
			if (skill != null)
			{
				this.GotoState_WaitSignal<SceneBattle.State_PreSelectTargetV2>();
			}
			else
			{
				this.GotoState_WaitSignal<SceneBattle.State_PreMapviewV2>();
			}
		}
		/// <summary>
		/// Item overload: the item's skill is stored with it so the pre-select state can read a
		/// skill. This overload always enters State_PreSelectTargetV2, even for a null item.
		/// </summary>
		private void GotoSelectTarget(ItemData item, SceneBattle.SelectTargetCallback cancel, SceneBattle.SelectTargetPositionWithItem accept, Unit defaultTarget = null, bool allowTargetChange = true)
		{
			this.mTargetSelectorParam.Item = item;
			this.mTargetSelectorParam.Skill = ((item != null) ? item.Skill : null);
			this.mTargetSelectorParam.OnAccept = accept;
			this.mTargetSelectorParam.OnCancel = cancel;
			this.mTargetSelectorParam.DefaultTarget = defaultTarget;
			this.mTargetSelectorParam.AllowTargetChange = allowTargetChange;
			this.GotoState_WaitSignal<SceneBattle.State_PreSelectTargetV2>();
		}
		/// <summary>
		/// Adds up the offsets from the unit to every true cell and turns the summed vector into a
		/// facing. Example: unit at (2,2) with cells (3,2) and (4,2) gives dx=3, dy=0. An empty or
		/// symmetric area passes (0,0).
		/// </summary>
		private EUnitDirection GetSkillDirectionByTargetArea(Unit unit, GridMap<bool> targetArea)
		{
			int dx = 0;
			int dy = 0;
			int x = unit.x;
			int y = unit.y;
			for (int i = 0; i < targetArea.h; i++)
			{
				for (int j = 0; j < targetArea.w; j++)
				{
					if (targetArea.get(j, i))
					{
						dx += j - x;
						dy += i - y;
					}
				}
			}
			return BattleCore.UnitDirectionFromVector(unit, dx, dy);
		}
		/// <summary>
		/// Binds the current ability to the skill window's object and refreshes the list for the
		/// current unit before the selection state starts.
		/// </summary>
		private void GotoSkillSelect()
		{
			UnitAbilitySkillList skillWindow = this.mBattleUI.SkillWindow;
			if (skillWindow != null)
			{
				DataSource.Bind<AbilityData>(skillWindow.gameObject, this.UIParam_CurrentAbility);
				skillWindow.Refresh(this.mBattle.CurrentUnit);
			}
			this.mBattleUI.OnSkillSelectStart();
			this.GotoState_WaitSignal<SceneBattle.State_SelectSkillV2>();
		}
		/// <summary>
		/// Accept handler for skill targeting, gated by ApplyUnitMovement(false) like the item
		/// path.
		/// </summary>
		private void OnSelectSkillTarget(int x, int y, SkillData skill,bool bUnitLockTarget)
		{
			if (this.ApplyUnitMovement(false))
			{
				this.HideAllHPGauges();
				this.HideAllUnitOwnerIndex();
				// In multiplay the command is sent along with mSelectedTarget and the cell, and
				// the skill is then used locally as well.
				if (Battle.IsMultiPlay)
				{
					this.SendInputEntryBattle(EBattleCommand.Skill, this.Battle.CurrentUnit, this.mSelectedTarget, skill, null, x, y, bUnitLockTarget);
				}
				this.mBattle.UseSkill(this.mBattle.CurrentUnit, x, y, skill, bUnitLockTarget);
				this.GotoState_WaitSignal<SceneBattle.State_WaitForLog>();
			}
		}
		/// <summary>
		/// Canvas of the touch area built by InitTouchArea; null until that has run.
		/// </summary>
		private Canvas OverlayCanvas
		{
			get
			{
				return (this.mTouchController != null) ? this.mTouchController.GetComponent<Canvas>() : null;
			}
		}
		private void ShowAllHPGauges()
		{
			this.ShowPlayerHPGauges();
			this.ShowEnemyHPGauges();
		}
		/// <summary>
		/// True while any unit controller's HP gauge is still changing.
		/// </summary>
		private bool IsHPGaugeChanging
		{
			get
			{
				for (int i = 0; i < this.mTacticsUnits.Count; i++)
				{
					if (this.mTacticsUnits[i].IsHPGaugeChanging)
					{
						return true;
					}
				}
				return false;
			}
		}
		private void HideAllHPGauges()
		{
			for (int i = 0; i < this.mTacticsUnits.Count; i++)
			{
				this.mTacticsUnits[i].ShowHPGauge(false);
			}
		}
		private void HideAllUnitOwnerIndex()
		{
			for (int i = 0; i < this.mTacticsUnits.Count; i++)
			{
				this.mTacticsUnits[i].ShowOwnerIndexUI(false);
			}
		}
		/// <summary>
		/// Only Player-side units; units on other sides are not shown by ShowAllHPGauges.
		/// </summary>
		private void ShowPlayerHPGauges()
		{
			for (int i = 0; i < this.mTacticsUnits.Count; i++)
			{
				if (this.mTacticsUnits[i].Unit.Side == EUnitSide.Player)
				{
					this.mTacticsUnits[i].ShowHPGauge(true);
				}
			}
		}
		/// <summary>
		/// Only Enemy-side units.
		/// </summary>
		private void ShowEnemyHPGauges()
		{
			for (int i = 0; i < this.mTacticsUnits.Count; i++)
			{
				if (this.mTacticsUnits[i].Unit.Side == EUnitSide.Enemy)
				{
					this.mTacticsUnits[i].ShowHPGauge(true);
				}
			}
		}
		/// <summary>
		/// Skipped when no UnitQueue instance exists.
		/// </summary>
		private void RefreshUnitStatus(Unit unit)
		{
			if (UnitQueue.Instance != null)
			{
				UnitQueue.Instance.Refresh(unit);
			}
		}
		/// <summary>
		/// Bilinear height at world (x, z), where y is the z coordinate. Cell centres sit at n+0.5,
		/// and x0/x1, z0/z1 are the centres around the point. Example: x=3.2 gives x0=2.5, x1=3.5,
		/// tx=0.7. On an exact centre, floor and ceil agree, so both samples match and tx is 0.
		/// </summary>
		private float CalcHeight(float x, float y)
		{
			float rayHeight = 100f;
			float x0 = Mathf.Floor(x - 0.5f) + 0.5f;
			float z0 = Mathf.Floor(y - 0.5f) + 0.5f;
			float x1 = Mathf.Ceil(x - 0.5f) + 0.5f;
			float z1 = Mathf.Ceil(y - 0.5f) + 0.5f;
			float height00 = 0f;
			float height10 = 0f;
			float height01 = 0f;
			float height11 = 0f;
			RaycastHit raycastHit;
			// Rays start at height 100 and point straight down; a sample whose ray hits nothing
			// stays 0.
			if (Physics.Raycast(new Vector3(x0, rayHeight, z0), -Vector3.up, out raycastHit))
			{
				height00 = raycastHit.point.y;
			}
			if (Physics.Raycast(new Vector3(x1, rayHeight, z0), -Vector3.up, out raycastHit))
			{
				height10 = raycastHit.point.y;
			}
			if (Physics.Raycast(new Vector3(x0, rayHeight, z1), -Vector3.up, out raycastHit))
			{
				height01 = raycastHit.point.y;
			}
			if (Physics.Raycast(new Vector3(x1, rayHeight, z1), -Vector3.up, out raycastHit))
			{
				height11 = raycastHit.point.y;
			}
			float tx = x - x0;
			float tz = y - z0;
			return Mathf.Lerp(Mathf.Lerp(height00, height10, tx), Mathf.Lerp(height01, height11, tx), tz);
		}
		/// <summary>
		/// Raycasts from the main camera and picks the cell whose centre (j+0.5, stored height,
		/// i+0.5) lies nearest the hit point in 3D. Scans all w×h cells. Returns (-1,-1) when the
		/// ray hits nothing.
		/// </summary>
		private IntVector2 CalcClickedGrid(Vector2 screenPosition)
		{
			Ray ray = Camera.main.ScreenPointToRay(screenPosition);
			RaycastHit raycastHit;
			IntVector2 result = new IntVector2(-1, -1);
			if (Physics.Raycast(ray, out raycastHit))
			{
				float minDistance = float.MaxValue;
				for (int i = 0; i < this.mHeightMap.h; i++)
				{
					for (int j = 0; j < this.mHeightMap.w; j++)
					{
						Vector3 point = raycastHit.point - new Vector3((float)j + 0.5f, this.mHeightMap.get(j, i), (float)i + 0.5f);
						float magnitude = point.magnitude;
						if (magnitude < minDistance)
						{
							result.x = j;
							result.y = i;
							minDistance = magnitude;
						}
					}
				}
			}
			return result;
		}
		/// <summary>
		/// The grid, unit and screen handlers are independent, so one click may fire all three, in
		/// that order.
		/// </summary>
		private void OnClickBackground(Vector2 screenPosition)
		{
			if (this.mOnGridClick != null)
			{
				IntVector2 coord = this.CalcClickedGrid(screenPosition);
				Grid grid = this.mBattle.CurrentMap[coord.x, coord.y];
				if (coord.x != -1 && coord.y != -1 && grid != null)
				{
					this.mOnGridClick(grid);
				}
			}
			if (this.mOnUnitClick != null)
			{
				float minDistance = float.MaxValue;
				TacticsUnitController tacticsUnitController = null;
				Vector3 offset = Vector3.up * 0.5f;
				Camera mainCamera = Camera.main;
				// A unit counts as clicked only within a fifth of the screen height of the point
				// half a unit above it; the nearest wins. Example: 1080 px tall gives 216 px,
				// using integer division.
				float maxDistance = (float)(Screen.height / 5);
				for (int i = 0; i < this.mTacticsUnits.Count; i++)
				{
					Vector3 screenPoint = mainCamera.WorldToScreenPoint(this.mTacticsUnits[i].transform.position + offset);
					float magnitude = ((Vector2)screenPoint - screenPosition).magnitude;
					if (magnitude < minDistance && magnitude <= maxDistance)
					{
						tacticsUnitController = this.mTacticsUnits[i];
						minDistance = magnitude;
					}
				}
				if (tacticsUnitController != null)
				{
					this.mOnUnitClick(tacticsUnitController);
				}
			}
			if (this.mOnScreenClick != null)
			{
				this.mOnScreenClick(screenPosition);
			}
		}
		/// <summary>
		/// Casts through object so the untyped Instantiate result converts to T; the cast throws if
		/// the clone is not a T.
		/// </summary>
		private T InstantiateSafe<T>(UnityEngine.Object obj) where T : UnityEngine.Object
		{
			return (T)((object)UnityEngine.Object.Instantiate(obj));
		}
		/// <summary>
		/// Sums the three load parts and halves the total. Example: UI 1, scene 0.5, animation 0
		/// gives 0.75.
		/// </summary>
		private void UpdateLoadProgress()
		{
			float progress = this.mLoadProgress_UI + this.mLoadProgress_Scene + this.mLoadProgress_Animation;
			ProgressWindow.SetLoadProgress(progress * 0.5f);
		}
		/// <summary>
		/// Coroutine that loads QuestAssets, reporting progress each frame until done. It then
		/// copies the templates into fields, creating live instances only for the name plate,
		/// blocked marker, gem particles, UI, scene root and target window.
		/// </summary>
		private IEnumerator LoadUIAsync()
		{
			LoadRequest loadReq = AssetManager.LoadAsync("UI/QuestAssets", typeof(QuestAssets));
			while (!loadReq.isDone)
			{
				yield return new WaitForEndOfFrame();
				this.mLoadProgress_UI = loadReq.progress;
				this.UpdateLoadProgress();
			}
			QuestAssets assets = (QuestAssets)loadReq.asset;
			this.mRenkeiAuraEffect = assets.RenkeiAura;
			this.mRenkeiAssistEffect = assets.RenkeiAssist;
			this.mRenkeiChargeEffect = assets.RenkeiCharge;
			this.mRenkeiHitEffect = assets.RenkeiHit;
			this.mDamageTemplate = assets.DamagePopup;
			this.mHpHealTemplate = assets.HealPopup;
			this.mMpHealTemplate = assets.MpHealPopup;
			this.mGuardPopup = assets.GuardPopup;
			this.mAbsorbPopup = assets.AbsorbPopup;
			this.mCriticalPopup = assets.CriticalPopup;
			this.mBackstabPopup = assets.BackstabPopup;
			this.mMissPopup = assets.MissPopup;
			this.mPerfectAvoidPopup = assets.PerfectAvoidPopup;
			this.mWeakPopup = assets.WeakPopup;
			this.mResistPopup = assets.ResistPopup;
			this.mParamChangeEffectTemplate = assets.ParamChangeEffect;
			this.mConditionChangeEffectTemplate = assets.ConditionChangeEffect;
			this.mSummonUnitEffect = assets.SummonEffect;
			this.mJumpSpotEffectTemplate = assets.JumpSpotEffect;
			this.mAutoHealEffectTemplate = assets.AutoHealEffect;
			this.mDrainHpEffectTemplate = assets.DrainHpEffectTemplate;
			this.mDrainMpEffectTemplate = assets.DrainMpEffectTemplate;
			this.mSkillNamePlate = UnityEngine.Object.Instantiate<SkillNamePlate>(assets.SkillNamePlate);
			this.mBlockedGridMarker = this.InstantiateSafe<GameObject>(assets.GridBlocked);
			// The blocked-grid marker starts with its graphics off.
			GameUtility.ToggleGraphic(this.mBlockedGridMarker, false);
			// Each pre-sized slot gets its own inactive particle, parented to the scene, with
			// Prefab recording its source.
			for (int i = 0; i < this.mGemDrainEffect_Front.Length; i++)
			{
				this.mGemDrainEffect_Front[i] = UnityEngine.Object.Instantiate<GemParticle>(assets.GemDrainEffect_Front);
				this.mGemDrainEffect_Front[i].Prefab = assets.GemDrainEffect_Front;
				this.mGemDrainEffect_Front[i].gameObject.SetActive(false);
				this.mGemDrainEffect_Front[i].transform.SetParent(base.transform, false);
			}
			for (int j = 0; j < this.mGemDrainEffect_Side.Length; j++)
			{
				this.mGemDrainEffect_Side[j] = UnityEngine.Object.Instantiate<GemParticle>(assets.GemDrainEffect_Side);
				this.mGemDrainEffect_Side[j].Prefab = assets.GemDrainEffect_Side;
				this.mGemDrainEffect_Side[j].gameObject.SetActive(false);
				this.mGemDrainEffect_Side[j].transform.SetParent(base.transform, false);
			}
			for (int k = 0; k < this.mGemDrainEffect_Back.Length; k++)
			{
				this.mGemDrainEffect_Back[k] = UnityEngine.Object.Instantiate<GemParticle>(assets.GemDrainEffect_Back);
				this.mGemDrainEffect_Back[k].Prefab = assets.GemDrainEffect_Back;
				this.mGemDrainEffect_Back[k].gameObject.SetActive(false);
				this.mGemDrainEffect_Back[k].transform.SetParent(base.transform, false);
			}
			this.mGemDrainHitEffect = assets.GemDrainHitEffect;
			this.mTreasureDropTemplate = assets.DropItemEffect;
			this.mTreasureGoldTemplate = assets.DropGoldEffect;
			this.mTreasureBoxTemplate = assets.TreasureBox;
			this.mMapAddGemEffectTemplate = assets.GemEffect;
			this.UnitCursor = assets.UnitCursor;
			this.TargetMarkerTemplate = assets.TargetMarker;
			this.DirectionArrowTemplate = assets.DirectionArrow;
			this.GaugeOverlayTemplate = assets.PlayerHPGauge;
			this.EnemyGaugeOverlayTemplate = assets.EnemyHPGauge;
			// Bad-status effects finish loading before the battle UI is instantiated.
			yield return base.StartCoroutine(BadStatusEffects.LoadEffects(assets));
			this.mBattleUI = UnityEngine.Object.Instantiate<GameObject>(assets.UI).GetComponent<FlowNode_BattleUI>();
			// Multiplay adds the owner-index effect and the multiplayer battle UI, waiting on each
			// load only if it has not already finished.
			if (PunMonoSingleton<MyPhoton>.Instance.IsMultiPlay)
			{
				LoadRequest reqOwnerIndex = GameUtility.LoadResourceAsyncChecked<GameObject>("Effects/UnitOwnerIndex");
				if (!reqOwnerIndex.isDone)
				{
					yield return reqOwnerIndex.StartCoroutine();
				}
				this.mUnitOwnerIndex = UnityEngine.Object.Instantiate<GameObject>(reqOwnerIndex.asset as GameObject);
				LoadRequest req = GameUtility.LoadResourceAsyncChecked<GameObject>("UI/BattleUI_MultiPlay");
				if (!req.isDone)
				{
					yield return req.StartCoroutine();
				}
				this.mBattleUI_MultiPlay = UnityEngine.Object.Instantiate<GameObject>(req.asset as GameObject).GetComponent<FlowNode_BattleUI_MultiPlay>();
			}
			// The scene root starts inactive and is also kept as the default scene, which
			// DestroyUI destroys.
			if (assets.BattleScene != null)
			{
				this.mBattleSceneRoot = UnityEngine.Object.Instantiate<BattleSceneSettings>(assets.BattleScene);
				this.mBattleSceneRoot.gameObject.SetActive(false);
				this.mDefaultBattleScene = this.mBattleSceneRoot;
			}
			// Must run before the blocked-grid marker is parented, since that needs
			// mTouchController.
			this.InitTouchArea();
			// Marker type index 0 uses the target marker template.
			this.mUnitMarkerTemplates[0] = this.TargetMarkerTemplate;
			if (this.mBlockedGridMarker != null)
			{
				this.mBlockedGridMarker.transform.SetParent(this.mTouchController.transform, false);
			}
			if (assets.Prefab_SkillTargetWindow != null)
			{
				this.mSkillTargetWindow = UnityEngine.Object.Instantiate<SkillTargetWindow>(assets.Prefab_SkillTargetWindow);
			}
			// Finishing the load starts the quest.
			this.GotoQuestStart();
			yield break;
		}
		/// <summary>
		/// Builds a screen-space overlay canvas with priority 0 whose TouchController sends clicks
		/// to OnClickBackground and drags to OnDrag and OnDragEnd.
		/// </summary>
		private void InitTouchArea()
		{
			GameObject touchArea = new GameObject("TouchArea", new Type[]
			{
				typeof(Canvas),
				typeof(GraphicRaycaster),
				typeof(CanvasStack),
				typeof(NullGraphic),
				typeof(TouchController),
				typeof(SRPG_CanvasScaler)
			});
			this.mTouchController = touchArea.GetComponent<TouchController>();
			// OnClick is assigned, replacing any handler, while drag handlers are added. DestroyUI
			// removes only the drag handlers.
			this.mTouchController.OnClick = new TouchController.ClickEvent(this.OnClickBackground);
			this.mTouchController.OnDragDelegate += new TouchController.DragEvent(this.OnDrag);
			this.mTouchController.OnDragEndDelegate += new TouchController.DragEvent(this.OnDragEnd);
			Canvas canvas = touchArea.GetComponent<Canvas>();
			canvas.renderMode = RenderMode.ScreenSpaceOverlay;
			touchArea.GetComponent<CanvasStack>().Priority = 0;
		}
		/// <summary>
		/// Tears down what LoadUIAsync created. mBattleSceneRoot is only cleared, since the default
		/// scene it pointed to is destroyed through mDefaultBattleScene.
		/// </summary>
		private void DestroyUI()
		{
			BadStatusEffects.UnloadEffects();
			GameUtility.DestroyGameObject(this.mSkillTargetWindow);
			this.mSkillTargetWindow = null;
			if (this.mTouchController != null)
			{
				this.mTouchController.OnDragDelegate -= new TouchController.DragEvent(this.OnDrag);
				this.mTouchController.OnDragEndDelegate -= new TouchController.DragEvent(this.OnDragEnd);
			}
			GameUtility.DestroyGameObject(this.mBattleUI);
			this.mBattleUI = null;
			this.mBattleSceneRoot = null;
			if (this.mDefaultBattleScene != null)
			{
				GameUtility.DestroyGameObject(this.mDefaultBattleScene);
				this.mDefaultBattleScene = null;
			}
			for (int i = 0; i < this.mBattleScenes.Count; i++)
			{
				GameUtility.DestroyGameObject(this.mBattleScenes[i]);
			}
			this.mBattleScenes.Clear();
			if (this.mUnitMarkers != null)
			{
				for (int j = 0; j < this.mUnitMarkers.Length; j++)
				{
					GameUtility.DestroyGameObjects(this.mUnitMarkers[j]);
				}
			}
		}
		/// <summary>
		/// Hidden markers are unparented and moved to LayerHidden but stay active unless deactivate
		/// is true.
		/// </summary>
		private void HideUnitMarkers(bool deactivate = false)
		{
			for (int i = this.mUnitMarkers.Length - 1; i >= 0; i--)
			{
				this.HideUnitMarkers((SceneBattle.UnitMarkerTypes)i);
			}
			if (deactivate)
			{
				this.DeactivateUnusedUnitMarkers();
			}
		}
		/// <summary>
		/// Being on LayerHidden marks a pooled marker as free; ShowUnitMarker looks for that.
		/// </summary>
		private void HideUnitMarkers(SceneBattle.UnitMarkerTypes markerType)
		{
			int markerIndex = (int)markerType;
			for (int i = this.mUnitMarkers[markerIndex].Count - 1; i >= 0; i--)
			{
				this.mUnitMarkers[markerIndex][i].transform.SetParent(null, false);
				GameUtility.SetLayer(this.mUnitMarkers[markerIndex][i], GameUtility.LayerHidden, true);
			}
		}
		/// <summary>
		/// Hides only the markers of any type currently parented to this unit's controller.
		/// </summary>
		private void HideUnitMarkers(Unit unit)
		{
			TacticsUnitController tacticsUnitController = this.FindUnitController(unit);
			if (tacticsUnitController == null)
			{
				return;
			}
			Transform transform = tacticsUnitController.transform;
			for (int i = this.mUnitMarkers.Length - 1; i >= 0; i--)
			{
				for (int j = this.mUnitMarkers[i].Count - 1; j >= 0; j--)
				{
					if (this.mUnitMarkers[i][j].transform.parent == transform)
					{
						GameUtility.SetLayer(this.mUnitMarkers[i][j], GameUtility.LayerHidden, true);
						this.mUnitMarkers[i][j].transform.SetParent(null, false);
					}
				}
			}
		}
		private void ShowUnitMarker(List<Unit> units, SceneBattle.UnitMarkerTypes markerType)
		{
			for (int i = units.Count - 1; i >= 0; i--)
			{
				this.ShowUnitMarker(units[i], markerType);
			}
		}
		/// <summary>
		/// Returns early when a visible marker of this type is already on the unit. Otherwise it
		/// reuses a free hidden one, or instantiates a new one two units above the unit and adds it
		/// to the pool.
		/// </summary>
		private void ShowUnitMarker(Unit unit, SceneBattle.UnitMarkerTypes markerType)
		{
			TacticsUnitController tacticsUnitController = this.FindUnitController(unit);
			if (tacticsUnitController == null)
			{
				return;
			}
			Transform transform = tacticsUnitController.transform;
			List<GameObject> markers = this.mUnitMarkers[(int)markerType];
			for (int i = markers.Count - 1; i >= 0; i--)
			{
				if (markers[i].layer != GameUtility.LayerHidden && markers[i].transform.parent == transform)
				{
					return;
				}
			}
			for (int j = markers.Count - 1; j >= 0; j--)
			{
				if (markers[j].layer == GameUtility.LayerHidden)
				{
					markers[j].transform.SetParent(transform, false);
					GameUtility.SetLayer(markers[j], GameUtility.LayerUI, true);
					markers[j].SetActive(true);
					return;
				}
			}
			GameObject marker = UnityEngine.Object.Instantiate(this.mUnitMarkerTemplates[(int)markerType], Vector3.zero, Quaternion.identity) as GameObject;
			marker.transform.SetParent(tacticsUnitController.transform, false);
			marker.transform.localPosition = Vector3.up * 2f;
			GameUtility.SetLayer(marker, GameUtility.LayerUI, true);
			markers.Add(marker);
		}
		/// <summary>
		/// Markers stay active when hidden so they can be reused; this turns off the free ones.
		/// </summary>
		private void DeactivateUnusedUnitMarkers()
		{
			for (int i = 0; i < this.mUnitMarkers.Length; i++)
			{
				for (int j = 0; j < this.mUnitMarkers[i].Count; j++)
				{
					if (this.mUnitMarkers[i][j].layer == GameUtility.LayerHidden)
					{
						this.mUnitMarkers[i][j].SetActive(false);
					}
				}
			}
		}
		/// <summary>
		/// Resets all enemy markers, then marks each living enemy.
		/// </summary>
		private void ShowEnemyUnitMarkers()
		{
			this.HideUnitMarkers(SceneBattle.UnitMarkerTypes.Enemy);
			for (int i = 0; i < this.mTacticsUnits.Count; i++)
			{
				Unit unit = this.mTacticsUnits[i].Unit;
				if (unit.Side == EUnitSide.Enemy && !unit.IsDead)
				{
					this.ShowUnitMarker(unit, SceneBattle.UnitMarkerTypes.Enemy);
				}
			}
		}
		public void PopupDamageNumber(Vector3 position, int number)
		{
			this.PopupNumber(position, number, Color.white, this.mDamageTemplate);
		}
		public void PopupHpHealNumber(Vector3 position, int number)
		{
			this.PopupNumber(position, number, Color.white, this.mHpHealTemplate);
		}
		public void PopupMpHealNumber(Vector3 position, int number)
		{
			this.PopupNumber(position, number, Color.white, this.mMpHealTemplate);
		}
		/// <summary>
		/// A missing template logs an error and shows nothing.
		/// </summary>
		public void PopupNumber(Vector3 position, int number, Color color, DamagePopup popup)
		{
			if (popup == null)
			{
				Debug.LogError("mDamageTemplate == null");
				return;
			}
			DamagePopup damagePopup = UnityEngine.Object.Instantiate<DamagePopup>(popup);
			damagePopup.Value = number;
			damagePopup.DigitColor = color;
			this.Popup2D(damagePopup.gameObject, position, 1, 0f);
		}
		/// <summary>
		/// These checks let callers test whether the loaded assets include each popup before asking
		/// for it.
		/// </summary>
		public bool HasMissPopup
		{
			get
			{
				return this.mMissPopup != null;
			}
		}
		public bool HasPerfectAvoidPopup
		{
			get
			{
				return this.mPerfectAvoidPopup != null;
			}
		}
		public bool HasGuardPopup
		{
			get
			{
				return this.mGuardPopup != null;
			}
		}
		public bool HasAbsorbPopup
		{
			get
			{
				return this.mAbsorbPopup != null;
			}
		}
		public bool HasCriticalPopup
		{
			get
			{
				return this.mCriticalPopup != null;
			}
		}
		public bool HasBackstabPopup
		{
			get
			{
				return this.mBackstabPopup != null;
			}
		}
		public bool HasWeakPopup
		{
			get
			{
				return this.mWeakPopup != null;
			}
		}
		public bool HasResistPopup
		{
			get
			{
				return this.mResistPopup != null;
			}
		}
		/// <summary>
		/// Shows nothing when the template is missing.
		/// </summary>
		public void PopupMiss(Vector3 position, float yOffset = 0f)
		{
			if (this.mMissPopup != null)
			{
				this.Popup2D(UnityEngine.Object.Instantiate<GameObject>(this.mMissPopup), position, 0, yOffset);
			}
		}
		public void PopupPefectAvoid(Vector3 position, float yOffset = 0f)
		{
			if (this.mPerfectAvoidPopup != null)
			{
				this.Popup2D(UnityEngine.Object.Instantiate<GameObject>(this.mPerfectAvoidPopup), position, 0, yOffset);
			}
		}
	}
}
