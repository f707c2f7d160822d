/*
 * Tests the SmartBeat user and build setup and the limited shop list reader. Resources makes a
 * fresh temporary directory, optionally holding build and revision text files, and the setup run
 * reads it through the --resources option.
 */
using System.IO;
using SRPG;
using UnityEngine;
using Xunit;

public class SmartBeatAndShopTests
{
	/// <summary>
	/// A random name gives every call its own directory, so files from the with-files case cannot
	/// reach the empty case.
	/// </summary>
	private static string Resources(bool withFiles)
	{
		string dir = Path.Combine(Path.GetTempPath(), "res-" + Path.GetRandomFileName());
		Directory.CreateDirectory(dir);
		if (withFiles)
		{
			File.WriteAllText(Path.Combine(dir, "build.txt"), "b-77");
			File.WriteAllText(Path.Combine(dir, "revision.txt"), "r-9");
		}
		return dir;
	}

	[Fact]
	public void SetupUserInfoHandsTheCustomerIdToTheSdk()
	{
		GlobalVars.CustomerID = "C-42";
		MySmartBeat.SetupUserInfo();
		Assert.Equal("C-42", SmartBeat.SmartBeat.UserId);
	}

	[Fact]
	public void SetupBuildInfoAddsPresentResourcesAndAPositiveRevisionOnly()
	{
		// ExtraData is static and shared, so it is cleared before each run.
		SmartBeat.SmartBeat.ExtraData.Clear();
		// A revision of 12 is positive, so it appears as the asset entry.
		SmartBeatHost.Run(Program.Options(new[] { "--resources", Resources(true), "--revision", "12" }));
		Assert.Equal("b-77", SmartBeat.SmartBeat.ExtraData["build"]);
		Assert.Equal("r-9", SmartBeat.SmartBeat.ExtraData["revision"]);
		Assert.Equal("12", SmartBeat.SmartBeat.ExtraData["asset"]);

		SmartBeat.SmartBeat.ExtraData.Clear();
		// With no files and revision 0, no entry is added at all.
		SmartBeatHost.Run(Program.Options(new[] { "--resources", Resources(false), "--revision", "0" }));
		Assert.Empty(SmartBeat.SmartBeat.ExtraData);
	}

	[Fact]
	public void ShopListFillsPublicFieldsAndLeavesPrivateOnesAtDefaults()
	{
		string path = Path.GetTempFileName();
		File.WriteAllText(path, "{\"shops\":[{\"id\":7,\"gname\":\"g\",\"yymmddhhmm\":2612131200,\"start\":5,\"end\":6," +
			"\"info\":{\"rare\":\"SR\",\"title\":\"t\",\"msg\":\"m\",\"gold\":100,\"cost\":{\"gold\":500}}}]}");
		JSON_LimitedShopListArray list = ShopListHost.Read(path);
		JSON_LimitedShopListArray.List shop = Assert.Single(list.shops);
		Assert.Equal(7, shop.id);
		Assert.Equal(2612131200L, shop.yymmddhhmm);
		Assert.Equal(6L, shop.end);
		Assert.Equal("SR", shop.info.rare);
		// Reflection reads the non-public gold and cost fields. They are present in the JSON, yet
		// they stay at 0 and null, which shows the reader fills public fields only.
		System.Type info = typeof(JSON_LimitedShopListArray.List.JSON_LimitedShopListInfo);
		System.Reflection.BindingFlags priv = System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic;
		Assert.Equal(0, info.GetField("gold", priv).GetValue(shop.info));
		Assert.Null(info.GetField("cost", priv).GetValue(shop.info));
	}
}
