/*
 * Sets up each game test: a fresh temporary root holding data, assets and srv folders, the engine
 * folders pointed at it, and the shared downloader's callbacks reset to record into lists. An
 * HttpListener on a free loopback port serves files under srv, and GAME_MAIN_APP_URLS names it as
 * the only mirror. Tests write files, call the game, then drive frames with Run until an event
 * shows up. Dispose cancels downloads, closes the listener and deletes the root.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using LuaFramework;
using UnityEngine;
using Xunit;

// The engine's state is static: the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Lays out folders, a server on 127.0.0.1 over a folder, and the game as the host joins it.</summary>
public abstract class Engine : IDisposable
{
	protected readonly string root = Directory.CreateTempSubdirectory().FullName;
	/// <summary>
	/// Every test gets the same singleton, so the constructor replaces its callbacks and cancels
	/// what an earlier test left running.
	/// </summary>
	protected readonly AppUpdateAndDownloader game = AppUpdateAndDownloader.Instance;
	protected readonly List<string> events = new List<string>();
	protected readonly List<float> progress = new List<float>();
	/// <summary>
	/// Serve enqueues on a thread-pool thread while the test reads, hence a concurrent queue.
	/// </summary>
	protected readonly ConcurrentQueue<string> requests = new ConcurrentQueue<string>();
	protected readonly string server;
	readonly HttpListener listener = new HttpListener();

	protected Engine()
	{
		Application.persistentDataPath = Data("");
		Application.streamingAssetsPath = root + "/assets";
		AppConst.UpdateMode = true;
		game.CancelDownload();
		game.OnComplete = app => events.Add("complete " + app);
		game.OnFail = app => events.Add("fail " + app);
		game.OnNoUpdate = () => events.Add("no update");
		game.OnProgress = progress.Add;

		// Port 0 lets the system pick a free port. The probe is then stopped so that the listener
		// can take that port.
		var probe = new TcpListener(IPAddress.Loopback, 0);
		probe.Start();
		server = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
		probe.Stop();
		listener.Prefixes.Add(server);
		listener.Start();
		Task.Run(Serve);
		Mirrors(server);
	}

	async Task Serve()
	{
		while (listener.IsListening)
		{
			// Closing the listener in Dispose makes this await throw, which ends the loop inside
			// the task.
			var context = await listener.GetContextAsync();
			string path = context.Request.Url.AbsolutePath;
			requests.Enqueue(path);
			// The URL path maps under srv: /ios/production/1/a.zip is read from
			// root/srv/ios/production/1/a.zip, and a missing file answers 404.
			string file = root + "/srv" + path;
			if (File.Exists(file))
				await context.Response.OutputStream.WriteAsync(File.ReadAllBytes(file));
			else
				context.Response.StatusCode = 404;
			context.Response.Close();
		}
	}

	/// <summary>
	/// Mirrors appear in the JSON in argument order, each with "/" as slash and an empty suffix.
	/// </summary>
	protected static void Mirrors(params string[] urls) =>
		Environment.SetEnvironmentVariable("GAME_MAIN_APP_URLS",
			"{\"urls\":[" + string.Join(",", Array.ConvertAll(urls, u => "{\"url\":\"" + u + "\",\"slash\":\"/\",\"suffix\":\"\"}")) + "]}");

	protected string Data(string file) => root + "/data/" + file;
	protected string Served(string file) => root + "/srv/ios/production/1/" + file;

	protected static void Write(string file, string text)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(file));
		File.WriteAllText(file, text);
	}

	/// <summary>A zip whose entries hold their own names.</summary>
	protected static void Zip(string file, params string[] entries)
	{
		Directory.CreateDirectory(Path.GetDirectoryName(file));
		using var zip = ZipFile.Open(file, ZipArchiveMode.Create);
		foreach (var entry in entries)
			using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
				writer.Write(entry);
	}

	/// <summary>A sub-app's three zips with their meta files, and its list, as a mirror serves them.</summary>
	protected void ServeApp(string app, string list)
	{
		// For app toast: toastlua.zip holds toastlua/toastlua.zip.bytes, toast.zip holds
		// toast/toast.zip.bytes, and toastraw.zip holds toastraw/toastraw.zip.bytes. Each zip's
		// .txt line is its md5, a bar, then its byte length.
		foreach (var zip in new[] { app + "lua.zip", app + ".zip", app + "raw.zip" })
		{
			Zip(Served(zip), zip.Replace(".zip", "") + "/" + zip + ".bytes");
			Write(Served(zip + ".txt"), Util.md5file(Served(zip)) + "|" + new FileInfo(Served(zip)).Length);
		}
		Write(Served(app + ".txt"), list);
	}

	protected static string Md5(string text) => Convert.ToHexString(System.Security.Cryptography.MD5.HashData(System.Text.Encoding.UTF8.GetBytes(text))).ToLowerInvariant();

	/// <summary>Runs frames until the condition holds or the seconds pass.</summary>
	protected static void Run(Func<bool> until, double seconds = 15)
	{
		// On timeout Run returns without failing; the assertions that follow catch a missing
		// result.
		var end = DateTime.Now.AddSeconds(seconds);
		while (!until() && DateTime.Now < end)
		{
			MonoBehaviour.RunFrame();
			Thread.Sleep(5);
		}
	}

	public void Dispose()
	{
		game.CancelDownload();
		listener.Close();
		Directory.Delete(root, true);
	}
}
