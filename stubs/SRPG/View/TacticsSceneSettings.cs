// Stand-in for the game's map scene and battle scene settings: each loaded map scene registers itself, and the screen pops them off before a map loads.
using System.Collections.Generic;
using UnityEngine;

namespace SRPG
{
	public class TacticsSceneSettings : MonoBehaviour
	{
		private static readonly List<TacticsSceneSettings> sScenes = new List<TacticsSceneSettings>();

		/// <summary>How many map scenes are loaded.</summary>
		public static int SceneCount { get { return sScenes.Count; } }

		/// <summary>Unloads the scene loaded first: it leaves the list at once and its objects are destroyed.</summary>
		public static void PopFirstScene()
		{
			if (sScenes.Count == 0)
			{
				return;
			}
			TacticsSceneSettings scene = sScenes[0];
			sScenes.RemoveAt(0);
			if (scene != null)
			{
				Destroy(scene.gameObject);
			}
		}

		protected virtual void Awake()
		{
			sScenes.Add(this);
		}

		protected virtual void OnDestroy()
		{
			sScenes.Remove(this);
		}
	}

	public class BattleSceneSettings : MonoBehaviour
	{
	}
}
