using UnityEngine;

/// <summary>The game's log: every line goes to the engine's log.</summary>
public static class DebugUtility
{
	public static void Log(string s)
	{
		Debug.Log(s);
	}

	public static void LogWarning(string s)
	{
		Debug.LogWarning(s);
	}

	public static void LogError(string s)
	{
		Debug.LogError(s);
	}
}
