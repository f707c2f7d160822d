// Stand-in for Unity's player loop: Awake/OnEnable/Start/Update/LateUpdate/OnDestroy, coroutines, frame time.
// The host calls EngineLoop.Frame() once a frame, as the engine would run it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
	public class YieldInstruction { }
	public sealed class WaitForEndOfFrame : YieldInstruction { }
	/// <summary>
	/// Waiting treats this like a plain yield, so the coroutine resumes in the next Update pass;
	/// unlike Unity, this loop has no FixedUpdate step.
	/// </summary>
	public sealed class WaitForFixedUpdate : YieldInstruction { }
	public sealed class WaitForSeconds : YieldInstruction
	{
		internal float mSeconds;
		public WaitForSeconds(float seconds) { mSeconds = seconds; }
	}
	public abstract class CustomYieldInstruction : IEnumerator
	{
		public abstract bool keepWaiting { get; }
		public object Current { get { return null; } }
		public bool MoveNext() { return keepWaiting; }
		public void Reset() { }
	}
	public sealed class WaitUntil : CustomYieldInstruction
	{
		private readonly Func<bool> mPredicate;
		public WaitUntil(Func<bool> predicate) { mPredicate = predicate; }
		public override bool keepWaiting { get { return !mPredicate(); } }
	}
	public sealed class WaitWhile : CustomYieldInstruction
	{
		private readonly Func<bool> mPredicate;
		public WaitWhile(Func<bool> predicate) { mPredicate = predicate; }
		public override bool keepWaiting { get { return mPredicate(); } }
	}
	public class AsyncOperation : YieldInstruction
	{
		/// <summary>
		/// Unity's AsyncOperation.isDone is read-only and set by the engine; here it can be set and
		/// starts true.
		/// </summary>
		public virtual bool isDone { get; set; } = true;
		public virtual float progress { get { return isDone ? 1f : 0f; } }
	}

	public sealed class Coroutine : YieldInstruction
	{
		internal readonly Stack<IEnumerator> mStack = new Stack<IEnumerator>();
		internal MonoBehaviour mOwner;
		internal object mWait;
		internal float mWakeTime;
		internal bool mDone;
	}

	public static class Time
	{
		public static float timeScale = 1f;
		public static float unscaledDeltaTime { get; internal set; }
		public static float deltaTime { get { return unscaledDeltaTime * timeScale; } }
		public static float time { get; internal set; }
		public static float unscaledTime { get; internal set; }
		public static int frameCount { get; internal set; }
	}

	public static class EngineLoop
	{
		/// <summary>Seconds each frame lasts; the host may change it.</summary>
		public static float FrameTime = 1f / 30f;
		/// <summary>Called at the start of each frame for device stand-ins (location service, downloads and so on).</summary>
		public static event Action BeforeFrame;

		private static readonly List<GameObject> sObjects = new List<GameObject>();
		private static readonly HashSet<Component> sAwoken = new HashSet<Component>();
		private static readonly HashSet<Component> sStarted = new HashSet<Component>();
		private static readonly List<Coroutine> sCoroutines = new List<Coroutine>();
		private static readonly List<Object> sDestroyQueue = new List<Object>();
		private static readonly Dictionary<(Type, string), MethodInfo> sMethods = new Dictionary<(Type, string), MethodInfo>();

		internal static void Register(GameObject go) { sObjects.Add(go); }
		internal static IEnumerable<GameObject> AllObjects() { return sObjects.Where(g => !g.mDestroyed && !g.transform.root.gameObject.mAsset).ToArray(); }

		/// <summary>Destroys every object and resets time, as a fresh start of the engine.</summary>
		public static void Reset()
		{
			foreach (GameObject go in sObjects.ToArray()) if (go.transform.parent == null) DestroyNow(go);
			sObjects.Clear(); sAwoken.Clear(); sStarted.Clear(); sCoroutines.Clear(); sDestroyQueue.Clear();
			Time.time = 0f; Time.unscaledTime = 0f; Time.frameCount = 0; Time.timeScale = 1f; Time.unscaledDeltaTime = 0f;
		}

		internal static MethodInfo Method(Type type, string name)
		{
			if (sMethods.TryGetValue((type, name), out MethodInfo m)) return m;
			for (Type t = type; t != null && m == null; t = t.BaseType)
				m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
			return sMethods[(type, name)] = m;
		}
		internal static object Invoke(Component c, string name)
		{
			MethodInfo m = Method(c.GetType(), name);
			if (m == null) return null;
			try { return m.Invoke(c, null); }
			catch (TargetInvocationException e) { System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(e.InnerException).Throw(); return null; }
		}

		/// <summary>Awake once when the object is active, then OnEnable; Start comes before the first Update.</summary>
		internal static void Awaken(Component c)
		{
			if (c.mDestroyed || !c.gameObject.activeInHierarchy) return;
			if (sAwoken.Add(c)) Invoke(c, "Awake");
			if (c is Behaviour b && b.enabled && !c.mDestroyed) Invoke(c, "OnEnable");
		}

		private static bool Live(Component c) { return !c.mDestroyed && c.gameObject.activeInHierarchy && (!(c is Behaviour b) || b.enabled); }

		public static void Frame()
		{
			Time.unscaledDeltaTime = FrameTime;
			Time.unscaledTime += FrameTime;
			// Each frame lasts exactly FrameTime whatever real time passes; Unity measures real
			// elapsed time and caps deltaTime at Time.maximumDeltaTime.
			Time.time += Time.deltaTime;
			Time.frameCount++;
			BeforeFrame?.Invoke();
			// Unlike Unity's player loop, a frame here runs only Start, Update, LateUpdate and
			// coroutines; FixedUpdate, OnGUI and rendering callbacks are not called.
			MonoBehaviour[] behaviours = sObjects.Where(g => !g.mDestroyed).SelectMany(g => g.mComponents).OfType<MonoBehaviour>().ToArray();
			foreach (MonoBehaviour b in behaviours) if (Live(b) && sStarted.Add(b)) Invoke(b, "Start");
			foreach (MonoBehaviour b in behaviours) if (Live(b) && sStarted.Contains(b)) Invoke(b, "Update");
			StepCoroutines(false);
			foreach (MonoBehaviour b in behaviours) if (Live(b) && sStarted.Contains(b)) Invoke(b, "LateUpdate");
			StepCoroutines(true);
			foreach (Object o in sDestroyQueue.ToArray()) DestroyNow(o);
			sDestroyQueue.Clear();
		}

		/// <summary>Runs frames until the condition holds or the frame budget is spent; true when it held.</summary>
		public static bool RunUntil(Func<bool> condition, int maxFrames)
		{
			for (int i = 0; i < maxFrames; ++i)
			{
				if (condition()) return true;
				Frame();
			}
			return condition();
		}

		internal static void QueueDestroy(Object o) { if (!sDestroyQueue.Contains(o)) sDestroyQueue.Add(o); }
		internal static void DestroyNow(Object o)
		{
			if (o.mDestroyed) return;
			if (o is GameObject go)
			{
				foreach (Transform child in go.transform.mChildren.ToArray()) DestroyNow(child.gameObject);
				foreach (Component c in go.mComponents.ToArray()) if (!(c is Transform)) DestroyNow(c);
				go.transform.SetParent(null, false);
				go.mDestroyed = go.transform.mDestroyed = true;
				sObjects.Remove(go);
			}
			else if (o is Transform t) DestroyNow(t.gameObject);
			else if (o is Component c)
			{
				if (c is MonoBehaviour m) StopCoroutines(m);
				bool awoken = sAwoken.Contains(c);
				if (awoken && c is Behaviour b && b.enabled) Invoke(c, "OnDisable");
				if (awoken) Invoke(c, "OnDestroy");
				c.mDestroyed = true;
				c.gameObject.mComponents.Remove(c);
				sAwoken.Remove(c); sStarted.Remove(c);
			}
			else o.mDestroyed = true;
		}

		internal static Coroutine StartCoroutine(MonoBehaviour owner, IEnumerator routine)
		{
			Coroutine co = new Coroutine { mOwner = owner };
			co.mStack.Push(routine);
			Step(co);
			if (!co.mDone) sCoroutines.Add(co);
			return co;
		}
		internal static void StopCoroutines(MonoBehaviour owner) { foreach (Coroutine co in sCoroutines) if (co.mOwner == (object)owner) co.mDone = true; }

		private static bool Waiting(Coroutine co, bool endOfFrame)
		{
			object w = co.mWait;
			if (w is WaitForEndOfFrame) return !endOfFrame;
			if (endOfFrame) return true;
			if (w is WaitForSeconds) return Time.time < co.mWakeTime;
			if (w is Coroutine c) return !c.mDone;
			if (w is CustomYieldInstruction y) return y.keepWaiting;
			if (w is AsyncOperation a) return !a.isDone;
			return false;
		}

		private static void StepCoroutines(bool endOfFrame)
		{
			foreach (Coroutine co in sCoroutines.ToArray())
			{
				if (co.mDone || co.mOwner.mDestroyed || !co.mOwner.gameObject.activeInHierarchy) { co.mDone = true; continue; }
				if (!Waiting(co, endOfFrame)) Step(co);
			}
			sCoroutines.RemoveAll(c => c.mDone);
		}

		/// <summary>Runs the routine to its next yield; nested routines run in place of their parent.</summary>
		private static void Step(Coroutine co)
		{
			co.mWait = null;
			while (co.mStack.Count > 0 && !co.mDone)
			{
				IEnumerator top = co.mStack.Peek();
				if (!top.MoveNext()) { co.mStack.Pop(); continue; }
				object cur = top.Current;
				if (cur is IEnumerator nested && !(cur is CustomYieldInstruction)) { co.mStack.Push(nested); continue; }
				co.mWait = cur;
				if (cur is WaitForSeconds s) co.mWakeTime = Time.time + s.mSeconds;
				return;
			}
			co.mDone = true;
		}
	}

	public static class Debug
	{
		public static void Log(object message) { Console.WriteLine(message); }
		public static void LogWarning(object message) { Console.WriteLine("Warning: " + message); }
		public static void LogError(object message) { Console.WriteLine("Error: " + message); }
		/// <summary>
		/// Unity logs an assertion failure when the condition is false; this stub ignores the
		/// condition.
		/// </summary>
		public static void Assert(bool condition) { }
	}
}
