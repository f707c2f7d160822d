// Stand-in for Unity's object model: Object, GameObject, Component, Behaviour and MonoBehaviour.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
	[AttributeUsage(AttributeTargets.Field)]
	public class SerializeField : Attribute { }

	public class Object
	{
		internal bool mDestroyed;
		public string name { get; set; }

		public static bool operator ==(Object a, Object b)
		{
			bool aNull = a is null || a.mDestroyed, bNull = b is null || b.mDestroyed;
			if (aNull || bNull) return aNull == bNull;
			return ReferenceEquals(a, b);
		}
		public static bool operator !=(Object a, Object b) { return !(a == b); }
		public static implicit operator bool(Object o) { return o != null; }
		public override bool Equals(object o) { return o is Object u ? this == u : (o == null && this == null); }
		public override int GetHashCode() { return base.GetHashCode(); }

		/// <summary>Destroyed at the end of the frame, as in the engine.</summary>
		public static void Destroy(Object obj) { if (obj != null) EngineLoop.QueueDestroy(obj); }
		public static void Destroy(Object obj, float t) { Destroy(obj); }
		public static void DestroyImmediate(Object obj) { if (obj != null) EngineLoop.DestroyNow(obj); }
		public static void DontDestroyOnLoad(Object obj) { }

		public static T FindObjectOfType<T>() where T : Object
		{
			return EngineLoop.AllObjects().SelectMany(g => g.mComponents).OfType<T>().FirstOrDefault();
		}
		public static T[] FindObjectsOfType<T>() where T : Object
		{
			return EngineLoop.AllObjects().SelectMany(g => g.mComponents).OfType<T>().ToArray();
		}

		public static T Instantiate<T>(T original) where T : Object { return (T)Instantiate((Object)original, null); }
		public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Instantiate((Object)original, parent); }
		public static Object Instantiate(Object original) { return Instantiate(original, null); }
		public static Object Instantiate(Object original, Transform parent)
		{
			GameObject src = original is Component c ? c.gameObject : original as GameObject;
			if (src == null) return (Object)original.MemberwiseClone();
			GameObject copy = src.Clone(parent);
			if (original is GameObject) return copy;
			return copy.GetComponent(original.GetType());
		}
	}

	public class GameObject : Object
	{
		internal readonly List<Component> mComponents = new List<Component>();
		private bool mActiveSelf = true;
		public int layer;
		public string tag = "Untagged";
		public Transform transform { get; private set; }
		public GameObject gameObject { get { return this; } }

		public GameObject() : this("New Game Object") { }
		public GameObject(string name, params Type[] components)
		{
			this.name = name;
			transform = new Transform();
			transform.gameObject = this;
			mComponents.Add(transform);
			EngineLoop.Register(this);
			foreach (Type t in components) AddComponent(t);
		}

		internal GameObject Clone(Transform parent)
		{
			GameObject copy = new GameObject(name.EndsWith("(Clone)") ? name : name + "(Clone)");
			copy.layer = layer; copy.tag = tag; copy.mActiveSelf = mActiveSelf;
			copy.transform.CopyFrom(transform);
			copy.transform.SetParent(parent ?? transform.parent, false);
			foreach (Component c in mComponents)
			{
				if (c is Transform) continue;
				Component n = (Component)Activator.CreateInstance(c.GetType());
				foreach (var f in c.GetType().GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic).Where(f => f.DeclaringType != typeof(Object) && f.DeclaringType != typeof(Component)))
					f.SetValue(n, f.GetValue(c));
				copy.Attach(n, false);
			}
			foreach (Transform child in transform.mChildren.ToArray()) child.gameObject.Clone(copy.transform).name = child.gameObject.name;
			foreach (Component c in copy.mComponents.ToArray()) EngineLoop.Awaken(c);
			return copy;
		}

		public bool activeSelf { get { return mActiveSelf; } }
		public bool activeInHierarchy { get { return mActiveSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
		public void SetActive(bool value)
		{
			if (mActiveSelf == value) return;
			mActiveSelf = value;
			foreach (Component c in GetComponentsInChildren<Component>(true))
				if (value) EngineLoop.Awaken(c); else if (c is MonoBehaviour m) m.StopAllCoroutines();
		}

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
		public Component AddComponent(Type type)
		{
			Component c = (Component)Activator.CreateInstance(type);
			return Attach(c, true);
		}
		internal Component Attach(Component c, bool awaken)
		{
			c.gameObject = this;
			mComponents.Add(c);
			if (awaken) EngineLoop.Awaken(c);
			return c;
		}

		public T GetComponent<T>() { return mComponents.OfType<T>().FirstOrDefault(); }
		public Component GetComponent(Type type) { return mComponents.FirstOrDefault(type.IsInstanceOfType); }
		public T[] GetComponents<T>() { return mComponents.OfType<T>().ToArray(); }
		public T GetComponentInChildren<T>(bool includeInactive = false) { return GetComponentsInChildren<T>(includeInactive).FirstOrDefault(); }
		public T[] GetComponentsInChildren<T>(bool includeInactive = false)
		{
			List<T> list = new List<T>();
			Collect(list, includeInactive);
			return list.ToArray();
		}
		private void Collect<T>(List<T> list, bool includeInactive)
		{
			if (!includeInactive && !activeInHierarchy) return;
			list.AddRange(mComponents.OfType<T>());
			foreach (Transform child in transform.mChildren) child.gameObject.Collect(list, includeInactive);
		}
		public T GetComponentInParent<T>()
		{
			for (Transform t = transform; t != null; t = t.parent) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
			return default(T);
		}

		public static GameObject Find(string name)
		{
			return EngineLoop.AllObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
		}
		public void SendMessage(string methodName) { foreach (Component c in mComponents.ToArray()) EngineLoop.Invoke(c, methodName); }
	}

	public class Component : Object
	{
		public GameObject gameObject { get; internal set; }
		public Transform transform { get { return gameObject.transform; } }
		public string tag { get { return gameObject.tag; } }
		public new string name { get { return gameObject.name; } set { gameObject.name = value; } }
		public T GetComponent<T>() { return gameObject.GetComponent<T>(); }
		public Component GetComponent(Type type) { return gameObject.GetComponent(type); }
		public T[] GetComponents<T>() { return gameObject.GetComponents<T>(); }
		public T GetComponentInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentInChildren<T>(includeInactive); }
		public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
		public T GetComponentInParent<T>() { return gameObject.GetComponentInParent<T>(); }
	}

	public class Behaviour : Component
	{
		private bool mEnabled = true;
		public bool enabled
		{
			get { return mEnabled; }
			set { if (mEnabled == value) return; mEnabled = value; if (value) EngineLoop.Awaken(this); }
		}
		public bool isActiveAndEnabled { get { return mEnabled && gameObject != null && gameObject.activeInHierarchy; } }
	}

	public class MonoBehaviour : Behaviour
	{
		public Coroutine StartCoroutine(IEnumerator routine) { return EngineLoop.StartCoroutine(this, routine); }
		public void StopCoroutine(Coroutine routine) { if (routine != null) routine.mDone = true; }
		public void StopAllCoroutines() { EngineLoop.StopCoroutines(this); }
		public static void print(object message) { Debug.Log(message); }
	}
}
