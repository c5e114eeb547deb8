// Stand-in for the Unity engine (a host that is not rebuilt here): the application's folders and
// platform, player preferences, logging and JSON, with only the members that the project calls.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine
{
	public enum RuntimePlatform { IPhonePlayer, Android }

	/// <summary>Set by the host, as the engine would.</summary>
	public static class Application
	{
		public static string persistentDataPath { get; set; }
		public static string streamingAssetsPath { get; set; }
		public static RuntimePlatform platform { get; set; }
	}

	/// <summary>Kept as key=value lines in a file of the persistent-data folder.</summary>
	public static class PlayerPrefs
	{
		static string FilePath => Path.Combine(Application.persistentDataPath, "playerprefs.txt");

		static Dictionary<string, string> Load() => File.Exists(FilePath)
			? File.ReadAllLines(FilePath).Select(l => l.Split('=', 2)).ToDictionary(kv => kv[0], kv => kv[1])
			: new Dictionary<string, string>();

		public static int GetInt(string key, int defaultValue) =>
			Load().TryGetValue(key, out var v) ? int.Parse(v) : defaultValue;

		public static void SetInt(string key, int value)
		{
			var prefs = Load();
			prefs[key] = value.ToString();
			Directory.CreateDirectory(Application.persistentDataPath);
			File.WriteAllLines(FilePath, prefs.Select(kv => kv.Key + "=" + kv.Value));
		}

		public static void Save() { }
	}

	public static class Debug
	{
		public static void Log(object message) => Console.WriteLine(message);
		public static void LogError(object message) => Console.Error.WriteLine(message);
	}

	public static class JsonUtility
	{
		static readonly JsonSerializerOptions options = new JsonSerializerOptions { IncludeFields = true };
		public static T FromJson<T>(string json) => JsonSerializer.Deserialize<T>(json, options);
	}
}
