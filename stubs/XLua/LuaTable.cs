// Stand-in for XLua (Tencent's Lua binding for Unity), built on NLua/KeraLua: C# handles on Lua
// tables and functions (LuaBase, LuaTable, LuaFunction).
// Not XLua's code; written from the calls src/ makes.
using System;
using System.Collections.Generic;
using KeraLua;
using KLua = KeraLua.Lua;

namespace XLua
{
    /// <summary>A reference to a Lua value, held in the registry until Dispose (or until collected and the env ticks).</summary>
    public abstract class LuaBase : IDisposable
    {
        protected int luaReference;
        protected LuaEnv luaEnv;

        protected LuaBase(int reference, LuaEnv luaenv) { luaReference = reference; luaEnv = luaenv; }

        ~LuaBase() { if (luaEnv != null && !luaEnv.disposed && luaReference > 0) luaEnv.released.Enqueue(luaReference); }

        public void Dispose()
        {
            if (luaEnv != null && !luaEnv.disposed && luaReference > 0) luaEnv.L.Unref(LuaRegistry.Index, luaReference);
            luaEnv = null;
            luaReference = 0;
            GC.SuppressFinalize(this);
        }

        internal LuaEnv Env => luaEnv != null && !luaEnv.disposed ? luaEnv : throw new LuaException("the Lua object or its LuaEnv is disposed");

        internal void PushSelf(KLua l) { _ = Env; l.RawGetInteger(LuaRegistry.Index, luaReference); }

        internal static T As<T>(object o) => o == null ? default : (T)o;
    }

    public class LuaTable : LuaBase
    {
        public LuaTable(int reference, LuaEnv luaenv) : base(reference, luaenv) { }

        public T Get<T>(string key) => Get<string, T>(key);

        /// <summary>t[key] (metamethods apply), converted to TValue; default when absent or not convertible.</summary>
        public TValue Get<TKey, TValue>(TKey key)
        {
            var env = Env; var tr = env.translator;
            var l = env.Begin(out int top);
            tr.PushH(l, "msgh"); tr.PushH(l, "get"); PushSelf(l); tr.Push(l, key);
            if (l.PCall(2, 1, top + 1) != LuaStatus.OK) LuaEnv.Fail(l, top);
            var v = tr.ToObject(l, -1, typeof(TValue));
            l.SetTop(top);
            return As<TValue>(v);
        }

        /// <summary>t[key] = value (metamethods apply).</summary>
        public void Set<TKey, TValue>(TKey key, TValue value)
        {
            var env = Env; var tr = env.translator;
            var l = env.Begin(out int top);
            tr.PushH(l, "msgh"); tr.PushH(l, "set"); PushSelf(l); tr.Push(l, key); tr.Push(l, value);
            if (l.PCall(3, 0, top + 1) != LuaStatus.OK) LuaEnv.Fail(l, top);
            l.SetTop(top);
        }

        /// <summary>The raw length (#t without metamethods).</summary>
        public int Length
        {
            get
            {
                var l = Env.Begin(out int top);
                PushSelf(l);
                int n = (int)l.RawLen(-1);
                l.SetTop(top);
                return n;
            }
        }

        /// <summary>Calls action for every raw entry whose key and value convert to TKey and TValue.</summary>
        public void ForEach<TKey, TValue>(Action<TKey, TValue> action)
        {
            var env = Env; var tr = env.translator;
            var l = env.Begin(out int top);
            var pairs = new List<(TKey, TValue)>();
            PushSelf(l);
            l.PushNil();
            while (l.Next(top + 1))
            {
                if (tr.Score(l, -2, typeof(TKey)) > 0 && tr.Score(l, -1, typeof(TValue)) > 0)
                    pairs.Add((As<TKey>(tr.ToObject(l, -2, typeof(TKey))), As<TValue>(tr.ToObject(l, -1, typeof(TValue)))));
                l.Pop(1);
            }
            l.SetTop(top);
            foreach (var (k, v) in pairs) action(k, v);
        }

        public void SetMetaTable(LuaTable metaTable)
        {
            var l = Env.Begin(out int top);
            PushSelf(l);
            if (metaTable == null) l.PushNil(); else metaTable.PushSelf(l);
            l.SetMetaTable(-2);
            l.SetTop(top);
        }

        public override string ToString() => "table :" + luaReference;
    }

    public class LuaFunction : LuaBase
    {
        public LuaFunction(int reference, LuaEnv luaenv) : base(reference, luaenv) { }

        /// <summary>Calls the function; returns all its results (an empty array when none), throws LuaException on a Lua error.</summary>
        public object[] Call(params object[] args)
        {
            var env = Env; var tr = env.translator;
            var l = env.Begin(out int top);
            args = args ?? Array.Empty<object>();
            tr.PushH(l, "msgh"); PushSelf(l);
            foreach (var a in args) tr.Push(l, a);
            return env.PCall(l, args.Length, top);
        }

        /// <summary>Used by delegates made from Lua functions: the first result converted to ret.</summary>
        internal object InvokeAs(object[] args, Type ret)
        {
            var env = Env; var tr = env.translator;
            var l = env.Begin(out int top);
            tr.PushH(l, "msgh"); PushSelf(l);
            foreach (var a in args) tr.Push(l, a);
            if (l.PCall(args.Length, 1, top + 1) != LuaStatus.OK) LuaEnv.Fail(l, top);
            var r = ret == typeof(void) ? null : tr.ToObject(l, -1, ret);
            l.SetTop(top);
            return r;
        }

        public override string ToString() => "function :" + luaReference;
    }
}
