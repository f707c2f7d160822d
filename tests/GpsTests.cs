using System.Collections.Generic;
using System.Globalization;
using SRPG;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

public class GpsTests
{
	private static FlowNode_GetGPS Start(string[] device, out PrintNode printer)
	{
		EngineLoop.Reset();
		GpsHost.SetDevice(Program.Options(device));
		return GpsHost.BuildGraph(out printer);
	}

	private static List<int> RunLookup(params string[] device)
	{
		PrintNode printer;
		FlowNode_GetGPS node = Start(device, out printer);
		node.Activate(0);
		EngineLoop.RunUntil(() => printer.Fired.Count > 0, 100);
		EngineLoop.RunUntil(() => false, 5);
		return printer.Fired;
	}

	[Fact]
	public void SuccessFiresWithTheFix()
	{
		Assert.Equal(new[] { 1 }, RunLookup("--fix", "35.5,139.25"));
		Assert.Equal(35.5f, MyGPS.Instance.Latitude);
		Assert.Equal(139.25f, MyGPS.Instance.Longitude);
	}

	[Theory]
	[InlineData("--permission", "DENIED")]
	[InlineData("--location-off", "")]
	public void RefusedPermissionOrSwitchOffFiresDenied(string setting, string value)
	{
		Assert.Equal(new[] { 3 }, RunLookup("--fix", "1,2", setting, value));
	}

	[Theory]
	[InlineData("--no-network")]
	[InlineData("--device-fails")]
	public void NoNetworkOrDeviceFailureFiresFailure(string setting)
	{
		Assert.Equal(new[] { 2 }, RunLookup("--fix", "1,2", setting));
	}

	[Fact]
	public void AtTheTimeoutFailureFiresAndTheLookupStops()
	{
		PrintNode printer;
		FlowNode_GetGPS node = Start(new[] { "--fix", "1,2", "--fix-frames", "100000" }, out printer);
		node.Activate(0);
		Assert.True(EngineLoop.RunUntil(() => printer.Fired.Count > 0, 2000));
		Assert.True(Time.time >= 30f);
		Assert.Equal(new[] { 2 }, printer.Fired);
		Assert.Equal(LocationServiceStatus.Stopped, Input.location.status);
		node.Activate(100);
		Assert.Equal(new[] { 2 }, printer.Fired);
		Assert.Equal(MyGPS.EState.NOP, MyGPS.Instance.State);
	}

	[Fact]
	public void StopOnAnIdleNodeFiresNothing()
	{
		PrintNode printer;
		FlowNode_GetGPS node = Start(new string[0], out printer);
		node.Activate(100);
		EngineLoop.RunUntil(() => false, 5);
		Assert.Empty(printer.Fired);
	}

	[Fact]
	public void CalcDistanceOfAHundredthOfADegreeNearTheEquator()
	{
		EngineLoop.Reset();
		double d = MyGPS.Instance.CalcDistance(new LocationInfo { latitude = 0f }, new LocationInfo { latitude = 0.01f });
		Assert.InRange(d, 1105.0, 1107.0);
	}

	[Fact]
	public void GoogleMapLoadsFromTheServerAndAFailedRequestKeepsThePreviousTexture()
	{
		EngineLoop.Reset();
		StaticMapServer server = new StaticMapServer(0);
		WWW.Proxy = "http://127.0.0.1:" + server.Port;
		Assert.True(MyGPS.Instance.RequestGoogleMap(35.5, 139.25));
		GpsHost.WaitForMap();
		Texture2D first = MyGPS.Instance.GoogleMapTex;
		Assert.Equal(512, first.width);
		Assert.Equal(512, first.height);

		server.Stop();
		MyGPS.Instance.RequestGoogleMap(35.5, 139.25);
		GpsHost.WaitForMap();
		Assert.False(MyGPS.Instance.IsLoadingGoogleMapTex);
		Assert.Same(first, MyGPS.Instance.GoogleMapTex);

		server = new StaticMapServer(0);
		WWW.Proxy = "http://127.0.0.1:" + server.Port;
		MyGPS.Instance.RequestGoogleMap(35.5, 139.25);
		GpsHost.WaitForMap();
		Assert.NotSame(first, MyGPS.Instance.GoogleMapTex);
		Assert.Equal(512, MyGPS.Instance.GoogleMapTex.width);
		server.Stop();
		WWW.Proxy = null;
	}

	[Fact]
	public void GoogleMapCenterIsSentWithAPointUnderACommaLocale()
	{
		EngineLoop.Reset();
		CultureInfo before = CultureInfo.CurrentCulture;
		CultureInfo comma = (CultureInfo)CultureInfo.InvariantCulture.Clone();
		comma.NumberFormat.NumberDecimalSeparator = ",";
		StaticMapServer server = new StaticMapServer(0);
		WWW.Proxy = "http://127.0.0.1:" + server.Port;
		try
		{
			CultureInfo.CurrentCulture = comma;
			MyGPS.Instance.RequestGoogleMap(35.5, 139.25);
			GpsHost.WaitForMap();
		}
		finally
		{
			CultureInfo.CurrentCulture = before;
			server.Stop();
			WWW.Proxy = null;
		}
		Assert.NotNull(MyGPS.Instance.GoogleMapTex);
	}
}
