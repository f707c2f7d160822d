// Stand-in for the game's tuning settings: colours of the map overlays, camera distances and offsets, map movement timing.
using UnityEngine;

namespace SRPG
{
	public class GameSettings
	{
		public class ColorSettings
		{
			public Color32 Player = new Color32(0, 128, 255, 255);
			public Color32 Enemy = new Color32(255, 48, 48, 255);
			public Color32 StartGrid = new Color32(0, 200, 255, 128);
			public Color32 WalkableArea = new Color32(0, 128, 255, 128);
			public Color32 AttackArea = new Color32(255, 64, 64, 128);
			public Color32 AttackArea2 = new Color32(255, 160, 64, 128);
		}

		public class QuestSettings
		{
			/// <summary>Where the camera sits relative to its target while a unit moves.</summary>
			public GameObject MoveCamera;
			/// <summary>Where the camera sits relative to the unit whose turn it is.</summary>
			public GameObject UnitCamera;
			public float GridSnapDelay = 0.1f;
			public float MapRunSpeedMin = 2f;
			public float MapRunSpeedMax = 4f;
			public float TreasureTime = 1f;
		}

		private static GameSettings sInstance;

		public ColorSettings Colors = new ColorSettings();
		public QuestSettings Quest = new QuestSettings();
		public float GameCamera_DefaultDistance = 10f;
		public float GameCamera_MapDistance = 16f;
		public float GameCamera_SkillCameraDistance = 8f;
		/// <summary>How much faster time runs while an AI unit moves.</summary>
		public float AiUnit_MoveWait = 1f;

		public static GameSettings Instance
		{
			get
			{
				if (sInstance == null)
				{
					sInstance = new GameSettings();
				}
				// The offset objects live in the scene; they are made again when a scene reset took them.
				if (sInstance.Quest.UnitCamera == null)
				{
					sInstance.Quest.MoveCamera = MakeCameraOffset("MoveCamera", new Vector3(0f, 6f, -6f), 45f);
					sInstance.Quest.UnitCamera = MakeCameraOffset("UnitCamera", new Vector3(0f, 4f, -5f), 40f);
				}
				return sInstance;
			}
		}

		private static GameObject MakeCameraOffset(string name, Vector3 position, float pitch)
		{
			GameObject go = new GameObject(name);
			go.transform.localPosition = position;
			go.transform.localRotation = Quaternion.Euler(pitch, 0f, 0f);
			go.SetActive(false);
			Object.DontDestroyOnLoad(go);
			return go;
		}
	}
}
