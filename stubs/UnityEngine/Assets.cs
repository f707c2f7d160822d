// Stand-in for Unity's assets and I/O: Resources (reads a folder; prefabs are blank placeholders), TextAsset, Texture2D, WWW (real HTTP), JsonUtility.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace UnityEngine
{
	public class TextAsset : Object
	{
		public byte[] bytes { get; private set; }
		public string text { get { return Encoding.UTF8.GetString(bytes); } }
		public TextAsset(byte[] data) { bytes = data; }
	}

	public class Texture : Object
	{
		public int width { get; protected set; }
		public int height { get; protected set; }
	}

	public class Texture2D : Texture
	{
		public Texture2D(int width, int height) { this.width = width; this.height = height; }

		/// <summary>Takes the size of a PNG image; false leaves the texture as it was.</summary>
		public bool LoadImage(byte[] data)
		{
			byte[] sig = { 137, 80, 78, 71, 13, 10, 26, 10 };
			// Only a PNG header's width and height are read and no pixels are kept; JPG data,
			// which Unity's LoadImage also decodes, gives false here.
			if (data == null || data.Length < 24 || !data.Take(8).SequenceEqual(sig) || Encoding.ASCII.GetString(data, 12, 4) != "IHDR") return false;
			width = BigEndian(data, 16);
			height = BigEndian(data, 20);
			return true;
		}
		private static int BigEndian(byte[] d, int i) { return (d[i] << 24) | (d[i + 1] << 16) | (d[i + 2] << 8) | d[i + 3]; }
	}

	public static class Resources
	{
		/// <summary>Setting: the folder that stands for the build's Resources.</summary>
		public static string Folder = "Resources";

		public static T Load<T>(string path) where T : Object { return (T)Load(path, typeof(T)); }
		private static GameObject Blank(string name) { GameObject go = new GameObject(name) { mAsset = true, mBlank = true }; go.UseRectTransform(); return go; }
		public static Object Load(string path) { return Load(path, typeof(Object)); }
		/// <summary>
		/// A prefab (GameObject or component type) is a blank placeholder asset named after the path, holding
		/// the component asked for; other assets are read from the folder.
		/// </summary>
		public static Object Load(string path, Type type)
		{
			// Unlike Unity, which gives null for a path with no asset, a prefab or component
			// request here makes a new blank object named after the path.
			if (type == typeof(GameObject) || typeof(Component).IsAssignableFrom(type))
			{
				GameObject go = Blank(Path.GetFileName(path));
				if (type == typeof(GameObject)) return go;
				Component asset = go.GetComponent(type);
				// The asset's references to other art are blank placeholders too.
				foreach (System.Reflection.FieldInfo f in type.GetFields())
				{
					bool art = f.FieldType == typeof(GameObject) || typeof(Component).IsAssignableFrom(f.FieldType);
					if (art && f.GetValue(asset) == null)
					{
						GameObject field = Blank(f.Name);
						f.SetValue(asset, f.FieldType == typeof(GameObject) ? (object)field : field.GetComponent(f.FieldType));
					}
				}
				return asset;
			}
			string dir = Path.Combine(Folder, Path.GetDirectoryName(path) ?? "");
			if (!Directory.Exists(dir)) return null;
			string file = Directory.GetFiles(dir, Path.GetFileName(path) + ".*").OrderBy(f => f).FirstOrDefault();
			if (file == null) return null;
			// Only text assets are read from files; any other type, such as Texture2D or Sprite,
			// gives null here, where Unity would load it.
			if (type.IsAssignableFrom(typeof(TextAsset))) return new TextAsset(File.ReadAllBytes(file)) { name = Path.GetFileName(path) };
			return null;
		}
	}

	public class WWW : CustomYieldInstruction, IDisposable
	{
		/// <summary>Setting: an HTTP proxy every request goes through (defaults to the http_proxy variable).</summary>
		public static string Proxy = Environment.GetEnvironmentVariable("http_proxy");

		private readonly Task<HttpResponseMessage> mTask;
		private byte[] mBytes;
		private string mError;

		public string url { get; private set; }

		public WWW(string url)
		{
			this.url = url;
			HttpClientHandler handler = new HttpClientHandler();
			if (!string.IsNullOrEmpty(Proxy)) { handler.Proxy = new WebProxy(Proxy); handler.UseProxy = true; }
			else handler.UseProxy = false;
			HttpClient client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(30) };
			mTask = client.GetAsync(url);
		}

		public bool isDone { get { return mTask.IsCompleted; } }
		public override bool keepWaiting { get { return !isDone; } }
		/// <summary>
		/// Unity's progress rises between 0 and 1 as data arrives; this stub reports only 0 or 1.
		/// </summary>
		public float progress { get { return isDone ? 1f : 0f; } }

		private void Finish()
		{
			if (mBytes != null || mError != null) return;
			try
			{
				HttpResponseMessage res = mTask.Result;
				if (!res.IsSuccessStatusCode) mError = (int)res.StatusCode + " " + res.ReasonPhrase;
				mBytes = res.Content.ReadAsByteArrayAsync().Result;
			}
			catch (Exception e)
			{
				mError = (e.InnerException ?? e).Message;
				mBytes = new byte[0];
			}
		}
		public string error { get { if (!isDone) return null; Finish(); return mError; } }
		public byte[] bytes { get { if (!isDone) return new byte[0]; Finish(); return mBytes; } }
		public string text { get { return Encoding.UTF8.GetString(bytes); } }
		/// <summary>
		/// Unity's Dispose aborts a running download; this one does nothing.
		/// </summary>
		public void Dispose() { }
	}

	/// <summary>Fills public and [SerializeField] fields only, as the engine's serializer does.</summary>
	public static class JsonUtility
	{
		public static T FromJson<T>(string json) { return (T)FromJson(json, typeof(T)); }
		public static object FromJson(string json, Type type)
		{
			using (JsonDocument doc = JsonDocument.Parse(json)) return Read(doc.RootElement, type);
		}

		internal static IEnumerable<FieldInfo> Fields(Type t)
		{
			for (; t != null && t != typeof(object); t = t.BaseType)
				foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
					if ((f.IsPublic || f.IsDefined(typeof(SerializeField))) && !f.IsDefined(typeof(NonSerializedAttribute)) && !f.IsInitOnly) yield return f;
		}

		private static void Fill(JsonElement e, object target)
		{
			if (e.ValueKind != JsonValueKind.Object) return;
			foreach (FieldInfo f in Fields(target.GetType()))
				if (e.TryGetProperty(f.Name, out JsonElement v)) f.SetValue(target, Read(v, f.FieldType));
		}

		private static object Read(JsonElement e, Type t)
		{
			if (e.ValueKind == JsonValueKind.Null) return t.IsValueType ? Activator.CreateInstance(t) : null;
			if (t == typeof(string)) return e.ValueKind == JsonValueKind.String ? e.GetString() : e.GetRawText();
			if (t == typeof(bool)) return e.ValueKind == JsonValueKind.True;
			if (t.IsEnum) return Enum.ToObject(t, e.GetInt64());
			if (t.IsPrimitive) return Convert.ChangeType(e.GetDouble(), t);
			if (t.IsArray)
			{
				if (e.ValueKind != JsonValueKind.Array) return null;
				Type et = t.GetElementType();
				JsonElement[] items = e.EnumerateArray().ToArray();
				Array a = Array.CreateInstance(et, items.Length);
				for (int i = 0; i < items.Length; ++i) a.SetValue(Read(items[i], et), i);
				return a;
			}
			if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
			{
				IList list = (IList)Activator.CreateInstance(t);
				if (e.ValueKind == JsonValueKind.Array) foreach (JsonElement item in e.EnumerateArray()) list.Add(Read(item, t.GetGenericArguments()[0]));
				return list;
			}
			// Unity's JsonUtility fills a nested class only when it is marked Serializable; here
			// any class is created and filled.
			object o = Activator.CreateInstance(t, true);
			Fill(e, o);
			return o;
		}

		public static string ToJson(object obj)
		{
			StringBuilder sb = new StringBuilder();
			Write(sb, obj);
			return sb.ToString();
		}
		private static void Write(StringBuilder sb, object o)
		{
			if (o == null) { sb.Append("null"); return; }
			if (o is string s) { sb.Append(JsonSerializer.Serialize(s)); return; }
			if (o is bool b) { sb.Append(b ? "true" : "false"); return; }
			if (o is Enum) { sb.Append(Convert.ToInt64(o)); return; }
			if (o.GetType().IsPrimitive) { sb.Append(Convert.ToString(o, System.Globalization.CultureInfo.InvariantCulture)); return; }
			if (o is IEnumerable list)
			{
				sb.Append('[');
				bool first = true;
				foreach (object item in list) { if (!first) sb.Append(','); first = false; Write(sb, item); }
				sb.Append(']');
				return;
			}
			sb.Append('{');
			bool firstField = true;
			foreach (FieldInfo f in Fields(o.GetType()))
			{
				if (!firstField) sb.Append(',');
				firstField = false;
				sb.Append('"').Append(f.Name).Append("\":");
				Write(sb, f.GetValue(o));
			}
			sb.Append('}');
		}
	}
}
