// Stand-in for the device's location permission prompt (the plug-in behind EnableGPS).
// The user's answer comes from a setting the host sets; the prompt waits a few frames first.

/// <summary>Asks the device to let the game use the location service.</summary>
public static class EnableGPS
{
	public enum EState
	{
		WAITING,
		GPS_ON,
		GPS_OFF,
		DENIED,
	}

	/// <summary>Device setting: what the user answers.</summary>
	public static EState Answer = EState.GPS_ON;
	/// <summary>Device setting: calls that see the prompt still open.</summary>
	public static int PromptCalls = 2;

	private static int sCalls;

	public static EState Exec()
	{
		if (sCalls < PromptCalls)
		{
			++sCalls;
			return EState.WAITING;
		}
		return Answer;
	}

	/// <summary>A new device: the prompt has not been shown yet.</summary>
	public static void Reset()
	{
		sCalls = 0;
		Answer = EState.GPS_ON;
	}
}
