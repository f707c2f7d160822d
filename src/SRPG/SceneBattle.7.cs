/*
 * Runs the target-selection and facing-direction steps of a unit's turn in the battle scene. The
 * target state reacts to clicks, drags and camera moves: focusing a grid or unit asks the battle
 * core for a command result. It uses that result to fill HP-change previews on unit controllers
 * and on the TargetMain, TargetSub and TargetObjectSub windows, and to set UIParam_TargetValid.
 * That flag gates the yes button and the accept path, which casts the stored OnAccept delegate to
 * the item or skill signature and calls it with mTargetPosition. The direction state waits for the
 * unit's step to finish, spawns four arrows, takes a facing from touch drag or auto battle, and
 * restores the cancel button and scene callbacks in End.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using GR;

namespace SRPG
{
	public partial class SceneBattle : Scene
	{
		private partial class State_SelectTargetV2 : State<SceneBattle>
		{
			/// <summary>
			/// Every unit's HP preview is reset to its visible HP first, whatever the answer. On
			/// yes, nothing more happens unless the last focus set UIParam_TargetValid: item
			/// targets are accepted at once, and skill targets may be routed through
			/// StartTargetKakunin. On no, OnCancel runs. OnVersusEnd is called on every path.
			/// </summary>
			private void OnYesNoSelect(bool yes)
			{
				// Hide HP Yosou
				for (int i = 0; i < this.self.mTacticsUnits.Count; i++)
				{
					this.self.mTacticsUnits[i].SetHPGaugeMode(TacticsUnitController.HPGaugeModes.Normal, null, null);
					this.self.mTacticsUnits[i].SetHPChangeYosou(this.self.mTacticsUnits[i].VisibleHPValue);
				}

				if (yes)
				{
					if (this.self.UIParam_TargetValid)
					{
						if (this.self.mTargetSelectorParam.Item != null)
						{
							this.self.mBattleUI.OnTargetSelectEnd();
							// OnAccept is stored untyped. This cast needs the item path to have
							// registered a SelectTargetPositionWithItem delegate; a delegate of
							// another type throws InvalidCastException here.
							var OnAccept = (SelectTargetPositionWithItem)this.self.mTargetSelectorParam.OnAccept;
							OnAccept(this.mTargetPosition.x, this.mTargetPosition.y, this.self.mTargetSelectorParam.Item);
							HideTargetWindows();
						}
						else
						{
							var unit = this.self.Battle.CurrentUnit;
							var shouldDecluscRawPosition = false;
							// For Changing skills, the flag records whether the unit's stored grid
							// coordinates equal the grid under its controller's center at the
							// moment of acceptance.
							if (this.self.mTargetSelectorParam.Skill.EffectType == SkillEffectTypes.Changing)
							{
								var controller = this.self.FindUnitController(unit);
								var pos = this.self.CalcCoord(controller.CenterPosition);

								if (unit.x == pos.x && unit.y == pos.y)
								{
									shouldDecluscRawPosition = true;
								}
							}

							// When a confirmation is needed, the accept is deferred to
							// OnSelectTargetMode, which the window calls later. The target windows
							// stay open until then.
							if (this.NeedsTargetKakunin())
							{
								this.StartTargetKakunin();
							}
							else
							{
								this.self.mBattleUI.OnTargetSelectEnd();
								var OnAccept = (SelectTargetPositionWithSkill)this.self.mTargetSelectorParam.OnAccept;
								// The direct path passes false as the last argument, the same
								// value OnSelectTargetMode passes when the grid option is chosen.
								OnAccept(this.mTargetPosition.x, this.mTargetPosition.y, this.self.mTargetSelectorParam.Skill, false);
								HideTargetWindows();
							}

							// This runs after the accept or confirmation has been started, so the
							// start coordinates are overwritten with whatever unit.x and unit.y
							// hold at that point.
							if (shouldDecluscRawPosition)
							{
								this.self.mCurrentUnitStartX = unit.x;
								this.self.mCurrentUnitStartY = unit.y;
							}

							// Uses mTargetAreaGridMap as HilitArea last built it. It runs on both
							// the direct and the deferred path, so on the deferred path it is set
							// before the player confirms.
							this.self.mSkillDirectionByKouka = this.self.GetSkillDirectionByTargetArea(this.self.Battle.CurrentUnit, this.mTargetAreaGridMap);
						}
					}
				}
				else
				{
					this.self.mBattleUI.OnTargetSelectEnd();
					this.self.mTargetSelectorParam.OnCancel();
					HideTargetWindows();
				}

				this.self.mBattleUI.OnVersusEnd();
			}

			/// <summary>
			/// Closes whichever of the three target windows exist; a null window is skipped.
			/// </summary>
			private void HideTargetWindows()
			{
				if (this.self.mBattleUI.TargetMain != null)
				{
					this.self.mBattleUI.TargetMain.Close();
				}

				if (this.self.mBattleUI.TargetSub != null)
				{
					this.self.mBattleUI.TargetSub.Close();
				}

				if( this.self.mBattleUI.TargetObjectSub != null )
				{
					this.self.mBattleUI.TargetObjectSub.Close();
				}
			}

			/// <summary>
			/// The callbacks are reassigned before each Show, so the shared window reports back to
			/// this state instance.
			/// </summary>
			private void StartTargetKakunin()
			{
				this.self.mSkillTargetWindow.OnCancel = OnCancelTarget;
				this.self.mSkillTargetWindow.OnTargetSelect = OnSelectTargetMode;
				this.self.mSkillTargetWindow.Show();
			}

			/// <summary>
			/// Only the window is hidden. mTargetPosition and the target windows are left as they
			/// were, although OnYesNoSelect has already cleared the HP previews.
			/// </summary>
			private void OnCancelTarget()
			{
				this.self.mSkillTargetWindow.Hide();
			}

			/// <summary>
			/// The window's grid choice is inverted into the last OnAccept argument: choosing the
			/// grid passes false and choosing the unit passes true.
			/// </summary>
			private void OnSelectTargetMode(bool targetIsGrid)
			{
				this.self.mSkillTargetWindow.Hide();

				this.self.mBattleUI.OnTargetSelectEnd();
				var OnAccept = (SelectTargetPositionWithSkill)this.self.mTargetSelectorParam.OnAccept;
				OnAccept(this.mTargetPosition.x, this.mTargetPosition.y, this.self.mTargetSelectorParam.Skill, !targetIsGrid);
				HideTargetWindows();
			}

			/// <summary>
			/// Cancels like the no answer and also resets the camera distance and ends map view.
			/// Unlike OnYesNoSelect, it does not call OnVersusEnd.
			/// </summary>
			private void OnMapExitSelect()
			{
				// Hide HP Yosou
				for (int i = 0; i < this.self.mTacticsUnits.Count; i++)
				{
					this.self.mTacticsUnits[i].SetHPGaugeMode(TacticsUnitController.HPGaugeModes.Normal, null, null);
					this.self.mTacticsUnits[i].SetHPChangeYosou(this.self.mTacticsUnits[i].VisibleHPValue);
				}

				this.self.mBattleUI.OnTargetSelectEnd();
				this.self.mTargetSelectorParam.OnCancel();

				if (this.self.mBattleUI.TargetMain != null)
				{
					this.self.mBattleUI.TargetMain.Close();
				}

				if (this.self.mBattleUI.TargetSub != null)
				{
					this.self.mBattleUI.TargetSub.Close();
				}

				if( this.self.mBattleUI.TargetObjectSub != null )
				{
					this.self.mBattleUI.TargetObjectSub.Close();
				}

				this.self.InterpCameraDistance(GameSettings.Instance.GameCamera_DefaultDistance);
				this.self.mBattleUI.OnMapViewEnd();
			}

			/// <summary>
			/// With no skill it returns early and leaves the previous mTargetAreaGridMap in place.
			/// Otherwise the scope is built from the grid under the caster's controller center, not
			/// from unit.x/y, toward the point (fx, fy), and is drawn on grid layer 2.
			/// </summary>
			private void HilitArea(int fx, int fy)
			{
				if (this.self.mTargetSelectorParam.Skill == null)
				{
					return;
				}

				var unit = this.self.Battle.CurrentUnit;
				var controller = this.self.FindUnitController(unit);
				var pos = this.self.CalcCoord(controller.CenterPosition);
				this.mTargetAreaGridMap = this.self.Battle.CreateScopeGridMap(this.self.Battle.CurrentUnit, pos.x, pos.y, fx, fy, this.self.mTargetSelectorParam.Skill);
				this.self.mTacticsSceneRoot.ShowGridLayer(2, this.mTargetAreaGridMap, GameSettings.Instance.Colors.AttackArea2, false);
			}

			/// <summary>
			/// With showOnly true, no map is rebuilt and the existing mTargetAreaGridMap is redrawn
			/// on layer 1. Otherwise it becomes the attacker's normal-attack select map, taken from
			/// its displayed grid.
			/// </summary>
			private void HilitNormalAttack(Unit Attacker, bool showOnly = false)
			{
				if (!showOnly)
				{
					var skill = Attacker.GetAttackSkill();
					var controller = this.self.FindUnitController(Attacker);
					var pos = this.self.CalcCoord(controller.CenterPosition);
					this.mTargetAreaGridMap = this.self.Battle.CreateSelectGridMap(Attacker, pos.x, pos.y, skill);
				}

				this.self.mTacticsSceneRoot.ShowGridLayer(1, this.mTargetAreaGridMap, GameSettings.Instance.Colors.AttackArea, true);
			}

			private void OnClickGrid(Grid grid)
			{
				this.self.InterpCameraTarget(this.self.CalcGridCenter(grid));
				this.OnFocusGrid(grid);
			}

			/// <summary>
			/// Setting mFocusedUnit here lets ShiftTarget find the current position in mTargets on
			/// the next drag step.
			/// </summary>
			private void OnClickUnit(TacticsUnitController controller)
			{
				this.self.InterpCameraTarget(controller);
				this.self.mFocusedUnit = controller;
				this.OnFocus(controller);
			}

			/// <summary>
			/// The caster's stored x/y is swapped for the grid under its controller so that the
			/// scope and command result are simulated from where it is drawn. The swap is undone at
			/// the end of the method. A unit on the grid is handed to OnFocus. An all-effect skill
			/// on an empty grid focuses the caster. Any other grid gets an empty-grid preview.
			/// </summary>
			private void OnFocusGrid(Grid grid)
			{
				var unit = this.self.Battle.CurrentUnit;
				var controller = this.self.FindUnitController(unit);

				// Actual coordinates of the user will be used for simulation
				// Save the original position
				IntVector2 rawPos;
				rawPos.x = unit.x;
				rawPos.y = unit.y;
				var unitPos = this.self.CalcCoord(controller.CenterPosition);
				unit.x = unitPos.x;
				unit.y = unitPos.y;

				// Highlight area
				this.HilitArea(grid.x, grid.y);

				var controllerOnGrid = this.self.Battle.FindUnitAtGrid(grid);
				if (controllerOnGrid != null)
				{
					var targettedController = this.self.FindUnitController(controllerOnGrid);
					if (targettedController != null)
					{
						this.self.mFocusedUnit = targettedController;
						this.OnFocus(targettedController);
					}
				}
				else if (this.self.mTargetSelectorParam.Skill != null && this.self.mTargetSelectorParam.Skill.IsAllEffect())
				{
					if (controller != null)
					{
						this.self.mFocusedUnit = controller;
						this.OnFocus(controller);
					}
				}
				else
				{
					// Validity is cleared before the preview. It is set again below only if the
					// command result lists targets, or if the skill is a cast skill.
					this.mSelectedTarget = null;
					this.self.UIParam_TargetValid = false;

					// Hide HP Yosou
					for (int i = 0; i < this.self.mTacticsUnits.Count; i++)
					{
						this.self.mTacticsUnits[i].SetHPGaugeMode(TacticsUnitController.HPGaugeModes.Normal, null, null);
						this.self.mTacticsUnits[i].SetHPChangeYosou(this.self.mTacticsUnits[i].VisibleHPValue);
					}

					var skill = this.self.mTargetSelectorParam.Skill;
					Unit gimmick = null;
					if (skill != null)
					{
						// Calc HP Yosou
						var hpCost = skill.GetHpCost(unit);
						controller.SetHPChangeYosou((int)unit.CurrentStatus.param.hp - hpCost);
						this.self.mBattleUI.TargetMain.SetHpGaugeParam(unit.Side, (int)unit.CurrentStatus.param.hp, (int)unit.MaximumStatus.param.hp, hpCost, 0);
						this.self.mBattleUI.TargetMain.UpdateHpGauge();

						// A command result is computed only when an accept callback exists and the
						// grid is in mTargetGrids. Otherwise validity stays false.
						if (this.self.mTargetSelectorParam.OnAccept != null && this.mTargetGrids.get(grid.x, grid.y))
						{
							var result = this.self.Battle.GetCommandResult(unit, unitPos.x, unitPos.y, grid.x, grid.y, skill);
							if (result != null && result.targets != null)
							{
								for (int i = 0; i < result.targets.Count; i++)
								{
									var target = this.self.FindUnitController(result.targets[i].unit);
									// Damaging results subtract hp_damage and others add hp_heal;
									// for example, 80 HP taking 30 previews 50. TargetSub is
									// overwritten for each target, so after the loop it shows the
									// last target's numbers.
									if (result.skill.IsDamagedSkill())
									{
										target.SetHPGaugeMode(TacticsUnitController.HPGaugeModes.Attack, skill, unit);
										target.SetHPChangeYosou((int)result.targets[i].unit.CurrentStatus.param.hp - result.targets[i].hp_damage);
										this.self.mBattleUI.TargetSub.SetHpGaugeParam(result.targets[i].unit.Side, (int)result.targets[i].unit.CurrentStatus.param.hp, (int)result.targets[i].unit.MaximumStatus.param.hp, result.targets[i].hp_damage, 0);
									}
									else
									{
										target.SetHPGaugeMode(TacticsUnitController.HPGaugeModes.Target, null, null);
										target.SetHPChangeYosou((int)result.targets[i].unit.CurrentStatus.param.hp + result.targets[i].hp_heal);
										this.self.mBattleUI.TargetSub.SetHpGaugeParam(result.targets[i].unit.Side, (int)result.targets[i].unit.CurrentStatus.param.hp, (int)result.targets[i].unit.MaximumStatus.param.hp, 0, result.targets[i].hp_heal);
									}
									this.self.mBattleUI.TargetSub.UpdateHpGauge();
									this.self.UIParam_TargetValid = true;
								}
							}

							// キャストスキルのときはunitのみで、targetsにunitを入れないが、有効対象になった扱いにしておく
							if (skill.IsCastSkill() && !this.self.UIParam_TargetValid)
							{
								this.self.UIParam_TargetValid = true;
							}
						}
					}
					else
					{
						// A gimmick is looked up only without a skill; it only decides whether
						// TargetObjectSub opens.
						gimmick = this.self.Battle.FindGimmickAtGrid(grid);
					}

					// The position is stored even when the grid is invalid; a later yes is still
					// blocked by UIParam_TargetValid.
					this.mTargetPosition.x = grid.x;
					this.mTargetPosition.y = grid.y;

					// Set button state
					this.SetYesButtonEnable(this.self.UIParam_TargetValid);
					// Without a skill TargetMain is closed. With a skill it opens, and shows no
					// action when the grid is not a valid target.
					if (this.self.mBattleUI.TargetMain != null)
					{
						if (skill == null)
						{
							this.self.mBattleUI.TargetMain.SetNoAction(this.self.Battle.CurrentUnit);
							this.self.mBattleUI.TargetMain.Close();
						}
						else
						{
							if (!this.self.UIParam_TargetValid)
							{
								this.self.mBattleUI.TargetMain.SetNoAction(this.self.Battle.CurrentUnit);
							}
							this.self.mBattleUI.TargetMain.Open();
						}
					}

					// On an empty grid TargetSub is closed in every branch; the gimmick and
					// non-gimmick cases do the same.
					if (this.self.mBattleUI.TargetSub != null)
					{
						if (skill == null)
						{
							if (gimmick != null)
							{
								this.self.mBattleUI.OnMapViewSelectGrid();
								this.self.mBattleUI.TargetSub.Close();
							}
							else
							{
								this.self.mBattleUI.OnMapViewSelectGrid();
								this.self.mBattleUI.TargetSub.Close();
							}
						}
						else
						{
							this.self.mBattleUI.TargetSub.Close();
						}
					}

					if( this.self.mBattleUI.TargetObjectSub != null )
					{
						if( skill == null )
						{
							if( gimmick != null )
							{
								this.self.mBattleUI.TargetObjectSub.SetNoAction(gimmick);
								this.self.mBattleUI.TargetObjectSub.Open();

								this.self.mBattleUI.OnMapViewSelectGrid();
							}
							else
							{
								this.self.mBattleUI.TargetObjectSub.Close();
								
								this.self.mBattleUI.OnMapViewSelectGrid();
							}
						}
						else
						{
							this.self.mBattleUI.TargetObjectSub.Close();
						}
					}

					this.self.OnGimmickUpdate();
					// UI height follows the focused grid's height here, while OnFocus uses the
					// unit instead.
					this.self.SetUiHeight(grid.height);
				}

				// Restores the coordinates saved before the simulation, so the battle data keeps
				// the unit's logical position.
				unit.x = rawPos.x;
				unit.y = rawPos.y;
			}

			private bool IsGridSelectable(int x, int y)
			{
				return this.mTargetGrids.get(x, y);
			}

			/// <summary>
			/// For the focused unit, the grid under its controller's center is tested instead of
			/// its stored x/y, because the two can differ while it is drawn elsewhere.
			/// </summary>
			private bool IsGridSelectable(Unit unit)
			{
                int x = unit.x;
                int y = unit.y;
                if (mScene.mFocusedUnit != null && mScene.mFocusedUnit.Unit != null && mScene.mFocusedUnit.Unit == unit)
                {
                    IntVector2 centerPos = mScene.CalcCoord(this.mScene.mFocusedUnit.CenterPosition);
                    x = centerPos.x;
                    y = centerPos.y;
                }

				return this.IsGridSelectable(x, y);
			}

			/// <summary>
			/// False for a null target or when no skill is selected. Otherwise the target's grid
			/// must be in mTargetGrids and the battle core must accept the target for the current
			/// unit's skill.
			/// </summary>
			private bool IsValidSkillTarget(Unit target)
			{
				if (target == null || this.self.mTargetSelectorParam.Skill == null)
				{
					return false;
				}
				return IsGridSelectable(target) && this.self.Battle.CheckSkillTarget(this.self.Battle.CurrentUnit, target, this.self.mTargetSelectorParam.Skill);
			}

			/// <summary>
			/// Resolves which controller is meant. An all-effect skill redirects to the caster. An
			/// invalid target is swapped for the first other controller on the same x/y that is a
			/// valid skill target, if one exists. Disabled gimmicks return before any state
			/// changes. It then sets markers, target position, previews and windows.
			/// </summary>
			private void OnFocus(TacticsUnitController controller)
			{
				if (controller != null)
				{
					var skill = this.self.mTargetSelectorParam.Skill;
					if (skill != null)
					{
						if (skill.IsAllEffect())
						{
							controller = this.self.FindUnitController(this.self.Battle.CurrentUnit);
						}
						else
						{
							if (!this.IsValidSkillTarget(controller.Unit))
							{
								for (int i = 0; i < this.self.mTacticsUnits.Count; i++)
								{
									if (this.self.mTacticsUnits[i] != controller
										&& this.self.mTacticsUnits[i].Unit.x == controller.Unit.x && this.self.mTacticsUnits[i].Unit.y == controller.Unit.y
										&& this.IsValidSkillTarget(this.self.mTacticsUnits[i].Unit))
									{
										controller = this.self.mTacticsUnits[i];
										break;
									}
								}
							}
						}
					}

					if (controller.Unit.IsGimmick && controller.Unit.IsDisableGimmick() )
					{
						return;
					}

					// In grid-select mode the target markers are left untouched and only the
					// previews change.
					if (!this.mSelectGrid)
					{
						if (this.mSelectedTarget != null)
						{
							this.self.HideUnitMarkers(this.mSelectedTarget.Unit);
						}
						this.self.ShowUnitMarker(controller.Unit, UnitMarkerTypes.Target);
					}

					this.mSelectedTarget = controller;
					// The target position comes from the controller's drawn center, not from the
					// unit's stored coordinates.
					IntVector2 targetPos = this.self.CalcCoord(controller.CenterPosition);
					this.mTargetPosition.x = targetPos.x;
					this.mTargetPosition.y = targetPos.y;
					this.self.mSelectedTarget = controller.Unit;

					this.self.UIParam_TargetValid = false;
					var currentUnit = this.self.Battle.CurrentUnit;
					var currentController = this.self.FindUnitController(currentUnit);
					var hpCost = skill != null ? skill.GetHpCost(currentUnit) : 0;

					// chage highlight grids
					if (skill == null)
					{
						// Without a skill, the focused unit's walkable range is shown, built from
						// its current mov.
						var movingMap = this.self.Battle.CreateMoveMap(controller.Unit, (int)controller.Unit.CurrentStatus.param.mov);
						this.self.ShowWalkableGrids(movingMap, 0);
					}

					// Calc HP Yosou for myself
					currentController.SetHPChangeYosou((int)currentUnit.CurrentStatus.param.hp - hpCost);
					this.self.mBattleUI.TargetMain.SetHpGaugeParam(currentUnit.Side, (int)currentUnit.CurrentStatus.param.hp, (int)currentUnit.MaximumStatus.param.hp, hpCost, 0);
					this.self.mBattleUI.TargetMain.UpdateHpGauge();

					// Set selected target HP
					this.self.mBattleUI.TargetSub.ResetHpGauge(this.self.mSelectedTarget.Side, (int)this.self.mSelectedTarget.CurrentStatus.param.hp, (int)this.self.mSelectedTarget.MaximumStatus.param.hp);

					// Set this in SetTargetAction to show enemy damage
					var validAttack = false;
					BattleCore.UnitResult reaction = null;

					// Set AI preview
					if (this.self.mTargetSelectorParam.Skill != null)
					{
						if (controller != null && this.self.mTutorialTriggers != null)
						{
							for (int i = 0; i < this.self.mTutorialTriggers.Length; i++)
							{
								this.self.mTutorialTriggers[i].OnTargetChange(this.self.mSelectedTarget, controller.TurnCount);
							}
						}

						// Calc and show HP yosou for AR sekkei
						for (int i = 0; i < this.self.mTacticsUnits.Count; i++)
						{
							this.self.mTacticsUnits[i].SetHPGaugeMode(TacticsUnitController.HPGaugeModes.Normal, null, null);
							// With a positive HP cost, the caster's preview is not reset, so the
							// cost preview set above survives.
							if (0 < hpCost && this.self.mTacticsUnits[i] == currentController)
							{
								continue;
							}
							this.self.mTacticsUnits[i].SetHPChangeYosou(this.self.mTacticsUnits[i].VisibleHPValue);
						}

						// The preview needs an accept callback and the selected unit's grid in
						// mTargetGrids; otherwise validity stays false.
						if (this.self.mTargetSelectorParam.OnAccept != null && IsGridSelectable(this.self.mSelectedTarget))
						{
							var pos = this.self.CalcCoord(currentController.CenterPosition);
							var fpx = this.self.mSelectedTarget.x;
							var fpy = this.self.mSelectedTarget.y;
							// When the caster targets itself, its drawn grid is used as the focus
							// point, matching the origin passed to GetCommandResult.
							if (currentUnit == this.self.mSelectedTarget)
							{
								fpx = pos.x;
								fpy = pos.y;
							}

							// In grid-select mode the area was already highlighted by OnFocusGrid,
							// so it is not redrawn here.
							if (!mSelectGrid)
							{
								this.HilitArea(fpx, fpy);
							}

							var result = this.self.Battle.GetCommandResult(currentUnit, pos.x, pos.y, fpx, fpy, skill);
							if (result != null && result.targets != null)
							{
                                // Keeps the first reaction whose reacting unit is the selected
                                // target; TargetSub later shows it as a counterattack preview.
                                for (int i = 0; i<result.reactions.Count; i++)
                                {
                                    if(this.self.mSelectedTarget == result.reactions[i].react_unit)
                                    {
                                        reaction = result.reactions[i];
                                        break;
                                    }
                                }

								for (int i = 0; i < result.targets.Count; i++)
								{
									var target = this.self.FindUnitController(result.targets[i].unit);
									if (result.skill.IsDamagedSkill())
									{
										target.SetHPGaugeMode(TacticsUnitController.HPGaugeModes.Attack, skill, currentUnit);
										target.SetHPChangeYosou((int)result.targets[i].unit.CurrentStatus.param.hp - result.targets[i].hp_damage);
									}
									else
									{
										target.SetHPGaugeMode(TacticsUnitController.HPGaugeModes.Target, null, null);
										target.SetHPChangeYosou((int)result.targets[i].unit.CurrentStatus.param.hp + result.targets[i].hp_heal);
									}
								}

								// Set Self HP gauge
								if (result.self_effect.hp_damage > 0 || result.self_effect.hp_heal > 0)
								{
									var yosouHp = 0;
                                    yosouHp = (int)currentUnit.CurrentStatus.param.hp - result.self_effect.hp_damage + result.self_effect.hp_heal - hpCost;
									yosouHp = Mathf.Min(yosouHp, (int)currentUnit.MaximumStatus.param.hp);
									currentController.SetHPChangeYosou(yosouHp);

									this.self.mBattleUI.TargetMain.SetHpGaugeParam(currentUnit.Side, (int)currentUnit.CurrentStatus.param.hp, (int)currentUnit.MaximumStatus.param.hp, (result.self_effect.hp_damage + hpCost), result.self_effect.hp_heal);
									this.self.mBattleUI.TargetMain.UpdateHpGauge();
								}

								if (result.targets.Count > 0)
								{
									var nrmAtk = skill.IsNormalAttack();
									// The index is -1 when the selected unit is not among the
									// affected units. validAttack then stays false, but validity
									// is still set below.
									var targetIndex = result.targets.FindIndex((p) => p.unit == this.self.mSelectedTarget);
									if (targetIndex != -1 && this.self.mBattleUI.TargetMain != null)
									{
										BattleCore.UnitResult targetResult = result.targets[targetIndex];
										EUnitSide side = result.targets[targetIndex].unit.Side;
										int hp = (int)result.targets[targetIndex].unit.CurrentStatus.param.hp;
										int hpMax = (int)result.targets[targetIndex].unit.MaximumStatus.param.hp;

										if (skill.SkillParam.IsHealSkill())
										{
											// Heal actions pass avoid unchanged, while the attack
											// and skill actions below pass 100 - avoid; an avoid
											// of 15 shows 85.
											this.self.mBattleUI.TargetMain.SetHealAction(this.self.Battle.CurrentUnit, targetResult.hp_heal, targetResult.critical, targetResult.avoid);
											this.self.mBattleUI.TargetSub.SetHpGaugeParam(side, hp, hpMax, 0, result.targets[targetIndex].hp_heal);
										}
										else if (skill.SkillParam.IsDamagedSkill() || skill.SkillParam.effect_type == SkillEffectTypes.Debuff)
										{
											if (nrmAtk)
											{
												this.self.mBattleUI.TargetMain.SetAttackAction(this.self.Battle.CurrentUnit, targetResult.hp_damage, targetResult.critical, 100 - targetResult.avoid);
											}
											else
											{
                                                // MPダメージスキルはMP表示
                                                int damage = targetResult.hp_damage > 0 ? targetResult.hp_damage : targetResult.mp_damage;
												this.self.mBattleUI.TargetMain.SetSkillAction(this.self.Battle.CurrentUnit, damage, targetResult.critical, 100 - targetResult.avoid);
											}
                                            
                                            this.self.mBattleUI.TargetSub.SetHpGaugeParam(side, hp, hpMax, result.targets[targetIndex].hp_damage, 0);
										}
										else
										{
											this.self.mBattleUI.TargetMain.SetNoAction(this.self.Battle.CurrentUnit);
										}
										
										this.self.mBattleUI.TargetSub.UpdateHpGauge();
										validAttack = true;
									}
									
									// Any affected unit makes the target valid. Skills that are
									// not area skills must also pass CheckSkillTarget on the
									// selected unit itself.
									this.self.UIParam_TargetValid = true;
									if (!skill.IsAreaSkill() && this.self.mSelectedTarget != null)
									{
										this.self.UIParam_TargetValid = this.self.Battle.CheckSkillTarget(currentUnit, this.self.mSelectedTarget, skill);
									}
								}	// if (result.targets.Count > 0)
							}	// if (result != null && result.targets != null)
						}	// if (this.self.mTargetSelectorParam.OnAccept != null && IsGridSelectable(this.self.mSelectedTarget))
					}
					else
					{
						// Without a skill, the focused unit's own normal-attack range is rebuilt
						// and shown.
						HilitNormalAttack(controller.Unit, false);
					}

					// Set button state
					this.SetYesButtonEnable(this.self.UIParam_TargetValid);
					// Same window rules as OnFocusGrid, except that TargetMain's no-action text is
					// keyed on validAttack rather than on UIParam_TargetValid.
					if (this.self.mBattleUI.TargetMain != null)
					{
						if (skill == null)
						{
							this.self.mBattleUI.TargetMain.SetNoAction(this.self.Battle.CurrentUnit);
							this.self.mBattleUI.TargetMain.Close();
						}
						else
						{
							if (!validAttack)
							{
								this.self.mBattleUI.TargetMain.SetNoAction(this.self.Battle.CurrentUnit);
							}
							this.self.mBattleUI.TargetMain.Open();
						}
					}

					if (this.self.mBattleUI.TargetSub != null)
					{
						// Without a skill, a gimmick closes TargetSub and switches to grid view;
						// any other unit gets its info panel and unit view.
						if (skill == null)
						{
							if (controller.Unit.IsGimmick)
							{
								this.self.mBattleUI.TargetSub.Close();
								this.self.mBattleUI.OnMapViewSelectGrid();
							}
							else
							{
								this.self.mBattleUI.TargetSub.SetNoAction(this.self.mSelectedTarget);
								this.self.mBattleUI.TargetSub.Open();
								this.self.mBattleUI.OnMapViewSelectUnit();
							}
						}
						else if (validAttack)
						{
							// The counter preview shows HP damage, or MP damage when HP damage is
							// zero, with critical 0 and hit chance 100 - avoid.
							if (reaction != null)
							{
                                int damage = reaction.hp_damage > 0 ? reaction.hp_damage : reaction.mp_damage;
                                this.self.mBattleUI.TargetSub.SetAttackAction(this.self.mSelectedTarget, damage, 0, 100 - reaction.avoid);
							}
							else
							{
								this.self.mBattleUI.TargetSub.SetNoAction(this.self.mSelectedTarget);
							}
							this.self.mBattleUI.TargetSub.Open();
						}
						else if (this.self.mSelectedTarget.UnitType == EUnitType.Target || this.self.mSelectedTarget.UnitType == EUnitType.EventUnit)
						{
							this.self.mBattleUI.TargetSub.SetNoAction(this.self.mSelectedTarget);
							this.self.mBattleUI.TargetSub.Open();
						}
						else
						{
							this.self.mBattleUI.TargetSub.Close();
						}
					}

					if( this.self.mBattleUI.TargetObjectSub != null )
					{
						if( skill == null )
						{
							// Only an enabled gimmick opens TargetObjectSub. Disabled gimmicks
							// already returned at the top of the method.
							if( controller.Unit.IsGimmick && !controller.Unit.IsDisableGimmick() )
							{
								this.self.mBattleUI.OnMapViewSelectGrid();

								this.self.mBattleUI.TargetObjectSub.Open();
							}
							else
							{
								this.self.mBattleUI.OnMapViewSelectUnit();
								this.self.mBattleUI.TargetObjectSub.Close();
							}
						}
						else
						{
							this.self.mBattleUI.TargetObjectSub.Close();
						}
					}

					this.self.OnGimmickUpdate();
					this.self.SetUnitUiHeight(controller.Unit);
				}
			}

			/// <summary>
			/// While dragging, mYScrollPos moves by 2 per unscaled second in the drag's direction;
			/// a zero DragDelta.y counts as -1. Until the first shift it also adds mDragY/20. For
			/// example, mDragY 10 at 0.016 s per frame adds 0.532 per frame, so the second frame
			/// reaches 1.064. That resets the value to 0, drops the velocity term and calls
			/// ShiftTarget(1).
			/// </summary>
			public override void Update(SceneBattle self)
			{
				if (this.mDragScroll)
				{
					const float SPEED = 2f;
					this.mYScrollPos += (self.mTouchController.DragDelta.y > 0f ? 1f : -1f) * Time.unscaledDeltaTime * SPEED;
					if (!this.mIgnoreDragVelocity)
					{
						this.mYScrollPos += this.mDragY / 20f;
					}

					if (this.mYScrollPos <= -1f)
					{
						this.mYScrollPos = 0f;
						this.mIgnoreDragVelocity = true;
						this.ShiftTarget(-1);
					}
					else if (this.mYScrollPos >= 1f)
					{
						this.mYScrollPos = 0f;
						this.mIgnoreDragVelocity = true;
						this.ShiftTarget(1);
					}
				}

				// In grid-select mode the focus follows the camera once no camera target is
				// pending. The floor of the camera's x and z is clamped to the map size, and a
				// refocus happens only when that grid differs from mTargetPosition.
				if (this.mSelectGrid && !self.mDesiredCameraTargetSet)
				{
					var w = Mathf.Clamp(Mathf.FloorToInt(self.mCameraTarget.x), 0, self.mBattle.CurrentMap.Width);
					var h = Mathf.Clamp(Mathf.FloorToInt(self.mCameraTarget.z), 0, self.mBattle.CurrentMap.Height);
					if (this.mTargetPosition.x != w || this.mTargetPosition.y != h)
					{
						Grid grid = self.mBattle.CurrentMap[w, h];
						// A null grid at the clamped position is skipped, and the previous focus
						// stays.
						if (grid != null)
						{
							this.OnFocusGrid(grid);
						}
					}
				}
			}

			/// <summary>
			/// Steps through mTargets with wraparound. With 3 targets, index 0 and delta -1 give (0
			/// - 1 + 3) % 3 = 2. A focused unit missing from the list counts as index 0, and an
			/// empty list does nothing.
			/// </summary>
			private void ShiftTarget(int delta)
			{
				if (this.mTargets.Count == 0)
				{
					return;
				}

				var curTgt = this.mTargets.IndexOf(this.self.mFocusedUnit);
				if (curTgt < 0)
				{
					curTgt = 0;
				}

				curTgt = (curTgt + delta + this.mTargets.Count) % this.mTargets.Count;
				this.OnClickUnit(this.mTargets[curTgt]);
			}
		}

		private partial class State_InputDirection : State<SceneBattle>
		{
			/// <summary>
			/// Indexed by the integer value of EUnitDirection, 0 to 3, and filled once the step
			/// ends.
			/// </summary>
			private DirectionArrow[] mArrows = new DirectionArrow[4];
			/// <summary>
			/// End leaves the arrow at this index untouched and closes the others; -1 matches no
			/// arrow.
			/// </summary>
			private int mSelectedDirection = -1;
			private Unit mCurrentUnit;
			private TacticsUnitController mController;
			/// <summary>
			/// Makes OnStepEnd run once, on the first Update that finds the controller idle.
			/// </summary>
			private bool mIsStepEnd = false;
			/// <summary>
			/// Holds the cancel button's interactable value from before Begin, and End writes it
			/// back.
			/// </summary>
			private bool mCancelButtonActive = true;
			/// <summary>
			/// Set while the game is paused, from whether auto battle is on; on resume it makes
			/// Update pick the current facing.
			/// </summary>
			private bool mIsAuto = false;

			public State_InputDirection()
			{
			}

			/// <summary>
			/// Turns off the Renkei aura, notifies tutorial triggers and moves the camera onto the
			/// unit. The cancel button stays interactable only if the unit still has a move or
			/// action condition enabled. The unit then steps to the center of the grid under it,
			/// and its Direction is read from the controller's current rotation.
			/// </summary>
			public override void Begin(SceneBattle self)
			{
				this.mCurrentUnit = self.mBattle.CurrentUnit;
				this.mController = self.FindUnitController(this.mCurrentUnit);
				this.mController.AutoUpdateRotation = true;

				// Deactive on select direction.
				self.ToggleRenkeiAura(false);

				TacticsUnitController rengekiController = self.FindUnitController(self.mBattle.CurrentUnit);
				if (rengekiController != null && self.mTutorialTriggers != null)
				{
					for (int i = 0; i < self.mTutorialTriggers.Length; i++)
					{
						self.mTutorialTriggers[i].OnSelectDirectionStart(this.mCurrentUnit, rengekiController.TurnCount);
					}
				}

				self.InterpCameraOffset(GameSettings.Instance.Quest.MoveCamera);
				self.InterpCameraTarget(this.mController);
				self.HideAllHPGauges();
				self.HideAllUnitOwnerIndex();

				// Override cancel button to disable it since we can't undo from here.
                UnityEngine.UI.Selectable cancelButton = self.mBattleUI.CommandWindow.CancelButton.GetComponent<Selectable>();
                if (cancelButton != null)
                {
                    this.mCancelButtonActive = cancelButton.interactable;
                    bool conditionsActive = this.mCurrentUnit.IsEnableMoveCondition(false);
                    bool abilitiesActive = this.mCurrentUnit.IsEnableActionCondition();
                    if (!abilitiesActive && !conditionsActive)
                    {
                        cancelButton.interactable = false;
                    }
                    else
                    {
                        cancelButton.interactable = true;
                    }
                }

				var pos = self.CalcCoord(this.mController.CenterPosition);
				Grid grid = self.mBattle.CurrentMap[pos.x, pos.y];
				// The unit is snapped to its grid center; Update waits for this step to go idle
				// before it shows the arrows.
				this.mController.StepTo(self.CalcGridCenter(grid));
				this.mCurrentUnit.Direction = rengekiController.CalcUnitDirectionFromRotation();
			}

			/// <summary>
			/// The template's position is used as an offset, rotated into each of the four
			/// directions around the unit. Input hooks and the yes/no subscription are installed
			/// only here, after the step, and End removes them.
			/// </summary>
			private void OnStepEnd()
			{
				this.self.mOnScreenClick = OnScreenClick;

				for (int dir = 0; dir < 4; dir++)
				{
					var edir = (EUnitDirection)dir;
					var rot = edir.ToRotation();
					var arrowLocalPos = rot * this.self.DirectionArrowTemplate.transform.position;
					this.mArrows[dir] = UnityEngine.Object.Instantiate(this.self.DirectionArrowTemplate, this.mController.transform.position + arrowLocalPos, rot) as DirectionArrow;
				}

				this.UpdateArrows();

				this.self.mOnRequestStateChange = OnStateChange;
				this.self.mOnScreenClick = OnScreenClick;
				this.self.mBattleUI.CommandWindow.OnYesNoSelect += OnYesNoSelect;
			}

			/// <summary>
			/// Yes commits the current facing, ends the map command and, in multiplayer, sends a
			/// Wait command with the unit's position. No ends direction input, turns the aura back
			/// on and returns to the map command menu.
			/// </summary>
			private void OnYesNoSelect(bool yes)
			{
				if (yes)
				{
					this.SelectDirection(this.self.Battle.CurrentUnit.Direction);
					this.self.Battle.MapCommandEnd(this.self.Battle.CurrentUnit);
					if (this.self.Battle.IsMultiPlay)
					{
						// Send away all state
						this.self.SendInputEntryBattle(EBattleCommand.Wait, this.self.Battle.CurrentUnit, null, null, null, this.self.Battle.CurrentUnit.x, this.self.Battle.CurrentUnit.y, false);
					}
				}
				else
				{
					this.self.mBattleUI.OnInputDirectionEnd();
					this.self.ToggleRenkeiAura(true);
					this.self.GotoMapCommand();
				}
			}

			/// <summary>
			/// Opens only the arrow that matches the unit's current Direction and closes the other
			/// three.
			/// </summary>
			private void UpdateArrows()
			{
				for (int dir = 0; dir < 4; dir++)
				{
					var edir = (EUnitDirection)dir;
					this.mArrows[dir].State = edir == this.mCurrentUnit.Direction ? DirectionArrow.ArrowStates.Open : DirectionArrow.ArrowStates.Close;
				}
			}

			/// <summary>
			/// Auto battle is synced from its request every frame. Once the step ends, auto battle
			/// commits the current facing. While paused, it only records whether auto battle is on.
			/// Otherwise a touch drag faster than 5 in world space turns the unit and refreshes the
			/// arrows.
			/// </summary>
			public override void Update(SceneBattle self)
			{
				self.Battle.IsAutoBattle = self.Battle.RequestAutoBattle;
				if (this.mController.isIdle && !this.mIsStepEnd)
				{
					this.OnStepEnd();
					this.mIsStepEnd = true;
					if (self.Battle.IsAutoBattle)
					{
						this.SelectDirection(this.mCurrentUnit.Direction);
						return;
					}
				}

				if (Time.timeScale <= 0f)
				{
					if (self.Battle.IsAutoBattle)
					{
						this.mIsAuto = true;
					}
					else
					{
						this.mIsAuto = false;
					}
					return;
				}

				if (this.mIsAuto)
				{
					this.SelectDirection(this.mCurrentUnit.Direction);
					return;
				}

				if (self.Battle.IsAutoBattle)
				{
					if (Time.timeScale > 0f)
					{
						this.SelectDirection(this.mCurrentUnit.Direction);
					}
					return;
				}

				if (self.mTouchController != null)
				{
					var vel = self.mTouchController.WorldSpaceVelocity;
					if (vel.magnitude > 5f)
					{
						// Only the normalized x and y of the velocity choose the direction, so the
						// drag speed matters only for the threshold.
						vel.Normalize();
						this.mCurrentUnit.Direction = TacticsUnitController.CalcUnitDirection(vel.x, vel.y);
						this.UpdateArrows();
					}
				}
			}

			/// <summary>
			/// Undoes what OnStepEnd and Begin set up: it unsubscribes the yes/no handler, closes
			/// every arrow except the selected one, restores the cancel button and clears the scene
			/// callbacks.
			/// </summary>
			public override void End(SceneBattle self)
			{
				self.mBattleUI.CommandWindow.OnYesNoSelect -= OnYesNoSelect;

				for (int i = 0; i < 4; i++)
				{
					if (this.mArrows[i] != null && i != this.mSelectedDirection)
					{
						this.mArrows[i].State = DirectionArrow.ArrowStates.Close;
					}
				}

                Selectable cancelButton = self.mBattleUI.CommandWindow.CancelButton.GetComponent<Selectable>();
                if (cancelButton != null)
                {
                    cancelButton.interactable = this.mCancelButtonActive;
                }

				self.mOnScreenClick = null;
				self.mOnRequestStateChange = null;
			}
		}
	}
}
