// Stand-in for the device's platform SDK (a service that is not rebuilt here). The remote config
// comes from the environment variable GAME_MAIN_APP_URLS: this is the setting that points the
// game at an update server, such as one on this machine.
using System;
using System.Globalization;

public sealed class InternalSDK
{
	public bool isInCN() => RegionInfo.CurrentRegion.TwoLetterISORegionName == "CN";

	/// <summary>The remote config as JSON: {"urls":[{"url":…,"slash":"/","suffix":""}],"test_urls":[…]}.</summary>
	public string getMainAppUrls() => Environment.GetEnvironmentVariable("GAME_MAIN_APP_URLS");

	public void makeToast(string text) => Console.WriteLine("[toast] " + text);
}
