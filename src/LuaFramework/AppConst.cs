using System;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;

namespace LuaFramework
{
	/// <summary>The game's settings; the host and the tests may set them.</summary>
	public static class AppConst
	{
		public class Config
		{
			/// <summary>When set, the mirrors built into the game are used and the remote config is not asked for.</summary>
			public bool testLocalUrl;
		}

		public static bool DebugMode = false;
		public static bool UpdateMode = true;
		public static int resVersion = 1;
		public static int wrapVersion = 1;
		public static Config config = new Config();

		/// <summary>Comma-separated names of the sub-apps bundled in streaming assets.</summary>
		public static string androidLocalPro = string.Empty;
		public static string iosLocalPro = string.Empty;

		public static string getAndroidLocalPro() => androidLocalPro;
		public static string getIosLocalPro() => iosLocalPro;
	}

	public static class ResManager
	{
		/// <summary>The streaming-assets folder as a URL that WWW reads, ending in '/'.</summary>
		public static string streamingAssetPath => Application.platform == RuntimePlatform.Android
			? Application.streamingAssetsPath + "/"
			: "file://" + Application.streamingAssetsPath + "/";
	}

	public static class Util
	{
		/// <summary>The lower-case hex md5 of a file.</summary>
		public static string md5file(string file)
		{
			using (var stream = File.OpenRead(file))
				return Convert.ToHexString(MD5.HashData(stream)).ToLowerInvariant();
		}
	}
}
