using UnityEngine;

namespace SRPG
{
	/// <summary>Reads JSON text into the public fields of an object.</summary>
	public static class JSONParser
	{
		public static T parseJSONObject<T>(string json)
		{
			return JsonUtility.FromJson<T>(json);
		}
	}
}
