using System.Collections.Generic;
using SRPG;
using UnityEngine;

/// <summary>
/// The player's taps in manual play: attack the nearest foe in reach, otherwise walk toward it by tapping a cell,
/// then end the turn facing as the unit stands. It reaches the screen only through what a tap reaches in the game:
/// the command window's delegates and the touch area's click.
/// </summary>
public static class HostPlayer
{
	private static Unit sTurnUnit;
	private static bool sWalked;
	private static int sWaitFrames;

	public static UnitCommands Commands { get { FlowNode_BattleUI ui = Object.FindObjectOfType<FlowNode_BattleUI>(); return ui != null ? ui.CommandWindow : null; } }
	public static TouchController Touch { get { return Object.FindObjectOfType<TouchController>(); } }

	public static string State { get { return BattleHost.States.Count > 0 ? BattleHost.States[BattleHost.States.Count - 1] : ""; } }

	public static void Act(SceneBattle scene)
	{
		if (sWaitFrames > 0)
		{
			--sWaitFrames;
			return;
		}
		UnitCommands commands = Commands;
		if (commands == null)
		{
			return;
		}
		Unit unit = scene.Battle.CurrentUnit;
		if (State == "State_MapCommandV2" && commands.OnCommandSelect != null)
		{
			if (unit != sTurnUnit)
			{
				sTurnUnit = unit;
				sWalked = false;
			}
			TacticsUnitController controller = scene.FindUnitController(unit);
			if (controller == null || !controller.isIdle)
			{
				return;
			}
			if (FoeInReach(scene, unit, controller) && (commands.VisibleButtons & UnitCommands.ButtonTypes.Attack) != 0)
			{
				Tap("Attack");
				commands.OnCommandSelect(UnitCommands.CommandTypes.Attack, null);
			}
			else if (!sWalked && (commands.VisibleButtons & UnitCommands.ButtonTypes.Move) != 0)
			{
				sWalked = true;
				Vector2 cell = CellTowardFoe(scene, unit);
				TapCell(scene, (int)cell.x, (int)cell.y);
			}
			else
			{
				Tap("End");
				commands.OnCommandSelect(UnitCommands.CommandTypes.End, null);
			}
			sWaitFrames = 2;
		}
		else if ((State == "State_SelectTargetV2" || State == "State_InputDirection") && commands.OnYesNoSelect != null)
		{
			Tap("Yes");
			commands.OnYesNoSelect(true);
			sWaitFrames = 2;
		}
	}

	private static void Tap(string button)
	{
		BattleHost.Print("tap " + button);
	}

	/// <summary>Taps the centre of a cell on the screen, where the main camera shows it.</summary>
	public static void TapCell(SceneBattle scene, int x, int y)
	{
		Vector3 screen = Camera.main.WorldToScreenPoint(scene.CalcGridCenter(x, y));
		BattleHost.Print("tap cell (" + x + "," + y + ") at screen " + new Vector2(screen.x, screen.y));
		Touch.OnClick(new Vector2(screen.x, screen.y));
	}

	private static bool FoeInReach(SceneBattle scene, Unit unit, TacticsUnitController controller)
	{
		IntVector2 at = scene.CalcCoord(controller.CenterPosition);
		SkillData attack = unit.GetAttackSkill();
		GridMap<bool> reach = scene.Battle.CreateSelectGridMap(unit, at.x, at.y, attack);
		foreach (Unit foe in scene.Battle.Units)
		{
			if (foe.Side != unit.Side && !foe.IsDead && foe.IsEntry && !foe.IsGimmick && reach.get(foe.x, foe.y))
			{
				return true;
			}
		}
		return false;
	}

	/// <summary>The reachable cell nearest the nearest foe.</summary>
	private static Vector2 CellTowardFoe(SceneBattle scene, Unit unit)
	{
		GridMap<int> move = scene.Battle.CreateMoveMap(unit, 0);
		List<Unit> foes = scene.Battle.Units.FindAll(f => f.Side != unit.Side && !f.IsDead && f.IsEntry && !f.IsGimmick);
		Vector2 best = new Vector2(unit.x, unit.y);
		int bestDistance = int.MaxValue;
		for (int y = 0; y < move.h; y++)
		{
			for (int x = 0; x < move.w; x++)
			{
				if (move.get(x, y) < 0)
				{
					continue;
				}
				foreach (Unit foe in foes)
				{
					int d = Mathf.Abs(foe.x - x) + Mathf.Abs(foe.y - y);
					if (d > 0 && d < bestDistance && scene.Battle.FindUnitAtGrid(scene.Battle.CurrentMap[x, y]) == null)
					{
						bestDistance = d;
						best = new Vector2(x, y);
					}
				}
			}
		}
		return best;
	}
}
