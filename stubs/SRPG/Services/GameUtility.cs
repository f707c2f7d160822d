// Stand-in for the game's utility functions: config switches, sleep and screen fades, layers, object helpers, resource loads, gauge layout.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace SRPG
{
	public static class GameUtility
	{
		/// <summary>A switch of the player's configuration.</summary>
		public class BoolConfig
		{
			public bool Value;
		}

		public const int LayerUI = 5;
		public const int LayerHidden = 31;

		public static readonly BoolConfig Config_UseAssetBundles = new BoolConfig();
		public static readonly BoolConfig Config_UseAutoPlay = new BoolConfig();
		/// <summary>Replays the quest on its own after it ends.</summary>
		public static readonly BoolConfig Config_AutoRetry = new BoolConfig();

		/// <summary>Whether the device's screen is kept from sleeping.</summary>
		public static bool NeverSleep;

		public static void SetNeverSleep()
		{
			NeverSleep = true;
		}

		public static void SetDefaultSleepSetting()
		{
			NeverSleep = false;
		}

		public static bool IsScreenFading
		{
			get { return FadeManager.Instance.IsFading; }
		}

		public static void FadeIn(float time)
		{
			FadeManager.Instance.FadeIn(time);
		}

		public static void FadeOut(float time)
		{
			FadeManager.Instance.FadeOut(time);
		}

		public static void swap<T>(ref T a, ref T b)
		{
			T t = a;
			a = b;
			b = t;
		}

		public static void SetLayer(GameObject go, int layer, bool recursive)
		{
			go.layer = layer;
			if (recursive)
			{
				foreach (Transform child in go.transform)
				{
					SetLayer(child.gameObject, layer, true);
				}
			}
		}

		public static void DestroyGameObject(GameObject go)
		{
			if (go != null)
			{
				Object.Destroy(go);
			}
		}

		public static void DestroyGameObject(Component component)
		{
			if (component != null)
			{
				Object.Destroy(component.gameObject);
			}
		}

		/// <summary>Destroys every object of the list and empties it.</summary>
		public static void DestroyGameObjects(List<GameObject> list)
		{
			foreach (GameObject go in list)
			{
				DestroyGameObject(go);
			}
			list.Clear();
		}

		public static T RequireComponent<T>(this GameObject go) where T : Component
		{
			T component = go.GetComponent<T>();
			return component != null ? component : go.AddComponent<T>();
		}

		/// <summary>Shows or hides the object's UI graphics (and its children's).</summary>
		public static void ToggleGraphic(GameObject go, bool visible)
		{
			if (go == null)
			{
				return;
			}
			foreach (Image image in go.GetComponentsInChildren<Image>(true))
			{
				image.enabled = visible;
			}
		}

		/// <summary>Stops the object's particle emitters; effects in this stand-in have none, so nothing runs on.</summary>
		public static void StopEmitters(GameObject go)
		{
		}

		/// <summary>Where a map position is drawn: the map is drawn flat (no bending by camera depth), so where it is.</summary>
		public static Vector3 DeformPosition(Vector3 position, float cameraZ)
		{
			return position;
		}

		public static LoadRequest LoadResourceAsyncChecked<T>(string path) where T : Object
		{
			return new LoadRequest(Resources.Load(path, typeof(T)));
		}

		/// <summary>
		/// Pushes overlapping circles (x, y centre, z radius) apart, half the overlap each, for the
		/// given number of passes. Distances are measured with y scaled by yAspect.
		/// </summary>
		public static void ApplyAvoidance(ref Vector4[] circles, int iterations, float yAspect)
		{
			float aspect = yAspect != 0f ? yAspect : 1f;
			for (int n = 0; n < iterations; n++)
			{
				for (int i = 0; i < circles.Length; i++)
				{
					for (int j = i + 1; j < circles.Length; j++)
					{
						float dx = circles[j].x - circles[i].x;
						float dy = (circles[j].y - circles[i].y) * aspect;
						float dist = Mathf.Sqrt(dx * dx + dy * dy);
						float overlap = circles[i].z + circles[j].z - dist;
						if (overlap <= 0f)
						{
							continue;
						}
						// Circles on the same spot are parted vertically.
						float nx = dist > 0f ? dx / dist : 0f;
						float ny = dist > 0f ? dy / dist : 1f;
						float push = overlap * 0.5f;
						circles[i].x -= nx * push;
						circles[i].y -= ny * push / aspect;
						circles[j].x += nx * push;
						circles[j].y += ny * push / aspect;
					}
				}
			}
		}
	}
}
