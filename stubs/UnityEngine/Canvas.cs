// Stand-in for Unity's UI rendering pieces: Canvas, CanvasRenderer, Material and Sprite (nothing is drawn).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public enum RenderMode { ScreenSpaceOverlay, ScreenSpaceCamera, WorldSpace }

	/// <summary>A root overlay canvas covers the screen: its rectangle is the screen, its units are pixels.</summary>
	public class Canvas : Behaviour
	{
		private RenderMode mRenderMode;
		public string sortingLayerName = "Default";
		public int sortingOrder;

		public RenderMode renderMode { get { return mRenderMode; } set { mRenderMode = value; FitScreen(); } }

		private void OnEnable() { FitScreen(); }

		private void FitScreen()
		{
			if (mRenderMode != RenderMode.ScreenSpaceOverlay || transform.parent != null || !(transform is RectTransform rt)) return;
			rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
			rt.sizeDelta = new Vector2(Screen.width, Screen.height);
			rt.localPosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
			rt.localRotation = Quaternion.identity;
			rt.localScale = Vector3.one;
		}
	}

	public class Material : Object
	{
		[NonSerialized] private readonly Dictionary<string, float> mFloats = new Dictionary<string, float>();
		internal Material() { }
		public void SetFloat(string name, float value) { mFloats[name] = value; }
	}

	public class Sprite : Object
	{
	}

	/// <summary>Holds the material its graphic draws with (the default UI material until one is set).</summary>
	public class CanvasRenderer : Component
	{
		private Material mMaterial;
		public Material GetMaterial() { return mMaterial ?? (mMaterial = new Material { name = "Default UI Material" }); }
	}
}
