// Stand-in for the game's UI data binding: DataSource holds values bound to an object, GameObjectID names objects, GameParameter shows bound values.
using System;
using System.Collections.Generic;
using UnityEngine;

namespace SRPG
{
	public class DataSource : MonoBehaviour
	{
		private Dictionary<Type, object> mData = new Dictionary<Type, object>();

		/// <summary>
		/// Binds data to go (one value per type), adding a DataSource when go has none.
		/// </summary>
		public static void Bind<T>(GameObject go, T data)
		{
			DataSource source = go.GetComponent<DataSource>();
			if (source == null)
			{
				source = go.AddComponent<DataSource>();
			}
			source.mData[typeof(T)] = data;
		}

		/// <summary>
		/// The value of type T bound to go or the nearest parent that has one, else defaultValue.
		/// </summary>
		public static T FindDataOfClass<T>(GameObject go, T defaultValue)
		{
			for (Transform t = go.transform; t != null; t = t.parent)
			{
				DataSource source = t.GetComponent<DataSource>();
				if (source != null && source.mData.TryGetValue(typeof(T), out object value))
				{
					return (T)value;
				}
			}
			return defaultValue;
		}
	}

	public class GameObjectID : MonoBehaviour
	{
		private static readonly List<GameObjectID> sAll = new List<GameObjectID>();

		public string ID;

		private void Awake()
		{
			sAll.Add(this);
		}

		private void OnDestroy()
		{
			sAll.Remove(this);
		}

		/// <summary>
		/// The object carrying the given ID, active or not; the latest one wins when several do.
		/// </summary>
		public static GameObject FindGameObject(string id)
		{
			for (int i = sAll.Count - 1; i >= 0; i--)
			{
				if (sAll[i] != null && sAll[i].ID == id)
				{
					return sAll[i].gameObject;
				}
			}
			return null;
		}

		public static T FindGameObject<T>(string id) where T : Component
		{
			GameObject go = FindGameObject(id);
			return go != null ? go.GetComponent<T>() : null;
		}
	}

	public class GameParameter : MonoBehaviour
	{
		/// <summary>
		/// Refreshes every parameter display under root.
		/// </summary>
		public static void UpdateAll(GameObject root)
		{
			foreach (GameParameter parameter in root.GetComponentsInChildren<GameParameter>(true))
			{
				parameter.UpdateValue();
			}
		}

		/// <summary>
		/// Parameter displays load no assets here, so there is nothing to unload.
		/// </summary>
		public static void UnloadAllAssetsFilterByCategory(EUnitDirection category)
		{
		}

		/// <summary>
		/// Draws nothing.
		/// </summary>
		public void UpdateValue()
		{
		}
	}
}
