// Stand-in for the game's asset paths, downloads and load requests: nothing is downloaded, loads come from the Resources folder.
using System.Collections;
using System.Collections.Generic;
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

	/// <summary>Downloads a quest's assets (its map and its enemies' units) into the cache, on a background thread.</summary>
	public static class AssetDownloader
	{
		private static System.Threading.Tasks.Task sDownload;

		public static bool isDownloading
		{
			get { return sDownload != null && !sDownload.IsCompleted; }
		}

		public static void DownloadQuest(QuestParam quest)
		{
			List<string> names = new List<string>();
			if (quest.map != null)
			{
				names.Add(quest.map.mapID);
				foreach (QuestEnemyParam enemy in quest.map.enemies)
				{
					names.Add(enemy.iname);
				}
			}
			string cache = AssetDownloadCache.CachePath;
			System.Threading.Tasks.Task previous = sDownload;
			sDownload = System.Threading.Tasks.Task.Run(() =>
			{
				if (previous != null)
				{
					previous.Wait();
				}
				Directory.CreateDirectory(cache);
				foreach (string name in names)
				{
					File.WriteAllText(cache + name, name);
				}
			});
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
