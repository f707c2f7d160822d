// Stand-in for the game's loading progress window: keeps the texts and progress it is given and whether it is open.
using UnityEngine;

namespace SRPG
{
	public static class ProgressWindow
	{
		public static string Title;
		public static string Text;
		public static float Progress;
		public static bool IsOpen;
		/// <summary>
		/// Set by whoever wants the window kept up (the loading screen waits while it is true).
		/// </summary>
		public static bool ShouldKeepVisible;

		public static void SetTexts(string title, string text)
		{
			Title = title;
			Text = text;
			IsOpen = true;
		}

		public static void SetLoadProgress(float progress)
		{
			Progress = Mathf.Clamp01(progress);
		}

		public static void Close()
		{
			IsOpen = false;
		}
	}
}
