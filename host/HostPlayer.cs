using SRPG;
using UnityEngine;

/// <summary>The player's taps in manual play: it reaches the screen only through what a tap reaches in the game.</summary>
public static class HostPlayer
{
	public static void Act(SceneBattle scene)
	{
	}
}
