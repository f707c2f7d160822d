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
		/// <summary>
		/// The delay t is ignored here, so the object is queued for the end of the current frame;
		/// Unity waits t seconds before destroying it.
		/// </summary>
		public static void Destroy(Object obj, float t) { Destroy(obj); }
		public static void DestroyImmediate(Object obj) { if (obj != null) EngineLoop.DestroyNow(obj); }
		/// <summary>
		/// Empty in this stub; in Unity this keeps the object alive when a new scene loads.
		/// </summary>
		public static void DontDestroyOnLoad(Object obj) { }

		/// <summary>
		/// Searches only components, so asking for GameObject gives null here and FindObjectsOfType
		/// gives an empty array, while Unity finds GameObjects too.
		/// </summary>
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
		public static T Instantiate<T>(T original, Vector3 position, Quaternion rotation) where T : Object { return (T)Instantiate((Object)original, position, rotation); }
		/// <summary>The copy has no parent unless one is given, as in the engine.</summary>
		public static Object Instantiate(Object original, Transform parent)
		{
			GameObject src = original is Component c ? c.gameObject : original as GameObject;
			if (src == null) return (Object)original.MemberwiseClone();
			GameObject copy = src.Clone(parent);
			if (original is GameObject) return copy;
			return copy.GetComponent(original.GetType());
		}
		/// <summary>The copy is placed at the world position and rotation given.</summary>
		public static Object Instantiate(Object original, Vector3 position, Quaternion rotation)
		{
			Object o = Instantiate(original, null);
			Transform t = o is GameObject g ? g.transform : (o as Component)?.transform;
			if (t != null) { t.position = position; t.rotation = rotation; }
			return o;
		}
	}

	public class GameObject : Object
	{
		internal readonly List<Component> mComponents = new List<Component>();
		private bool mActiveSelf = true;
		/// <summary>A loaded asset (prefab): never awake, found or updated; its copies are.</summary>
		internal bool mAsset;
		/// <summary>A blank placeholder for art (and its copies): it holds whatever component the code asks it for.</summary>
		internal bool mBlank;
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

		/// <summary>
		/// Copies the hierarchy as the engine does: each component gets what the engine serializes (public and
		/// [SerializeField] fields, lists and arrays copied, references into the hierarchy pointing at the copy);
		/// other fields start as in a new component. Awake runs once the whole copy is built.
		/// </summary>
		internal GameObject Clone(Transform parent)
		{
			Dictionary<Object, Object> map = new Dictionary<Object, Object>();
			GameObject copy = CloneTree(parent, name.EndsWith("(Clone)") ? name : name + "(Clone)", map);
			foreach (KeyValuePair<Object, Object> pair in map)
			{
				if (!(pair.Key is Component src) || src is Transform) continue;
				foreach (System.Reflection.FieldInfo f in JsonUtility.Fields(src.GetType())) f.SetValue(pair.Value, CopyValue(f.GetValue(src), map));
				if (src is Behaviour b && !b.enabled) ((Behaviour)pair.Value).enabled = false;
			}
			foreach (Component c in copy.GetComponentsInChildren<Component>(true)) EngineLoop.Awaken(c);
			return copy;
		}
		private GameObject CloneTree(Transform parent, string copyName, Dictionary<Object, Object> map)
		{
			GameObject copy = new GameObject(copyName);
			copy.layer = layer; copy.tag = tag; copy.mActiveSelf = mActiveSelf; copy.mBlank = mBlank;
			if (transform is RectTransform) copy.UseRectTransform();
			copy.transform.CopyFrom(transform);
			copy.transform.SetParent(parent, false);
			map[this] = copy;
			map[transform] = copy.transform;
			foreach (Component c in mComponents)
				if (!(c is Transform)) map[c] = copy.Attach((Component)Activator.CreateInstance(c.GetType()), false);
			foreach (Transform child in transform.mChildren.ToArray()) child.gameObject.CloneTree(copy.transform, child.gameObject.name, map);
			return copy;
		}
		private static object CopyValue(object v, Dictionary<Object, Object> map)
		{
			if (v is Object o) return o != null && map.TryGetValue(o, out Object m) ? m : v;
			if (v is Array a && a.Rank == 1)
			{
				Array r = (Array)a.Clone();
				for (int i = 0; i < r.Length; ++i) r.SetValue(CopyValue(a.GetValue(i), map), i);
				return r;
			}
			if (v is IList l && v.GetType().IsGenericType)
			{
				IList r = (IList)Activator.CreateInstance(v.GetType());
				foreach (object x in l) r.Add(CopyValue(x, map));
				return r;
			}
			return v;
		}

		public bool activeSelf { get { return mActiveSelf; } }
		public bool activeInHierarchy { get { return mActiveSelf && !mAsset && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }
		public void SetActive(bool value)
		{
			if (mActiveSelf == value) return;
			mActiveSelf = value;
			foreach (Component c in GetComponentsInChildren<Component>(true))
				if (value) EngineLoop.Awaken(c); else if (c is MonoBehaviour m) m.StopAllCoroutines();
		}

		public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }
		/// <summary>A RectTransform replaces the Transform; Canvas and UI components bring one, as the engine does.</summary>
		public Component AddComponent(Type type)
		{
			if (NeedsRect(type)) UseRectTransform();
			if (typeof(Transform).IsAssignableFrom(type)) return transform;
			Component c = (Component)Activator.CreateInstance(type);
			return Attach(c, true);
		}
		private static bool NeedsRect(Type type)
		{
			if (type == typeof(RectTransform) || typeof(Canvas).IsAssignableFrom(type)) return true;
			for (Type t = type; t != null; t = t.BaseType) if (t.Namespace == "UnityEngine.UI") return true;
			return false;
		}
		internal void UseRectTransform()
		{
			if (transform is RectTransform) return;
			RectTransform rt = new RectTransform();
			rt.gameObject = this;
			transform.HandOver(rt);
			transform.mDestroyed = true;
			mComponents[mComponents.IndexOf(transform)] = rt;
			transform = rt;
		}
		internal Component Attach(Component c, bool awaken)
		{
			c.gameObject = this;
			mComponents.Add(c);
			if (awaken) EngineLoop.Awaken(c);
			return c;
		}

		public T GetComponent<T>() { return (T)(object)GetComponent(typeof(T)); }
		public Component GetComponent(Type type)
		{
			Component c = mComponents.FirstOrDefault(type.IsInstanceOfType);
			bool blankAnswers = c == null && mBlank && typeof(Component).IsAssignableFrom(type) && !type.IsAbstract;
			return blankAnswers ? AddComponent(type) : c;
		}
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
		/// <summary>
		/// Checks every object up the parent chain, inactive ones included; Unity's parameterless
		/// GetComponentInParent skips inactive GameObjects.
		/// </summary>
		public T GetComponentInParent<T>()
		{
			for (Transform t = transform; t != null; t = t.parent) { T c = t.gameObject.GetComponent<T>(); if (c != null) return c; }
			return default(T);
		}

		/// <summary>
		/// Matches only the plain name in this stub; Unity's GameObject.Find also reads a name that
		/// contains '/' as a path down the hierarchy.
		/// </summary>
		public static GameObject Find(string name)
		{
			return EngineLoop.AllObjects().FirstOrDefault(g => g.name == name && g.activeInHierarchy);
		}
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
	}
}
