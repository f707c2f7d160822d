// Stand-in for the game's asset paths, downloads and load requests: nothing is downloaded, loads come from the Resources folder.
using System.Collections;
using System.IO;
using UnityEngine;

namespace SRPG
{
	public static class AssetPath
	{
		public static string Navigation(QuestParam quest)
		{
			return "Navigations/" + quest.navigation;
		}

		public static string TacticsMap(string mapID)
		{
			return "TacticsMaps/" + mapID;
		}
	}

	/// <summary>Nothing is downloaded: every asset is already at hand, so a download ends as it starts.</summary>
	public static class AssetDownloader
	{
		public static bool isDownloading;

		public static void DownloadQuest(QuestParam quest)
		{
			isDownloading = false;
		}
	}

	public static class AssetDownloadCache
	{
		/// <summary>The folder downloaded assets are kept in, ending with a separator.</summary>
		public static string CachePath = Path.Combine(Application.temporaryCachePath, "AssetCache") + Path.DirectorySeparatorChar;

		public static bool HasCache(string name)
		{
			return File.Exists(CachePath + name);
		}
	}

	/// <summary>The loader used when assets come from downloaded bundles.</summary>
	public class AssetBundleSceneLoader
	{
	}

	/// <summary>An asset being loaded; loads finish at once, so it is done from the start.</summary>
	public class LoadRequest
	{
		public Object asset;

		public LoadRequest(Object asset)
		{
			this.asset = asset;
		}

		public bool isDone
		{
			get { return true; }
		}

		public float progress
		{
			get { return isDone ? 1f : 0f; }
		}

		/// <summary>Waits until the load is done (to be yielded from a coroutine).</summary>
		public IEnumerator StartCoroutine()
		{
			while (!isDone)
			{
				yield return null;
			}
		}
	}
}
