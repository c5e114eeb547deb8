// Stand-in for tolua's runtime (outside code that no registry serves), over KeraLua's Lua 5.4,
// with only the members that the wraps call and DoString for the host. A registered C# function
// raises a script error by returning LuaDLL.luaL_throw's value: the Lua wrapper around it raises
// the error after the C# function has returned, so that no Lua error unwinds through C# frames.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using KeraLua;

namespace LuaInterface
{
	public delegate int LuaCSFunction(IntPtr L);

	[AttributeUsage(AttributeTargets.Method)]
	public sealed class MonoPInvokeCallbackAttribute : Attribute
	{
		public MonoPInvokeCallbackAttribute(Type type) { }
	}

	public sealed class LuaException : Exception
	{
		public LuaException(string message) : base(message) { }
	}

	public sealed class LuaState
	{
		internal const string ErrorMark = "tolua_error";
		const string Wrapper = @"local f, mark = ...
return function(...)
	local r = table.pack(f(...))
	if r[1] == mark then error(r[2], 2) end
	return table.unpack(r, 1, r.n)
end";
		const string Print = @"local write = ...
print = function(...)
	local t = table.pack(...)
	for i = 1, t.n do t[i] = tostring(t[i]) end
	write(table.concat(t, '\t'))
end";
		// Native code holds these delegates by pointer alone.
		static readonly List<LuaFunction> functions = new List<LuaFunction>();
		readonly Lua lua = new Lua();

		public LuaState()
		{
			lua.NewTable();
			lua.SetField((int)LuaRegistry.Index, ErrorMark);
			lua.LoadString(Print);
			Push(Write);
			lua.Call(1, 0);
		}

		static int Write(IntPtr L)
		{
			Console.WriteLine(Lua.FromIntPtr(L).ToString(1, false));
			return 0;
		}

		void Push(LuaCSFunction fn)
		{
			var function = new LuaFunction(fn);
			functions.Add(function);
			lua.PushCFunction(function);
		}

		/// <summary>Opens the class table at the global path of the type's full name; it is also the metatable of the type's objects.</summary>
		public void BeginClass(Type type, Type baseType, string name = null)
		{
			lua.NewMetaTable(type.FullName);
			lua.PushCopy(-1);
			lua.SetField(-2, "__index");
			string[] path = (name ?? type.FullName.Replace('+', '.')).Split('.');
			lua.PushGlobalTable();
			for (int i = 0; i < path.Length - 1; i++)
			{
				lua.GetSubTable(-1, path[i]);
				lua.Remove(-2);
			}
			lua.PushCopy(-2);
			lua.SetField(-2, path[path.Length - 1]);
			lua.Pop(1);
		}

		public void RegFunction(string name, LuaCSFunction fn)
		{
			lua.LoadString(Wrapper);
			Push(fn);
			lua.GetField(LuaRegistry.Index, ErrorMark);
			lua.Call(2, 1);
			lua.SetField(-2, name);
		}

		public void EndClass()
		{
			lua.Pop(1);
		}

		/// <summary>Runs a chunk; a script error is thrown as a LuaException.</summary>
		public void DoString(string chunk)
		{
			bool failed = lua.DoString(chunk);
			string message = failed ? lua.ToString(-1, false) : null;
			lua.SetTop(0);
			if (failed)
				throw new LuaException(message);
		}
	}

	public static class LuaDLL
	{
		public static int lua_gettop(IntPtr L) => Lua.FromIntPtr(L).GetTop();

		/// <summary>Returns the count that the C# function hands back so that its wrapper raises msg.</summary>
		public static int luaL_throw(IntPtr L, string msg)
		{
			var lua = Lua.FromIntPtr(L);
			lua.GetField(LuaRegistry.Index, LuaState.ErrorMark);
			lua.PushString(msg);
			return 2;
		}

		public static int toluaL_exception(IntPtr L, Exception e) => luaL_throw(L, e.Message);
	}

	public static class ToLua
	{
		static readonly List<object> objects = new List<object>();

		/// <summary>Pushes a userdata for the object, with its type's class table as metatable.</summary>
		public static void PushObject(IntPtr L, object obj)
		{
			var lua = Lua.FromIntPtr(L);
			Marshal.WriteInt32(lua.NewUserData(sizeof(int)), objects.Count);
			objects.Add(obj);
			lua.GetMetaTable(obj.GetType().FullName);
			lua.SetMetaTable(-2);
		}

		public static int op_ToString(IntPtr L)
		{
			var lua = Lua.FromIntPtr(L);
			IntPtr block = lua.ToUserData(1);
			lua.PushString(block == IntPtr.Zero ? lua.ToString(1, false) : objects[Marshal.ReadInt32(block)].ToString());
			return 1;
		}
	}
}
