// Stand-in for the game's server API: a request is answered on the next frame, and the server keeps what it was sent.
using System.Collections.Generic;
using UnityEngine;

namespace SRPG
{
	public static class GameServer
	{
		/// <summary>A request under way: done once a frame has passed since it was sent.</summary>
		public class Request : AsyncOperation
		{
			private readonly int mFrame = Time.frameCount;

			public override bool isDone
			{
				get { return Time.frameCount > mFrame; }
			}
		}

		/// <summary>What the server was sent, as "api body", oldest first.</summary>
		public static readonly List<string> Received = new List<string>();

		public static Request Send(string api, string body)
		{
			Received.Add(api + " " + body);
			return new Request();
		}
	}
}
