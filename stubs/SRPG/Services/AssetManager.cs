// Stand-in for the game's asset manager: the asset revision the build was given, and loads from the Resources folder (placeholders for art).
using System;
using SRPG;
using UnityEngine;

public class AssetManager
{
	public static int AssetRevision;

	private static readonly AssetBundleSceneLoader sBundleLoader = new AssetBundleSceneLoader();

	/// <summary>The loader in use: an AssetBundleSceneLoader when assets come from downloaded bundles, null when they come from Resources.</summary>
	public static object Loader
	{
		get { return GameUtility.Config_UseAssetBundles.Value ? sBundleLoader : null; }
	}

	/// <summary>The paths loaded so far, oldest first.</summary>
	public static readonly System.Collections.Generic.List<string> LoadedPaths = new System.Collections.Generic.List<string>();

	/// <summary>Loads finish at once, so no load is ever left pending.</summary>
	public static bool IsLoadingAssets
	{
		get { return false; }
	}

	public static T Load<T>(string path) where T : UnityEngine.Object
	{
		LoadedPaths.Add(path);
		return Resources.Load(path, typeof(T)) as T;
	}

	public static LoadRequest LoadAsync(string path, Type type)
	{
		return new LoadRequest(Resources.Load(path, type));
	}

	public static AsyncOperation UnloadUnusedAssets()
	{
		return new AsyncOperation();
	}
}
