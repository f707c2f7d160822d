// Stand-in for the game's UI helpers and localized texts: system messages go to the log, texts are their keys.
using UnityEngine;

namespace SRPG
{
	public static class UIUtility
	{
		public delegate void DialogResultEvent(GameObject go);

		/// <summary>
		/// Shows a negative (warning) system message. Nothing is drawn: the text goes to the log.
		/// </summary>
		public static void NegativeSystemMessage(string title, string text, DialogResultEvent onClose, GameObject parent, bool systemModal, int depth)
		{
			Debug.Log("[SystemMessage] " + (string.IsNullOrEmpty(title) ? "" : title + ": ") + text);
		}

		/// <summary>
		/// The child object of the given name under parent, keeping current when it already is
		/// one of parent's children (a clone's fields still point into the original).
		/// </summary>
		internal static GameObject Child(Transform parent, GameObject current, string name)
		{
			if (current != null && current.transform.IsChildOf(parent))
			{
				return current;
			}
			Transform found = parent.Find(name);
			if (found != null)
			{
				return found.gameObject;
			}
			GameObject go = new GameObject(name);
			go.transform.SetParent(parent, false);
			return go;
		}

		/// <summary>
		/// The component T on the child object of the given name, added when missing.
		/// </summary>
		internal static T Child<T>(Transform parent, T current, string name) where T : Component
		{
			if (current != null && current.transform.IsChildOf(parent))
			{
				return current;
			}
			GameObject go = Child(parent, null, name);
			T component = go.GetComponent<T>();
			return component != null ? component : go.AddComponent<T>();
		}
	}

	public static class LocalizedText
	{
		/// <summary>
		/// There is no text table: the key stands for its text.
		/// </summary>
		public static string Get(string key)
		{
			return key;
		}
	}
}
