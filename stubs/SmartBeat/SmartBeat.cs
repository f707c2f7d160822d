// Stand-in for the SmartBeat crash-report SDK: keeps the user id and extra data a crash report would carry.
using System.Collections.Generic;

namespace SmartBeat
{
	public static class SmartBeat
	{
		public static string UserId { get; private set; }
		public static readonly Dictionary<string, string> ExtraData = new Dictionary<string, string>();

		public static void setUserId(string userId)
		{
			UserId = userId;
		}

		public static void addExtraData(string key, string value)
		{
			ExtraData[key] = value;
		}
	}
}
