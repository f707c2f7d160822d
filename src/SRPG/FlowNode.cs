using System;
using System.Collections.Generic;
using UnityEngine;

namespace SRPG
{
	/// <summary>
	/// A node of a flow graph. Input pins reach OnActivate; ActivateOutputLinks hands an output pin on
	/// to the input pins it is linked to. A node stays disabled until it is activated.
	/// </summary>
	public abstract class FlowNode : MonoBehaviour
	{
		public enum PinTypes
		{
			Input,
			Output,
		}

		[AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
		public class Pin : Attribute
		{
			public int PinID;
			public string Name;
			public PinTypes PinType;
			public int Priority;

			public Pin(int pinID, string name, PinTypes pinType, int priority)
			{
				PinID = pinID;
				Name = name;
				PinType = pinType;
				Priority = priority;
			}
		}

		[AttributeUsage(AttributeTargets.Class)]
		public class NodeType : Attribute
		{
			public string Name;
			public int Color;

			public NodeType(string name, int color)
			{
				Name = name;
				Color = color;
			}
		}

		public class Link
		{
			public int SrcPinID;
			public FlowNode Dest;
			public int DestPinID;
		}

		public List<Link> OutputLinks = new List<Link>();

		protected FlowNode()
		{
			enabled = false;
		}

		public void AddLink(int srcPinID, FlowNode dest, int destPinID)
		{
			OutputLinks.Add(new Link { SrcPinID = srcPinID, Dest = dest, DestPinID = destPinID });
		}

		public void Activate(int pinID)
		{
			OnActivate(pinID);
		}

		public abstract void OnActivate(int pinID);

		protected void ActivateOutputLinks(int pinID)
		{
			foreach (Link link in OutputLinks.ToArray())
			{
				if (link.SrcPinID == pinID && link.Dest != null)
				{
					link.Dest.Activate(link.DestPinID);
				}
			}
		}
	}
}
