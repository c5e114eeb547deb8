/*
 * Runs the downloader against the loopback server. The tests cover an update by comparing md5
 * lists, failure without a list, UpdateMode off, whole-package install when many files change,
 * sub-app installs and their failures, a single file from the chosen mirror, cancelling, and
 * falling back past a dead mirror.
 */
using System.IO;
using System.Linq;
using LuaFramework;
using Xunit;

public sealed class NetworkTests : Engine
{
	void ServeMainApp()
	{
		// The list holds one line per file, the path, a bar, then the md5 of that file's text.
		Write(Served("mainapp.zip.txt"), "x|1");
		Write(Served("mainapp/keep.bytes"), "keep");
		Write(Served("mainapp/change.bytes"), "changed");
		Write(Served("mainapp/new.bytes"), "new");
		Write(Served("mainapp.txt"), string.Join("\n", new[] { "keep", "change", "new" }.Select(f => "mainapp/" + f + ".bytes|" + Md5(File.ReadAllText(Served("mainapp/" + f + ".bytes"))))));
	}

	[Fact]
	public void UpdateGameDownloadsChangedFilesThenReportsNoUpdate()
	{
		ServeMainApp();
		// keep matches the server, change holds old text and new is missing, so only change and
		// new should be fetched.
		Write(Data("mainapp/keep.bytes"), "keep");
		Write(Data("mainapp/change.bytes"), "old");
		Write(Data("mainapp.txt"), "mainapp/keep.bytes|" + Md5("keep") + "\nmainapp/change.bytes|" + Md5("old"));

		game.UpdateGame("mainapp", 0);
		Run(() => events.Count > 0);
		Assert.Equal(new[] { "complete mainapp" }, events);
		Assert.Equal("changed", File.ReadAllText(Data("mainapp/change.bytes")));
		Assert.Equal("new", File.ReadAllText(Data("mainapp/new.bytes")));
		Assert.DoesNotContain("/ios/production/1/mainapp/keep.bytes", requests);
		// TrimEnd allows for a trailing newline in the local copy.
		Assert.Equal(File.ReadAllText(Served("mainapp.txt")), File.ReadAllText(Data("mainapp.txt")).TrimEnd());

		// With local and served lists now equal, a second update reports no update.
		game.UpdateGame("mainapp", 0);
		Run(() => events.Count > 1);
		Assert.Equal("no update", events[1]);
	}

	[Fact]
	public void UpdateGameFailsWithoutTheListAndCompletesAtOnceWithUpdateModeOff()
	{
		// Only ghost.zip.txt is served, with no list: the update reports fail and then complete.
		// With UpdateMode off it completes with no request, so the count stays at two.
		Write(Served("ghost.zip.txt"), "x|1");
		game.UpdateGame("ghost", 0);
		Run(() => events.Count > 1);
		Assert.Equal(new[] { "fail ghost", "complete ghost" }, events);

		AppConst.UpdateMode = false;
		game.UpdateGame("ghost", 0);
		Run(() => events.Count > 2);
		Assert.Equal("complete ghost", events[2]);
		Assert.Equal(2, requests.Count);
	}

	[Fact]
	public void UpdateGameTakesTheWholePackageWhenOverThirtyFilesOfASubAppChange()
	{
		// All 31 listed files are absent locally. The update must install big.zip whole and never
		// request a single file. big.zip.txt is then replaced with a line that differs from the
		// served zip.
		ServeApp("big", string.Join("\n", Enumerable.Range(0, 31).Select(i => "big/" + i + ".bytes|" + Md5(i.ToString()))));
		Write(Served("big.zip.txt"), Md5("zip") + "|3");
		game.UpdateGame("big", 0);
		Run(() => events.Count > 0);
		Assert.Equal(new[] { "complete big" }, events);
		Assert.True(File.Exists(Data("big/big.zip.bytes")));
		Assert.DoesNotContain("/ios/production/1/big/0.bytes", requests);
	}

	[Fact]
	public void DownloadSonAppInstallsTheThreeZipsAndItsList()
	{
		// The served list must be copied to toast.txt, no zip may stay in data, and the last
		// progress value must be 1.
		ServeApp("toast", "toast/toast.zip.bytes|x");
		game.DownloadSonApp("toast", 0);
		Run(() => events.Count > 0);
		Assert.Equal(new[] { "complete toast" }, events);
		Assert.True(File.Exists(Data("toastlua/toastlua.zip.bytes")) && File.Exists(Data("toastraw/toastraw.zip.bytes")));
		Assert.True(game.IsAppIsInstalled("toast"));
		Assert.Equal("toast/toast.zip.bytes|x", File.ReadAllText(Data("toast.txt")));
		Assert.Empty(Directory.GetFiles(Data(""), "*.zip"));
		Assert.Equal(1f, progress.Last());
	}

	[Fact]
	public void DownloadSonAppFailsOnACorruptOrMissingZip()
	{
		ServeApp("toast", "");
		// The md5 line matches the corrupt zip, so only extraction fails. The extra 0.3 s of
		// frames shows that no complete follows the fail events.
		Write(Served("toast.zip"), "not a zip");
		Write(Served("toast.zip.txt"), Util.md5file(Served("toast.zip")) + "|9");
		game.DownloadSonApp("toast", 0);
		Run(() => events.Count > 0);
		Run(() => false, 0.3);
		Assert.All(events, e => Assert.Equal("fail toast", e));
		Assert.False(File.Exists(Data("toast.txt")));

		// With the zip gone the server answers 404, and the install must fail the same way.
		File.Delete(Served("toast.zip"));
		events.Clear();
		game.DownloadSonApp("toast", 0);
		Run(() => events.Count > 0);
		Run(() => false, 0.3);
		Assert.All(events, e => Assert.Equal("fail toast", e));
		Assert.False(File.Exists(Data("toast.txt")));
	}

	[Fact]
	public void DownloadAFileSavesOneFileFromTheChosenMirror()
	{
		ServeMainApp();
		// The update runs first so that a mirror has been chosen. The target path is relative to
		// the data folder.
		game.UpdateGame("mainapp", 0);
		Run(() => events.Count > 0);

		bool saved = false;
		game.DownloadAFile("mainapp", "mainapp/new.bytes", "extra/new.bytes", null, () => saved = true);
		Run(() => saved);
		Assert.Equal("new", File.ReadAllText(Data("extra/new.bytes")));
	}

	[Fact]
	public void CancelDownloadStopsADownloadBeforeItCompletes()
	{
		ServeApp("toast", "");
		game.DownloadSonApp("toast", 0);
		// Waits until the first zip is requested. One second of frames after cancelling must raise
		// no event and leave no list.
		Run(() => requests.Contains("/ios/production/1/toastlua.zip"));
		game.CancelDownload();
		Run(() => false, 1);
		Assert.Empty(events);
		Assert.False(File.Exists(Data("toast.txt")));
	}

	[Fact]
	public void CheckUrlPassesOverADeadMirrorAndFailsWhenNoneAnswers()
	{
		ServeApp("toast", "");
		// The first mirror, port 1 on loopback, gets no answer, so the download must pass over it
		// to the real server. With only that mirror left, it fails.
		Mirrors("http://127.0.0.1:1/", server);
		game.DownloadSonApp("toast", 0);
		Run(() => events.Count > 0);
		Assert.Equal(new[] { "complete toast" }, events);

		Mirrors("http://127.0.0.1:1/");
		game.DownloadSonApp("toast", 0);
		Run(() => events.Count > 1);
		Run(() => false, 0.3);
		Assert.Equal(new[] { "complete toast", "fail toast" }, events);
	}
}
