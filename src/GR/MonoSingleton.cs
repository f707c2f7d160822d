using UnityEngine;

namespace GR
{
	/// <summary>
	/// One component of T for the whole game. Instance finds it, or makes it on a new GameObject on first
	/// use; Initialize runs when it wakes and Release when it goes.
	/// </summary>
	public abstract class MonoSingleton<T> : MonoBehaviour where T : MonoSingleton<T>
	{
		private static T sInstance;

		public static T Instance
		{
			get
			{
				if (sInstance == null)
				{
					sInstance = FindObjectOfType<T>();
					if (sInstance == null)
					{
						new GameObject(typeof(T).Name).AddComponent<T>();
					}
				}
				return sInstance;
			}
		}

		protected virtual void Awake()
		{
			if (sInstance != null && sInstance != this)
			{
				Destroy(this);
				return;
			}
			sInstance = (T)this;
			Initialize();
		}

		protected virtual void OnDestroy()
		{
			if (sInstance == this)
			{
				Release();
				sInstance = null;
			}
		}

		protected abstract void Initialize();
		protected abstract void Release();
	}
}
