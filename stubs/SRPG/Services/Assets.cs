// Stand-in for the game's asset paths, downloads and load requests: a download writes the quest's assets into the cache
// folder, one a frame from the player loop; loads come from the Resources folder.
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

	/// <summary>Downloads a quest's assets (its map and its enemies' units) into the cache, one a frame from the player loop.</summary>
	public static class AssetDownloader
	{
		private static readonly Queue<string> sQueue = new Queue<string>();

		public static bool isDownloading
		{
			get { return sQueue.Count > 0; }
		}

		public static void DownloadQuest(QuestParam quest)
		{
			if (quest.map != null)
			{
				sQueue.Enqueue(quest.map.mapID);
				foreach (QuestEnemyParam enemy in quest.map.enemies)
				{
					sQueue.Enqueue(enemy.iname);
				}
			}
			EngineLoop.BeforeFrame -= DownloadNext;
			EngineLoop.BeforeFrame += DownloadNext;
		}

		private static void DownloadNext()
		{
			if (sQueue.Count > 0)
			{
				Directory.CreateDirectory(AssetDownloadCache.CachePath);
				string name = sQueue.Dequeue();
				File.WriteAllText(AssetDownloadCache.CachePath + name, name);
			}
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
