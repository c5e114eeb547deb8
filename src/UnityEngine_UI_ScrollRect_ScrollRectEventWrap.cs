/// <summary>
/// Exposes ScrollRectEvent to Lua as a subclass of UnityEvent&lt;Vector2&gt;, with a New
/// constructor that takes no arguments and the shared tostring formatter.
/// </summary>
public class UnityEngine_UI_ScrollRect_ScrollRectEventWrap
{
	public static void Register(LuaInterface.LuaState L)
	{
		L.BeginClass(typeof(UnityEngine.UI.ScrollRect.ScrollRectEvent), typeof(UnityEngine.Events.UnityEvent<UnityEngine.Vector2>), null);
		L.RegFunction("New", _CreateUnityEngine_UI_ScrollRect_ScrollRectEvent);
		L.RegFunction("__tostring", LuaInterface.ToLua.op_ToString);
		L.EndClass();
	}

	[LuaInterface.MonoPInvokeCallback(typeof(LuaInterface.LuaCSFunction))]
	private static int _CreateUnityEngine_UI_ScrollRect_ScrollRectEvent(System.IntPtr L)
	{
		int result;
		try
		{
			// The Lua stack depth is the argument count, so calling New with any argument raises a
			// Lua error.
			int count = LuaInterface.LuaDLL.lua_gettop(L);
			if (count == 0)
			{
				LuaInterface.ToLua.PushObject(L, new UnityEngine.UI.ScrollRect.ScrollRectEvent());
				// Reports one return value, the pushed event.
				result = 1;
			}
			else
			{
				result = LuaInterface.LuaDLL.luaL_throw(L, "invalid arguments to ctor method: UnityEngine.UI.ScrollRect.ScrollRectEvent.New");
			}
		}
		catch (System.Exception e)
		{
			// Reports any managed exception as a Lua error.
			result = LuaInterface.LuaDLL.toluaL_exception(L, e);
		}
		return result;
	}
}
