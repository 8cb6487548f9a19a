// Stand-in for XLua (Tencent's Lua binding for Unity), built on NLua/KeraLua: the Lua environment
// (LuaEnv), its exception and the attributes src/ puts on its types.
// Not XLua's code; written from the calls src/ makes.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text;
using KeraLua;
using KLua = KeraLua.Lua;

namespace XLua
{
    public enum GenFlag { No = 0, GCOptimize = 1 }

    [AttributeUsage(AttributeTargets.All, AllowMultiple = false)]
    public class LuaCallCSharpAttribute : Attribute
    {
        public LuaCallCSharpAttribute(GenFlag flag = GenFlag.No) { Flag = flag; }
        public GenFlag Flag { get; }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type) { Type = type; }
        public Type Type { get; }
    }

    public class LuaException : Exception
    {
        public LuaException(string message) : base(message) { }
    }

    /// <summary>
    /// One Lua state with the CS table, typeof, the custom require loaders and the built-in
    /// modules. At start it calls XLua.CSObjectWrap.XLua_Gen_Initer_Register__.Init(LuaEnv) when
    /// some loaded assembly has it (the generated wrap registration).
    /// </summary>
    public class LuaEnv : IDisposable
    {
        /// <summary>Returns the module's source for a require name, or null for "not mine"; may change filepath (used as the chunk name).</summary>
        public delegate byte[] CustomLoader(ref string filepath);

        public ObjectTranslator translator;
        public LuaTable Global;
        internal KLua L;
        readonly NLua.Lua nlua;
        internal readonly List<CustomLoader> loaders = new List<CustomLoader>();
        internal readonly Dictionary<string, LuaDLL.lua_CSFunction> buildins = new Dictionary<string, LuaDLL.lua_CSFunction>();
        internal readonly ConcurrentQueue<int> released = new ConcurrentQueue<int>();
        internal bool disposed;
        static readonly string[] NLuaGlobals = { "luanet", "get_object_member", "import_type", "load_assembly", "make_object", "free_object", "get_method_bysig", "get_constructor_bysig", "ctype", "enum" };

        public LuaEnv()
        {
            nlua = new NLua.Lua();
            L = nlua.State;
            L.Encoding = Encoding.UTF8;
            foreach (var g in NLuaGlobals) { L.PushNil(); L.SetGlobal(g); }
            translator = new ObjectTranslator(this, L);
            ObjectTranslatorPool.Instance.Add(L.Handle, translator);
            L.PushGlobalTable();
            Global = new LuaTable(L.Ref(LuaRegistry.Index), this);
            foreach (var a in Assemblies())
            {
                var init = a.GetType("XLua.CSObjectWrap.XLua_Gen_Initer_Register__", false)?.GetMethod("Init",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static, null, new[] { typeof(LuaEnv) }, null);
                if (init != null) { init.Invoke(null, new object[] { this }); break; }
            }
        }

        public object[] DoString(string chunk, string chunkName = "chunk", LuaTable env = null)
            => DoString(Encoding.UTF8.GetBytes(chunk), chunkName, env);

        /// <summary>Runs a chunk; returns its results (an empty array when none), throws LuaException on a Lua error.</summary>
        public object[] DoString(byte[] chunk, string chunkName = "chunk", LuaTable env = null)
        {
            var l = Begin(out int top);
            translator.PushH(l, "msgh");
            if (l.LoadBuffer(Bom(chunk), chunkName) != LuaStatus.OK) Fail(l, top);
            if (env != null) { env.PushSelf(l); if (l.SetUpValue(-2, 1) == null) l.Pop(1); }
            return PCall(l, 0, top);
        }

        /// <summary>require asks the added loaders, in the order added, before Lua's own searchers.</summary>
        public void AddLoader(CustomLoader loader) => loaders.Add(loader);

        /// <summary>require(name) runs this function as the module's opener.</summary>
        public void AddBuildin(string name, LuaDLL.lua_CSFunction initer) => buildins[name] = initer;

        public LuaTable NewTable()
        {
            var l = Begin(out _);
            l.NewTable();
            return new LuaTable(l.Ref(LuaRegistry.Index), this);
        }

        /// <summary>Releases the Lua references of collected C# LuaTable/LuaFunction objects.</summary>
        public void Tick() { if (!disposed) Release(); }

        public void GC()
        {
            if (disposed) return;
            Release();
            L.GarbageCollector(LuaGC.Collect, 0);
        }

        public void Dispose()
        {
            if (disposed) return;
            disposed = true;
            ObjectTranslatorPool.Instance.Remove(L.Handle);
            nlua.Dispose();
        }

        internal KLua Begin(out int top)
        {
            if (disposed) throw new LuaException("the LuaEnv is disposed");
            Release();
            top = L.GetTop();
            return L;
        }

        void Release()
        {
            while (released.TryDequeue(out int r)) L.Unref(LuaRegistry.Index, r);
        }

        /// <summary>Calls the function at top+2 (message handler at top+1) and pops all its results.</summary>
        internal object[] PCall(KLua l, int nargs, int top)
        {
            if (l.PCall(nargs, -1, top + 1) != LuaStatus.OK) Fail(l, top);
            var r = new object[l.GetTop() - top - 1];
            for (int i = 0; i < r.Length; i++) r[i] = translator.ToAny(l, top + 2 + i);
            l.SetTop(top);
            return r;
        }

        internal static void Fail(KLua l, int top)
        {
            var msg = l.ToString(-1, false) ?? "(error object is a " + l.TypeName(l.Type(-1)) + " value)";
            l.SetTop(top);
            throw new LuaException(msg);
        }

        internal static byte[] Bom(byte[] b) => b.Length >= 3 && b[0] == 0xEF && b[1] == 0xBB && b[2] == 0xBF ? b.AsSpan(3).ToArray() : b;

        static readonly object refsLock = new object();
        static bool refsLoaded;

        /// <summary>The loaded assemblies, after loading once the non-framework assemblies they reference.</summary>
        internal static Assembly[] Assemblies()
        {
            lock (refsLock)
            {
                if (!refsLoaded)
                {
                    refsLoaded = true;
                    var loaded = AppDomain.CurrentDomain.GetAssemblies();
                    var seen = new HashSet<string>(loaded.Select(a => a.GetName().Name));
                    var todo = new Queue<Assembly>(loaded);
                    while (todo.Count > 0)
                        foreach (var r in todo.Dequeue().GetReferencedAssemblies())
                            if (!r.Name.StartsWith("System") && !r.Name.StartsWith("Microsoft") && r.Name != "mscorlib" && r.Name != "netstandard" && seen.Add(r.Name))
                                try { todo.Enqueue(Assembly.Load(r)); } catch (Exception) { }
                }
            }
            return AppDomain.CurrentDomain.GetAssemblies();
        }
    }
}
