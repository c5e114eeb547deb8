/*
 * Registers the ScrollRectEvent wrap on a fresh LuaState. It checks that New() makes an object
 * whose tostring names the type, and that New(1) raises a LuaException with the constructor's
 * error text. Console.Out is swapped while the script runs because print writes there, and it is
 * restored in finally.
 */
using System;
using System.IO;
using LuaInterface;
using Xunit;

public sealed class LuaTests
{
	[Fact]
	public void ScriptsCreateAScrollRectEventAndWrongArgumentsRaiseAnError()
	{
		var lua = new LuaState();
		UnityEngine_UI_ScrollRect_ScrollRectEventWrap.Register(lua);
		var output = new StringWriter();
		var console = Console.Out;
		Console.SetOut(output);
		try { lua.DoString("print(tostring(UnityEngine.UI.ScrollRect.ScrollRectEvent.New()))"); }
		finally { Console.SetOut(console); }
		Assert.Contains("ScrollRectEvent", output.ToString());

		var error = Assert.Throws<LuaException>(() => lua.DoString("UnityEngine.UI.ScrollRect.ScrollRectEvent.New(1)"));
		Assert.Contains("invalid arguments to ctor method: UnityEngine.UI.ScrollRect.ScrollRectEvent.New", error.Message);
	}
}
