/*
 * Command-line entry point: the first argument picks a mode, and the rest are parsed into one
 * options dictionary that goes to that mode's Run. The gps mode wires a GetGPS node to a
 * PrintNode, sets up the simulated device, runs frames until an output fires or MyGPS times out,
 * and prints the fix, a distance and a map texture. The smartbeat mode sets up user and build info
 * and prints the SDK's values, shoplist dumps a JSON shop list field by field, and battle hands
 * over to BattleHost.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using SRPG;
using UnityEngine;

/// <summary>Does Unity's part for one start: builds the objects, runs the frames, prints what happens.</summary>
public static class Program
{
	/// <summary>
	/// Returns 2 when no arguments are given or the mode is unknown; otherwise it returns the
	/// mode's own result.
	/// </summary>
	public static int Main(string[] args)
	{
		if (args.Length == 0)
		{
			Console.WriteLine("usage: Host gps|smartbeat|shoplist|battle [options]  (see README)");
			return 2;
		}
		// args[0] is the mode, so only the words after it are parsed.
		Dictionary<string, string> opts = Options(args.Skip(1).ToArray());
		switch (args[0])
		{
			case "gps": return GpsHost.Run(opts);
			case "smartbeat": return SmartBeatHost.Run(opts);
			case "shoplist": return ShopListHost.Run(opts);
			case "battle": return BattleHost.Run(opts);
		}
		Console.WriteLine("unknown mode " + args[0]);
		return 2;
	}

	/// <summary>--name value pairs; a flag with no value is "true"; a bare word is the next "arg0", "arg1"...</summary>
	public static Dictionary<string, string> Options(string[] args)
	{
		Dictionary<string, string> opts = new Dictionary<string, string>();
		// Counts bare words so that each one gets the next argN key.
		int bare = 0;
		for (int i = 0; i < args.Length; ++i)
		{
			// Example: "data.json Q1 --frames 500 --auto" gives arg0=data.json, arg1=Q1,
			// frames=500 and auto=true.
			if (!args[i].StartsWith("--")) { opts["arg" + bare++] = args[i]; continue; }
			// A following word that starts with "--" counts as the next option, so such a word can
			// never be given as a value.
			bool hasValue = i + 1 < args.Length && !args[i + 1].StartsWith("--");
			// A repeated option overwrites the earlier one, so the last value wins.
			opts[args[i].Substring(2)] = hasValue ? args[++i] : "true";
		}
		return opts;
	}
}

/// <summary>Prints which of its input pins an output was linked to.</summary>
public class PrintNode : FlowNode
{
	/// <summary>
	/// Pins are kept in arrival order; GpsHost polls Count and Contains on this list.
	/// </summary>
	public readonly List<int> Fired = new List<int>();

	public override void OnActivate(int pinID)
	{
		Fired.Add(pinID);
		Console.WriteLine("output fired: pin " + pinID);
	}
}

public static class GpsHost
{
	/// <summary>A flow graph with a GetGPS node whose outputs all lead to a PrintNode.</summary>
	public static FlowNode_GetGPS BuildGraph(out PrintNode printer)
	{
		GameObject graph = new GameObject("FlowGraph");
		FlowNode_GetGPS node = graph.AddComponent<FlowNode_GetGPS>();
		printer = graph.AddComponent<PrintNode>();
		// Each output pin links to the printer's input pin of the same number, so the printed pin
		// matches the GetGPS output pin.
		foreach (int pin in new[] { 1, 2, 3, 101 })
		{
			node.AddLink(pin, printer, pin);
		}
		return node;
	}

	public static LocationInfo ParseFix(string s)
	{
		string[] p = s.Split(',');
		// The text is "latitude,longitude" parsed in the invariant culture, so the decimal mark is
		// always a dot; fewer than two parts makes the indexing throw.
		return new LocationInfo { latitude = float.Parse(p[0], CultureInfo.InvariantCulture), longitude = float.Parse(p[1], CultureInfo.InvariantCulture) };
	}

	/// <summary>The device settings: the fix, the permission answer, the location switch, the network.</summary>
	public static void SetDevice(Dictionary<string, string> o)
	{
		// The device and permission state are reset first, so any option left out falls back to
		// its default instead of the previous run's value.
		Input.ResetDevice();
		EnableGPS.Reset();
		if (o.ContainsKey("fix")) Input.location.DeviceFix = ParseFix(o["fix"]);
		if (o.ContainsKey("fix-frames")) Input.location.FramesToFix = int.Parse(o["fix-frames"]);
		Input.location.DeviceFails = o.ContainsKey("device-fails");
		Input.location.isEnabledByUser = !o.ContainsKey("location-off");
		// Enum.Parse matches member names with case and throws on an unknown name.
		if (o.ContainsKey("permission")) EnableGPS.Answer = (EnableGPS.EState)Enum.Parse(typeof(EnableGPS.EState), o["permission"]);
		Application.internetReachability = o.ContainsKey("no-network") ? NetworkReachability.NotReachable : NetworkReachability.ReachableViaLocalAreaNetwork;
	}

	public static int Run(Dictionary<string, string> o)
	{
		EngineLoop.Reset();
		SetDevice(o);
		PrintNode printer;
		FlowNode_GetGPS node = BuildGraph(out printer);
		node.Activate(0);
		// The first wait ends when an output fires or MyGPS reaches TIME_OUT; the budget is --stop
		// or 2000 frames.
		bool fired = EngineLoop.RunUntil(() => printer.Fired.Count > 0 || MyGPS.Instance.State == MyGPS.EState.TIME_OUT, o.ContainsKey("stop") ? int.Parse(o["stop"]) : 2000);
		// If the first wait ended on TIME_OUT with nothing fired, up to 30 more frames give the
		// node time to fire an output; otherwise the budget is 0.
		fired = EngineLoop.RunUntil(() => printer.Fired.Count > 0, fired && printer.Fired.Count == 0 ? 30 : 0);
		Console.WriteLine(string.Format("after {0} frames ({1:F1} s): MyGPS state {2}", Time.frameCount, Time.time, MyGPS.Instance.State));
		// Pin 100 is activated only when nothing fired and --stop was given.
		if (!fired && o.ContainsKey("stop"))
		{
			Console.WriteLine("activating pin 100 (Stop)");
			node.Activate(100);
		}
		// Fix details are printed only once output pin 1 has fired.
		if (printer.Fired.Contains(1))
		{
			Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "fix: latitude {0}, longitude {1}", MyGPS.Instance.Latitude, MyGPS.Instance.Longitude));
			if (o.ContainsKey("fix2"))
			{
				Console.WriteLine(string.Format(CultureInfo.InvariantCulture, "CalcDistance to {0}: {1:F1} m", o["fix2"], MyGPS.Instance.CalcDistance(Input.location.lastData, ParseFix(o["fix2"]))));
			}
			if (o.ContainsKey("map-server"))
			{
				// Points the map request at the given server before it is sent.
				WWW.Proxy = o["map-server"];
				MyGPS.Instance.RequestGoogleMap(MyGPS.Instance.Latitude, MyGPS.Instance.Longitude);
				WaitForMap();
				Texture2D tex = MyGPS.Instance.GoogleMapTex;
				Console.WriteLine(tex == null ? "map: no texture" : string.Format("map texture: {0}x{1}", tex.width, tex.height));
			}
		}
		return 0;
	}

	/// <summary>Runs frames in real time until the map request is over (10 s at most).</summary>
	public static void WaitForMap()
	{
		// The wait is bounded by wall-clock time, not by a frame count.
		DateTime end = DateTime.Now.AddSeconds(10);
		while (MyGPS.Instance.IsLoadingGoogleMapTex && DateTime.Now < end)
		{
			EngineLoop.Frame();
			Thread.Sleep(5);
		}
	}
}

public static class SmartBeatHost
{
	public static int Run(Dictionary<string, string> o)
	{
		GlobalVars.CustomerID = o.ContainsKey("customer") ? o["customer"] : null;
		// Falls back to "Resources" when no folder is given.
		Resources.Folder = o.ContainsKey("resources") ? o["resources"] : "Resources";
		AssetManager.AssetRevision = o.ContainsKey("revision") ? int.Parse(o["revision"]) : 0;
		MySmartBeat.SetupUserInfo();
		MySmartBeat.SetupBuildInfo();
		Console.WriteLine("SDK user id: " + (SmartBeat.SmartBeat.UserId ?? "(none)"));
		foreach (KeyValuePair<string, string> kv in SmartBeat.SmartBeat.ExtraData)
		{
			Console.WriteLine("SDK extra data: " + kv.Key + " = " + kv.Value.Trim());
		}
		return 0;
	}
}

public static class ShopListHost
{
	public static JSON_LimitedShopListArray Read(string path)
	{
		return JsonUtility.FromJson<JSON_LimitedShopListArray>(File.ReadAllText(path));
	}

	public static int Run(Dictionary<string, string> o)
	{
		JSON_LimitedShopListArray list = Read(o["arg0"]);
		Dump("shops", list.shops, "");
		return 0;
	}

	/// <summary>Prints every field, private ones too, so what the reader left unfilled shows.</summary>
	public static void Dump(string name, object value, string indent)
	{
		// Nulls, strings and primitives end the recursion on one line; a null prints as "null".
		if (value == null || value is string || value.GetType().IsPrimitive)
		{
			Console.WriteLine(indent + name + " = " + (value ?? "null"));
			return;
		}
		if (value is Array a)
		{
			Console.WriteLine(indent + name + " [" + a.Length + "]");
			// Each element is printed under its index, indented two spaces deeper.
			for (int i = 0; i < a.Length; ++i) Dump("[" + i + "]", a.GetValue(i), indent + "  ");
			return;
		}
		Console.WriteLine(indent + name + ":");
		// Both public and non-public instance fields are listed, so fields the JSON reader left at
		// their defaults show up too.
		foreach (FieldInfo f in value.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
		{
			Dump((f.IsPublic ? "" : "(private) ") + f.Name, f.GetValue(value), indent + "  ");
		}
	}
}
