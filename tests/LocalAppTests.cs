/*
 * Checks installs from the streaming-assets folder. InitGame is run against a broken zip, a
 * missing list, a valid set, and a repeat run. InitLocalSubApp is checked on a list with an
 * installed app and a broken one. DeleteApp must remove everything IsAppIsInstalled looks for.
 */
using System.IO;
using LuaFramework;
using Xunit;

public sealed class LocalAppTests : Engine
{
	[Fact]
	public void InitGameExtractsTheBundledMainAppOncePerResourceVersion()
	{
		// mainapp.zip is not a zip and mainapp.txt is missing, so the first run must fail and
		// leave nothing from lua.zip behind.
		Zip(root + "/assets/lua.zip", "lua/main/a.lua");
		Write(root + "/assets/mainapp.zip", "not a zip");
		Zip(root + "/assets/mainappraw.zip", "mainappraw/c.raw");
		game.InitGame();
		Run(() => events.Count > 0);
		Assert.Equal(new[] { "fail mainapp" }, events);
		Assert.False(File.Exists(Data("lua/main/a.lua")));

		// With the list present but the zip still broken, the run fails again and the list is not
		// copied.
		Write(root + "/assets/mainapp.txt", "mainapp/b.bytes|x");
		game.InitGame();
		Run(() => events.Count > 1);
		Assert.Equal("fail mainapp", events[1]);
		Assert.False(File.Exists(Data("mainapp.txt")));

		File.Delete(root + "/assets/mainapp.zip");
		// With a valid zip, all three folders are extracted, the list is copied and the zip itself
		// is not left in data.
		Zip(root + "/assets/mainapp.zip", "mainapp/b.bytes");
		events.Clear();
		game.InitGame();
		Run(() => events.Count > 0);
		Assert.Equal(new[] { "complete mainapp" }, events);
		Assert.True(File.Exists(Data("lua/main/a.lua")) && File.Exists(Data("mainapp/b.bytes")) && File.Exists(Data("mainappraw/c.raw")));
		Assert.Equal("mainapp/b.bytes|x", File.ReadAllText(Data("mainapp.txt")));
		Assert.False(File.Exists(Data("mainapp.zip")));

		// A fourth run completes without extracting again, so the deleted file stays gone.
		File.Delete(Data("mainapp/b.bytes"));
		game.InitGame();
		Run(() => events.Count > 1);
		Assert.Equal("complete mainapp", events[1]);
		Assert.False(File.Exists(Data("mainapp/b.bytes")));
	}

	[Fact]
	public void InitLocalSubAppExtractsTheListedSubAppsNotInstalled()
	{
		// done counts as installed because done.txt exists. rot's middle zip is broken. fish and
		// cake must be extracted. One complete AllSubApp event is expected, with nine progress
		// reports ending at 1.
		AppConst.iosLocalPro = "done,fish,rot,cake";
		foreach (var app in AppConst.iosLocalPro.Split(','))
		{
			Zip(root + "/assets/ios/" + app + "lua.zip", "lua/" + app + "/m.lua");
			if (app == "rot")
				Write(root + "/assets/ios/rot.zip", "not a zip");
			else
				Zip(root + "/assets/ios/" + app + ".zip", app + "/d.bytes");
			Zip(root + "/assets/ios/" + app + "raw.zip", app + "raw/r.raw");
			Write(root + "/assets/ios/" + app + ".txt", app + "/d.bytes|x");
		}
		Write(Data("done.txt"), "");

		game.InitLocalSubApp();
		Run(() => events.Count > 0);
		Assert.Equal(new[] { "complete AllSubApp" }, events);
		Assert.True(File.Exists(Data("fish/d.bytes")) && File.Exists(Data("cakeraw/r.raw")) && File.Exists(Data("lua/cake/m.lua")));
		Assert.Equal("fish/d.bytes|x", File.ReadAllText(Data("fish.txt")));
		Assert.False(Directory.Exists(Data("done")));
		Assert.False(File.Exists(Data("rot.txt")));
		Assert.Equal(9, progress.Count);
		Assert.Equal(1f, progress[8], 3);
	}

	[Fact]
	public void DeleteAppRemovesWhatIsAppIsInstalledLooksFor()
	{
		Assert.False(game.IsAppIsInstalled("fish"));
		Write(Data("fish.txt"), "");
		Write(Data("fish/d.bytes"), "");
		Write(Data("fishraw/r.raw"), "");
		Write(Data("fishlua.zip"), "");
		Assert.True(game.IsAppIsInstalled("fish"));

		// Called with Fish, the call still removes the lower-case files, leaving the data folder
		// empty.
		game.DeleteApp("Fish");
		Assert.False(game.IsAppIsInstalled("fish"));
		Assert.Empty(Directory.GetFileSystemEntries(Data("")));
	}
}
