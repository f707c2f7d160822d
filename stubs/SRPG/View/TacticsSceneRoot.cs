// Stand-in for the game's map root and map camera: the root keeps the grid layers it is asked to show and builds the map's ground out of box colliders.
using System.Collections.Generic;
using UnityEngine;

namespace SRPG
{
	public class TacticsSceneRoot : MonoBehaviour
	{
		public enum SkyboxMode { Day, Night }

		/// <summary>One grid layer as last shown: the cells and their colours, and whether it blinks.</summary>
		public class GridLayer
		{
			public GridMap<Color32> Colors;
			public bool Blink;
		}

		public const string LAYER_NAME_ACTOR = "Actor";
		public const string LAYER_NAME_NAVI = "Navi";
		public const int STENCIL_REF_MENU = 2;

		/// <summary>Each cell's box reaches this far below the map's lowest level.</summary>
		private const float GROUND_DEPTH = 1f;

		// The ground in place: a new map's ground replaces the one before it at once.
		private static GameObject sGround;

		private GameObject mGround;
		private Dictionary<int, GridLayer> mGridLayers = new Dictionary<int, GridLayer>();

		public GameObject ActorRoot;
		public GameObject NavigationRoot;
		public bool GridLinesEnabled = true;
		public float SkyboxCubeMapLightingBlend;
		public SkyboxMode CurrentSkyboxMode;

		/// <summary>The grid layers shown now, by layer index.</summary>
		public Dictionary<int, GridLayer> GridLayers { get { return mGridLayers; } }

		private void Awake()
		{
			if (ActorRoot == null)
			{
				ActorRoot = new GameObject("Actors");
				ActorRoot.transform.SetParent(transform, false);
			}
			if (NavigationRoot == null)
			{
				NavigationRoot = new GameObject("Navigation");
				NavigationRoot.transform.SetParent(transform, false);
			}
			// The ground is the current map of the screen's battle, as the root comes alive.
			BattleCore battle = SceneBattle.Instance != null ? SceneBattle.Instance.Battle : null;
			if (battle != null && battle.CurrentMap != null)
			{
				BuildGround(battle.CurrentMap);
			}
		}

		private void OnDestroy()
		{
			if (mGround != null)
			{
				Destroy(mGround);
			}
		}

		/// <summary>
		/// Builds the map's ground: one box collider per cell, its top at the cell's height, cell (x, y) covering
		/// world x in [x, x + 1] and z in [y, y + 1]. The ground stays in world space, apart from the root, so
		/// moving the root leaves it where the grid is.
		/// </summary>
		private void BuildGround(BattleMap map)
		{
			if (sGround != null)
			{
				DestroyImmediate(sGround);
			}
			mGround = sGround = new GameObject("Ground");
			for (int y = 0; y < map.Height; y++)
			{
				for (int x = 0; x < map.Width; x++)
				{
					Grid grid = map[x, y];
					if (grid == null)
					{
						continue;
					}
					float top = grid.height;
					BoxCollider box = mGround.AddComponent<BoxCollider>();
					box.size = new Vector3(1f, top + GROUND_DEPTH, 1f);
					box.center = new Vector3(x + 0.5f, (top - GROUND_DEPTH) * 0.5f, y + 0.5f);
				}
			}
		}

		public void ShowGridLayer(int layer, GridMap<bool> grids, bool blink)
		{
			ShowGridLayer(layer, grids, Color.white, blink);
		}

		/// <summary>Shows the cells set in grids, all in one colour.</summary>
		public void ShowGridLayer(int layer, GridMap<bool> grids, Color color, bool blink = false)
		{
			GridMap<Color32> colors = new GridMap<Color32>(grids.w, grids.h);
			Color32 c = color;
			for (int y = 0; y < grids.h; y++)
			{
				for (int x = 0; x < grids.w; x++)
				{
					if (grids.get(x, y))
					{
						colors.set(x, y, c);
					}
				}
			}
			ShowGridLayer(layer, colors, blink);
		}

		/// <summary>Shows each cell in its own colour; a cell of alpha 0 is not shown.</summary>
		public void ShowGridLayer(int layer, GridMap<Color32> grids, bool blink)
		{
			GridLayer shown = new GridLayer();
			shown.Colors = grids;
			shown.Blink = blink;
			mGridLayers[layer] = shown;
		}

		public void HideGridLayer(int layer)
		{
			mGridLayers.Remove(layer);
		}

		public void HideGridLayers()
		{
			mGridLayers.Clear();
		}

		public void DisableGridLines()
		{
			GridLinesEnabled = false;
		}

		public void ResetGridLine()
		{
			GridLinesEnabled = true;
		}

		public void RetrieveAllRends()
		{
			// The map's renderers would be gathered here for fading; the stand-in draws nothing.
		}
	}

	public class TacticsCameraController : MonoBehaviour
	{
	}
}
