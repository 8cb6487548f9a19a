// Stand-in for XLua (Tencent's Lua binding for Unity), built on NLua/KeraLua: the raw Lua API subset
// (XLua.LuaDLL) that the generated wraps and LuaMain call, working on the state NLua runs.
// Not XLua's code; written from the calls src/ makes.
using System;
using KLua = KeraLua.Lua;

namespace XLua
{
    public enum LuaTypes
    {
        LUA_TNONE = -1, LUA_TNIL = 0, LUA_TBOOLEAN = 1, LUA_TLIGHTUSERDATA = 2, LUA_TNUMBER = 3,
        LUA_TSTRING = 4, LUA_TTABLE = 5, LUA_TFUNCTION = 6, LUA_TUSERDATA = 7, LUA_TTHREAD = 8
    }
}

namespace XLua.LuaDLL
{
    /// <summary>A C# function callable from Lua: reads its arguments from the stack, pushes results, returns their count.</summary>
    public delegate int lua_CSFunction(IntPtr L);

    public static class Lua
    {
        public static int lua_gettop(IntPtr L) => KLua.FromIntPtr(L).GetTop();
        public static LuaTypes lua_type(IntPtr L, int index) => (LuaTypes)(int)KLua.FromIntPtr(L).Type(index);
        public static double lua_tonumber(IntPtr L, int index) => KLua.FromIntPtr(L).ToNumber(index);
        public static bool lua_toboolean(IntPtr L, int index) => KLua.FromIntPtr(L).ToBoolean(index);
        public static void lua_pushboolean(IntPtr L, bool value) => KLua.FromIntPtr(L).PushBoolean(value);
        public static void lua_pushnumber(IntPtr L, double value) => KLua.FromIntPtr(L).PushNumber(value);
        public static void xlua_pushinteger(IntPtr L, int value) => KLua.FromIntPtr(L).PushInteger(value);

        public static int xlua_tointeger(IntPtr L, int index)
        {
            var l = KLua.FromIntPtr(L);
            return l.IsInteger(index) ? (int)l.ToInteger(index) : (int)l.ToNumber(index);
        }

        /// <summary>
        /// Raises a Lua error with this message once the calling C# function returns its result
        /// (no long jump through C# frames): use it as "return luaL_error(L, msg);". The message is
        /// taken as is, not as a format.
        /// </summary>
        public static int luaL_error(IntPtr L, string message) => ObjectTranslator.Error(KLua.FromIntPtr(L), message);

        /// <summary>Opener of the lua-protobuf C module, which this build does not have: require fails.</summary>
        public static int LoadProtobufC(IntPtr L) => luaL_error(L, "protobuf.c is not available in this build");
    }
}
