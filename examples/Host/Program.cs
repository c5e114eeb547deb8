// The start: does the engine's part (folders, frames) and takes one command a line on standard input.
// Usage: Host <persistentDataPath> <streamingAssetsPath> [bundled sub-apps, comma-separated]
using System;
using System.Collections.Concurrent;
using System.Threading;
using LuaFramework;
using UnityEngine;

// Both folders must be set before the downloader singleton is first used. Fewer than two arguments
// throws here.
Application.persistentDataPath = args[0];
Application.streamingAssetsPath = args[1];
// Both platform lists get the same names, whichever platform the game reads.
if (args.Length > 2)
	AppConst.androidLocalPro = AppConst.iosLocalPro = args[2];

var game = AppUpdateAndDownloader.Instance;
game.OnProgress = pro => Console.WriteLine($"progress {pro:0.00}");
game.OnComplete = app => Console.WriteLine("complete " + app);
game.OnFail = app => Console.WriteLine("fail " + app);
game.OnNoUpdate = () => Console.WriteLine("no update");

var commands = new BlockingCollection<string>();
// ReadLine blocks, so reading runs on a background thread. CompleteAdding at end of input lets the
// loop below end once the queue is empty.
new Thread(() =>
{
	string line;
	while ((line = Console.ReadLine()) != null)
		commands.Add(line);
	commands.CompleteAdding();
}) { IsBackground = true }.Start();

LuaInterface.LuaState lua = null;
while (!commands.IsCompleted)
{
	// The 16 ms wait bounds each pass, so RunFrame keeps coroutines moving even when no command
	// arrives.
	if (commands.TryTake(out var line, 16))
	{
		// At most four words, so a local file path given to file keeps any spaces it has.
		var words = line.Trim().Split(' ', 4, StringSplitOptions.RemoveEmptyEntries);
		// The third word is the version, or 0 when it is missing. int.Parse throws on a
		// non-number, and this loop does not catch that.
		int Version() => words.Length > 2 ? int.Parse(words[2]) : 0;
		switch (words.Length > 0 ? words[0] : "")
		{
			case "init": game.InitGame(); break;
			case "subapps": game.InitLocalSubApp(); break;
			case "update": game.UpdateGame(words[1], Version()); break;
			case "download": game.DownloadSonApp(words[1], Version()); break;
			case "file":
				game.DownloadAFile(words[1], words[2], words[3], null,
					() => Console.WriteLine("file saved"), () => Console.WriteLine("file failed"));
				break;
			case "installed": Console.WriteLine(game.IsAppIsInstalled(words[1])); break;
			case "delete": game.DeleteApp(words[1]); break;
			case "cancel": game.CancelDownload(); break;
			case "lua":
				// The state is made once and reused, so globals set by one lua command remain for
				// the next.
				if (lua == null)
				{
					lua = new LuaInterface.LuaState();
					UnityEngine_UI_ScrollRect_ScrollRectEventWrap.Register(lua);
				}
				// Substring(3) drops the word lua. Only LuaException is caught, and its message is
				// printed.
				try { lua.DoString(line.Trim().Substring(3)); }
				catch (LuaInterface.LuaException e) { Console.WriteLine(e.Message); }
				break;
			// Returning ends the program. The reader thread is a background thread and does not
			// keep it running.
			case "quit": return;
			// An empty line or an unknown word prints the command list.
			default: Console.WriteLine("commands: init, subapps, update <app> [version], download <app> [version], file <app> <fileUrl> <localFile>, installed <app>, delete <app>, cancel, lua <chunk>, quit"); break;
		}
	}
	MonoBehaviour.RunFrame();
}
