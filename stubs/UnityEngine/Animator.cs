// Stand-in for Unity's Animator: keeps the parameters it is given (no animation is played).
using System;
using System.Collections.Generic;

namespace UnityEngine
{
	public class Animator : Behaviour
	{
		[NonSerialized] private readonly Dictionary<string, object> mParameters = new Dictionary<string, object>();

		public void SetBool(string name, bool value) { mParameters[name] = value; }
		public void SetInteger(string name, int value) { mParameters[name] = value; }
		public void SetFloat(string name, float value) { mParameters[name] = value; }
	}
}
