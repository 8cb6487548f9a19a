// Stand-in for XLua (Tencent's Lua binding for Unity), built on NLua/KeraLua: the object translator
// (C# objects as Lua userdata, reflection binding, the CS table, delegates from Lua functions), its
// pool, and Utils, which the generated wraps use to register their members.
// Not XLua's code; written from the calls src/ makes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using System.Runtime.InteropServices;
using KeraLua;
using KLua = KeraLua.Lua;
using LuaCSFunction = XLua.LuaDLL.lua_CSFunction;

namespace XLua
{
    public class ObjectTranslatorPool
    {
        public static readonly ObjectTranslatorPool Instance = new ObjectTranslatorPool();
        readonly Dictionary<IntPtr, ObjectTranslator> map = new Dictionary<IntPtr, ObjectTranslator>();

        internal void Add(IntPtr L, ObjectTranslator translator) { lock (map) map[L] = translator; }
        internal void Remove(IntPtr L) { lock (map) map.Remove(L); }

        /// <summary>The translator of the state L belongs to (L may be a coroutine of it).</summary>
        public ObjectTranslator Find(IntPtr L)
        {
            lock (map) if (map.TryGetValue(L, out var t)) return t;
            var main = KLua.FromIntPtr(L).MainThread.Handle;
            lock (map) return map.TryGetValue(main, out var t) ? t : null;
        }
    }

    /// <summary>
    /// Registration helpers for generated wraps. BeginObjectRegister pushes three tables: methods
    /// (METHOD_IDX), getters (GETTER_IDX) and setters (SETTER_IDX); EndObjectRegister pops them.
    /// BeginClassRegister does the same for the class level (static functions, getters, setters)
    /// and keeps the constructor; EndClassRegister pops them.
    /// </summary>
    public static class Utils
    {
        public const int METHOD_IDX = -3, GETTER_IDX = -2, SETTER_IDX = -1;

        /// <summary>
        /// The counts and type_id are ignored, and only the method, getter and setter tables are
        /// pushed. XLua's BeginObjectRegister also pushes the type's metatable beneath them.
        /// </summary>
        public static void BeginObjectRegister(Type type, IntPtr L, ObjectTranslator translator, int meta_count, int method_count, int getter_count, int setter_count, int type_id = -1)
        {
            var l = KLua.FromIntPtr(L);
            l.NewTable(); l.NewTable(); l.NewTable();
        }

        public static void RegisterFunc(IntPtr L, int idx, string name, LuaCSFunction func)
        {
            var l = KLua.FromIntPtr(L);
            idx = l.AbsIndex(idx);
            l.PushString(name);
            ObjectTranslatorPool.Instance.Find(L).PushCS(l, func);
            l.RawSet(idx);
        }

        /// <summary>
        /// Only keeps registry references to the three tables. The indexers, array indexers and
        /// baseType are ignored, whereas XLua builds the metatable's __index and __newindex from
        /// them.
        /// </summary>
        public static void EndObjectRegister(Type type, IntPtr L, ObjectTranslator translator, LuaCSFunction csIndexer, LuaCSFunction csNewIndexer, Type baseType, LuaCSFunction arrayIndexer, LuaCSFunction arrayNewIndexer)
            => translator.wrapObj[type] = translator.PopRefs(KLua.FromIntPtr(L), 3);

        public static void BeginClassRegister(Type type, IntPtr L, LuaCSFunction creator, int class_field_count, int static_getter_count, int static_setter_count)
        {
            var l = KLua.FromIntPtr(L);
            ObjectTranslatorPool.Instance.Find(L).pendingCreator = creator;
            l.NewTable(); l.NewTable(); l.NewTable();
        }

        public static void EndClassRegister(Type type, IntPtr L, ObjectTranslator translator)
        {
            var l = KLua.FromIntPtr(L);
            var r = translator.PopRefs(l, 3);
            int ctor = -1;
            if (translator.pendingCreator != null) { translator.PushCS(l, translator.pendingCreator); ctor = l.Ref(LuaRegistry.Index); }
            translator.pendingCreator = null;
            translator.wrapCls[type] = new[] { r[0], r[1], r[2], ctor };
        }
    }

    sealed class LuaErr : Exception { public LuaErr(string message) : base(message) { } }

    sealed class MethodGroup
    {
        internal readonly Type Type; internal readonly string Name; internal readonly bool Static;
        internal readonly MethodBase[] Ms; internal readonly ParameterInfo[][] Ps;
        internal MethodGroup(Type t, string name, bool isStatic, MethodBase[] ms)
        { Type = t; Name = name; Static = isStatic; Ms = ms; Ps = ms.Select(m => m.GetParameters()).ToArray(); }
        public override string ToString() => "method " + Type.FullName + "." + Name;
    }

    /// <summary>Objects by reference; enum values by value (so one enum value is one userdata while it lives).</summary>
    sealed class Identity : IEqualityComparer<object>
    {
        public new bool Equals(object a, object b) => a is Enum ? a.Equals(b) : ReferenceEquals(a, b);
        public int GetHashCode(object o) => o is Enum ? o.GetHashCode() : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(o);
    }

    public class ObjectTranslator
    {
        // Error protocol: a C# function pushes Sentinel and the message and returns 2; the Lua
        // closure around every C# function turns that into error(). Tag marks our metatables.
        internal static readonly IntPtr Sentinel = Marshal.AllocHGlobal(16), Tag = Sentinel + 8;

        const string Boot = @"
local SENT, TAG, invoke, oindex, onewindex, cindex, cnewindex, construct, findtype, searcher, gc, tostr, eq, op, log = ...
local select, error, rawget, rawset, setmetatable, type, tostring, traceback = select, error, rawget, rawset, setmetatable, type, tostring, debug.traceback
local function chk(...) if ... == SENT then error((select(2, ...)), 2) end return ... end
local H = {}
function H.wrap(f) return function(...) return chk(f(...)) end end
function H.bind(f, x) return function(...) return chk(f(x, ...)) end end
function H.op(name) return function(a, b) return chk(op(name, a, b)) end end
function H.objmeta(methods, getters, setters)
  local cache = {}
  return { [TAG] = true, __gc = gc,
    __index = function(o, k)
      local v = methods[k] if v ~= nil then return v end
      v = getters[k] if v ~= nil then return v(o) end
      v = cache[k] if v ~= nil then return v end
      return chk(oindex(o, k, cache))
    end,
    __newindex = function(o, k, v)
      local s = setters[k] if s ~= nil then return s(o, v) end
      return chk(onewindex(o, k, v))
    end,
    __tostring = function(o) return chk(tostr(o)) end,
    __eq = function(a, b) return chk(eq(a, b)) end }
end
function H.clsmeta(cls, T, funcs, getters, setters, ctor)
  return setmetatable(cls, {
    __index = function(t, k)
      local v = funcs[k] if v ~= nil then return v end
      v = getters[k] if v ~= nil then return v() end
      return chk(cindex(T, k, t))
    end,
    __newindex = function(t, k, v)
      local s = setters[k] if s ~= nil then return s(v) end
      return chk(cnewindex(T, k, v))
    end,
    __call = ctor or function(_, ...) return chk(construct(T, ...)) end,
    __tostring = function() return 'class ' .. tostring(T) end })
end
function H.msgh(e) if type(e) ~= 'string' then e = tostring(e) end return traceback(e, 2) end
function H.get(t, k) return t[k] end
function H.set(t, k, v) t[k] = v end
local nsmeta = {}
function nsmeta.__index(t, k)
  if type(k) ~= 'string' then return nil end
  local p = rawget(t, '.fqn')
  local full = p and (p .. '.' .. k) or k
  local c = chk(findtype(full))
  if c == nil then c = setmetatable({ ['.fqn'] = full }, nsmeta) end
  rawset(t, k, c)
  return c
end
CS = setmetatable({}, nsmeta)
function typeof(t) if type(t) == 'table' then return rawget(t, 'UnderlyingSystemType') end end
table.insert(package.searchers, 1, H.wrap(searcher))
local require54 = require -- Lua 5.4's require also returns the loader data; XLua's (5.3) gives the module only.
-- Stripped of line info, so that require's errors do not carry this wrapper's position.
require = load(string.dump(function(name) return (require54(name)) end, true), '=require', 'b')
debug.setupvalue(require, 1, require54)
function print(...)
  local t = {}
  for i = 1, select('#', ...) do t[i] = tostring((select(i, ...))) end
  return chk(log(table.concat(t, '\t')))
end
return H";

        static readonly (string, string)[] Ops = { ("op_Addition", "__add"), ("op_Subtraction", "__sub"), ("op_Multiply", "__mul"), ("op_Division", "__div"), ("op_Modulus", "__mod"), ("op_UnaryNegation", "__unm"), ("op_LessThan", "__lt"), ("op_LessThanOrEqual", "__le") };
        static readonly Dictionary<Type, Func<LuaFunction, Delegate>> Makers = new Dictionary<Type, Func<LuaFunction, Delegate>>();
        static readonly Dictionary<string, Type> Types = new Dictionary<string, Type>();

        readonly LuaEnv env;
        readonly Dictionary<int, object> objs = new Dictionary<int, object>();
        readonly Dictionary<object, int> back = new Dictionary<object, int>(new Identity());
        int nextId = 1, pruneAt = 64;
        readonly List<Delegate> keep = new List<Delegate>();
        readonly Dictionary<Type, Action<IntPtr>> delayed = new Dictionary<Type, Action<IntPtr>>();
        internal readonly Dictionary<Type, int[]> wrapObj = new Dictionary<Type, int[]>(), wrapCls = new Dictionary<Type, int[]>();
        readonly Dictionary<Type, int> metas = new Dictionary<Type, int>(), classes = new Dictionary<Type, int>();
        readonly Dictionary<(Type, string, bool), object> members = new Dictionary<(Type, string, bool), object>();
        readonly Dictionary<(IntPtr, Type), WeakReference<Delegate>> delegates = new Dictionary<(IntPtr, Type), WeakReference<Delegate>>();
        internal LuaCSFunction pendingCreator;
        readonly KeraLua.LuaFunction fInvoke;
        readonly int cacheRef, helpRef;

        internal ObjectTranslator(LuaEnv env, KLua l)
        {
            this.env = env;
            l.NewTable(); l.NewTable(); l.PushString("__mode"); l.PushString("v"); l.RawSet(-3); l.SetMetaTable(-2);
            cacheRef = l.Ref(LuaRegistry.Index);
            if (l.LoadString(Boot, "=xlua") != LuaStatus.OK) throw new LuaException(l.ToString(-1, false));
            l.PushLightUserData(Sentinel); l.PushLightUserData(Tag);
            fInvoke = Invoke;
            foreach (var f in new KeraLua.LuaFunction[] { fInvoke, OIndex, ONewIndex, CIndex, CNewIndex, Construct, FindClass, Searcher, Gc, ToStr, Eq, Op, Print })
            { keep.Add(f); l.PushCFunction(f); }
            if (l.PCall(15, 1, 0) != LuaStatus.OK) throw new LuaException(l.ToString(-1, false));
            helpRef = l.Ref(LuaRegistry.Index);
        }

        // ---- API used by the generated wraps ----

        /// <summary>Registers a wrap's __Register, run when Lua first needs the type (an object of it or a subclass is pushed, or CS.Type is reached).</summary>
        public void DelayWrapLoader(Type type, Action<IntPtr> loader) => delayed[type] = loader;
        public void Push(IntPtr L, object o) => Push(KLua.FromIntPtr(L), o);
        public object GetObject(IntPtr L, int index) => ToAny(KLua.FromIntPtr(L), index);
        public object GetObject(IntPtr L, int index, Type type) => ToObject(KLua.FromIntPtr(L), index, type);
        public object FastGetCSObj(IntPtr L, int index) => CSObj(KLua.FromIntPtr(L), index);
        public bool Assignable<T>(IntPtr L, int index) => Assignable(L, index, typeof(T));
        public bool Assignable(IntPtr L, int index, Type type) => Score(KLua.FromIntPtr(L), index, type) > 0;
        public void Get<T>(IntPtr L, int index, out T v) => v = LuaBase.As<T>(GetObject(L, index, typeof(T)));

        public T GetDelegate<T>(IntPtr L, int index) where T : class
        {
            var l = KLua.FromIntPtr(L);
            return l.Type(index) == LuaType.Function ? (T)(object)MakeDelegate(l, index, typeof(T)) : CSObj(l, index) as T;
        }

        // ---- Lua side helpers ----

        internal static int Error(KLua l, string message) { l.PushLightUserData(Sentinel); l.PushString(message); return 2; }

        static int Error(KLua l, Exception e)
        {
            if (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
            return Error(l, e is LuaErr ? e.Message : "c# exception:" + e.Message + ", stack:" + e.StackTrace);
        }

        internal void PushH(KLua l, string name) { l.RawGetInteger(LuaRegistry.Index, helpRef); l.GetField(-1, name); l.Remove(-2); }

        /// <summary>Pushes a C# function as a Lua function (errors reported through luaL_error become Lua errors).</summary>
        internal void PushCS(KLua l, LuaCSFunction f)
        {
            var k = new KeraLua.LuaFunction(f);
            keep.Add(k);
            PushH(l, "wrap"); l.PushCFunction(k); l.Call(1, 1);
        }

        void PushBound(KLua l, object x) { PushH(l, "bind"); l.PushCFunction(fInvoke); Push(l, x); l.Call(2, 1); }

        internal int[] PopRefs(KLua l, int n)
        {
            var r = new int[n];
            for (int i = n - 1; i >= 0; i--) r[i] = l.Ref(LuaRegistry.Index);
            return r;
        }

        static void PushRef(KLua l, int r) { if (r < 0) l.PushNil(); else l.RawGetInteger(LuaRegistry.Index, r); }

        static int Ref(KLua l, int i) { l.PushCopy(i); return l.Ref(LuaRegistry.Index); }

        void EnsureWrap(KLua l, Type t) { if (delayed.Remove(t, out var loader)) loader(l.Handle); }

        // ---- C# to Lua ----

        internal void Push(KLua l, object o)
        {
            switch (o)
            {
                case null: l.PushNil(); return;
                case string s: l.PushString(s); return;
                case bool b: l.PushBoolean(b); return;
                case int i: l.PushInteger(i); return;
                case long i: l.PushInteger(i); return;
                case float f: l.PushNumber(f); return;
                case double d: l.PushNumber(d); return;
                case uint i: l.PushInteger(i); return;
                case short i: l.PushInteger(i); return;
                case ushort i: l.PushInteger(i); return;
                case byte i: l.PushInteger(i); return;
                case sbyte i: l.PushInteger(i); return;
                case ulong i: l.PushInteger((long)i); return;
                case char c: l.PushInteger(c); return;
                // A decimal becomes a Lua float here and loses whatever a double cannot hold; XLua
                // keeps decimals whole in a userdata.
                case decimal d: l.PushNumber((double)d); return;
                case byte[] bytes: l.PushBuffer(bytes); return;
                case LuaBase lb: lb.PushSelf(l); return;
                case IntPtr p: l.PushLightUserData(p); return;
            }
            var t = o.GetType();
            bool byRef = !t.IsValueType || t.IsEnum;
            int id;
            if (byRef && back.TryGetValue(o, out id))
            {
                l.RawGetInteger(LuaRegistry.Index, cacheRef);
                if (l.RawGetInteger(-1, id) != LuaType.Nil) { l.Remove(-2); return; }
                l.Pop(2);
            }
            id = nextId++;
            objs[id] = o;
            if (byRef) back[o] = id;
            Marshal.WriteInt32(l.NewUserData(4), id);
            PushMeta(l, t);
            l.SetMetaTable(-2);
            if (byRef) { l.RawGetInteger(LuaRegistry.Index, cacheRef); l.PushCopy(-2); l.RawSetInteger(-2, id); l.Pop(1); }
        }

        /// <summary>The metatable of a type: the nearest wrapped (base) type's methods/getters/setters first, then reflection.</summary>
        void PushMeta(KLua l, Type t)
        {
            if (metas.TryGetValue(t, out int r)) { l.RawGetInteger(LuaRegistry.Index, r); return; }
            int[] w = null;
            for (var b = t; b != null && w == null; b = b.BaseType) { EnsureWrap(l, b); wrapObj.TryGetValue(b, out w); }
            PushH(l, "objmeta");
            for (int i = 0; i < 3; i++) if (w != null) PushRef(l, w[i]); else l.NewTable();
            l.Call(3, 1);
            if (typeof(Delegate).IsAssignableFrom(t) && t.GetMethod("Invoke") != null)
            { l.PushString("__call"); PushBound(l, Member(t, "Invoke", false)); l.RawSet(-3); }
            foreach (var (op, ev) in Ops)
                if (t.GetMember(op, MemberTypes.Method, BindingFlags.Public | BindingFlags.Static).Length > 0)
                { l.PushString(ev); PushH(l, "op"); l.PushString(op); l.Call(1, 1); l.RawSet(-3); }
            l.PushCopy(-1);
            metas[t] = l.Ref(LuaRegistry.Index);
        }

        /// <summary>The class table of a type (CS.Namespace.Type): the wrap's class members and constructor first, then reflection.</summary>
        internal void PushClass(KLua l, Type t)
        {
            if (classes.TryGetValue(t, out int r)) { l.RawGetInteger(LuaRegistry.Index, r); return; }
            EnsureWrap(l, t);
            wrapCls.TryGetValue(t, out var w);
            PushH(l, "clsmeta");
            l.NewTable(); l.PushString("UnderlyingSystemType"); Push(l, t); l.RawSet(-3);
            Push(l, t);
            for (int i = 0; i < 4; i++) if (w != null) PushRef(l, w[i]); else if (i < 3) l.NewTable(); else l.PushNil();
            l.Call(6, 1);
            l.PushCopy(-1);
            classes[t] = l.Ref(LuaRegistry.Index);
        }

        // ---- Lua to C# ----

        internal object CSObj(KLua l, int i)
        {
            i = l.AbsIndex(i);
            if (l.Type(i) != LuaType.UserData || !l.GetMetaTable(i)) return null;
            l.PushLightUserData(Tag); l.RawGet(-2);
            bool mine = l.ToBoolean(-1);
            l.Pop(2);
            return mine && objs.TryGetValue(Marshal.ReadInt32(l.ToUserData(i)), out var o) ? o : null;
        }

        internal object ToAny(KLua l, int i)
        {
            switch (l.Type(i))
            {
                case LuaType.Boolean: return l.ToBoolean(i);
                case LuaType.Number: return l.IsInteger(i) ? (object)l.ToInteger(i) : l.ToNumber(i);
                case LuaType.String: return l.ToString(i, false);
                case LuaType.Table: return new LuaTable(Ref(l, i), env);
                case LuaType.Function: return new LuaFunction(Ref(l, i), env);
                case LuaType.UserData: return CSObj(l, i);
                case LuaType.LightUserData: return l.ToUserData(i);
            }
            return null;
        }

        static bool IsNumeric(Type t) => t.IsPrimitive && t != typeof(bool) && t != typeof(IntPtr) && t != typeof(UIntPtr) || t == typeof(decimal);
        static bool IsDelegate(Type t) => typeof(Delegate).IsAssignableFrom(t) && t != typeof(Delegate) && t != typeof(MulticastDelegate);
        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        static bool IsStruct(Type t) => t.IsValueType && !t.IsPrimitive && !t.IsEnum;
        static object Default(Type t) => t.IsValueType && Nullable.GetUnderlyingType(t) == null ? Activator.CreateInstance(t) : null;

        /// <summary>How well the Lua value converts to t: 0 not at all, 1 loosely, 2 well, 3 exactly.</summary>
        internal int Score(KLua l, int i, Type t)
        {
            if (t.IsByRef) t = t.GetElementType();
            if (t == typeof(object)) return 1;
            var lt = l.Type(i);
            var u = Nullable.GetUnderlyingType(t);
            if (lt == LuaType.Nil || lt == LuaType.None) return !t.IsValueType || u != null ? 2 : 0;
            if (u != null) t = u;
            switch (lt)
            {
                case LuaType.Number: return IsNumeric(t) ? 3 : t.IsEnum ? 2 : t == typeof(string) ? 1 : 0;
                case LuaType.String: return t == typeof(string) ? 3 : t == typeof(byte[]) || t == typeof(char[]) ? 2 : t.IsEnum ? 1 : 0;
                case LuaType.Boolean: return t == typeof(bool) ? 3 : 0;
                case LuaType.Function: return t == typeof(LuaFunction) ? 3 : IsDelegate(t) ? 2 : t.IsAssignableFrom(typeof(LuaFunction)) ? 1 : 0;
                case LuaType.Table:
                    if (t == typeof(LuaTable)) return 3;
                    if (t == typeof(Type)) return FromTable(l, i, t) != null ? 3 : 0;
                    return t.IsAssignableFrom(typeof(LuaTable)) || t.IsArray || IsList(t) || IsStruct(t) ? 1 : 0;
                case LuaType.UserData:
                    var o = CSObj(l, i);
                    return o == null ? 0 : o.GetType() == t ? 3 : t.IsInstanceOfType(o) ? 2 : o is Enum && IsNumeric(t) ? 1 : 0;
                case LuaType.LightUserData: return t == typeof(IntPtr) ? 2 : 0;
            }
            return 0;
        }

        /// <summary>The Lua value converted to t; default(t) when it does not convert.</summary>
        internal object ToObject(KLua l, int i, Type t)
        {
            if (t.IsByRef) t = t.GetElementType();
            if (t == typeof(object)) return ToAny(l, i);
            var lt = l.Type(i);
            if (lt == LuaType.Nil || lt == LuaType.None) return Default(t);
            t = Nullable.GetUnderlyingType(t) ?? t;
            switch (lt)
            {
                case LuaType.Number:
                    if (t.IsEnum) return Enum.ToObject(t, l.IsInteger(i) ? l.ToInteger(i) : (long)l.ToNumber(i));
                    if (t == typeof(string)) { l.PushCopy(i); var s = l.ToString(-1, false); l.Pop(1); return s; }
                    if (IsNumeric(t)) return Num(l, i, t);
                    break;
                case LuaType.String:
                    if (t == typeof(string)) return l.ToString(i, false);
                    if (t == typeof(byte[])) return l.ToBuffer(i, false);
                    if (t == typeof(char[])) return l.ToString(i, false).ToCharArray();
                    if (t.IsEnum) return Enum.Parse(t, l.ToString(i, false));
                    break;
                case LuaType.Boolean:
                    if (t == typeof(bool)) return l.ToBoolean(i);
                    break;
                case LuaType.Function:
                    if (t.IsAssignableFrom(typeof(LuaFunction))) return new LuaFunction(Ref(l, i), env);
                    if (IsDelegate(t)) return MakeDelegate(l, i, t);
                    break;
                case LuaType.Table:
                    if (t.IsAssignableFrom(typeof(LuaTable))) return new LuaTable(Ref(l, i), env);
                    return FromTable(l, i, t) ?? Default(t);
                case LuaType.UserData:
                    var o = CSObj(l, i);
                    if (o == null || t.IsInstanceOfType(o)) return o ?? Default(t);
                    if (o is Enum && IsNumeric(t)) return Convert.ChangeType(o, t);
                    break;
                case LuaType.LightUserData:
                    if (t == typeof(IntPtr)) return l.ToUserData(i);
                    break;
            }
            return Default(t);
        }

        static object Num(KLua l, int i, Type t)
        {
            double d = l.ToNumber(i);
            long n = l.IsInteger(i) ? l.ToInteger(i) : (long)d;
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Int32: return (int)n;
                case TypeCode.Single: return (float)d;
                case TypeCode.Double: return d;
                case TypeCode.Int64: return n;
                case TypeCode.UInt32: return (uint)n;
                case TypeCode.Int16: return (short)n;
                case TypeCode.UInt16: return (ushort)n;
                case TypeCode.Byte: return (byte)n;
                case TypeCode.SByte: return (sbyte)n;
                case TypeCode.UInt64: return (ulong)n;
                case TypeCode.Char: return (char)n;
                case TypeCode.Decimal: return (decimal)d;
            }
            return Default(t);
        }

        /// <summary>A table as a Type (a class table), an array, a List, or a struct filled field by field.</summary>
        object FromTable(KLua l, int i, Type t)
        {
            i = l.AbsIndex(i);
            if (t == typeof(Type)) { l.PushString("UnderlyingSystemType"); l.RawGet(i); var ty = CSObj(l, -1) as Type; l.Pop(1); return ty; }
            var et = t.IsArray ? t.GetElementType() : IsList(t) ? t.GetGenericArguments()[0] : null;
            if (et != null)
            {
                int n = (int)l.RawLen(i);
                var list = t.IsArray ? Array.CreateInstance(et, n) : (IList)Activator.CreateInstance(t);
                for (int k = 1; k <= n; k++)
                {
                    l.RawGetInteger(i, k);
                    var v = ToObject(l, -1, et);
                    l.Pop(1);
                    if (t.IsArray) list[k - 1] = v; else list.Add(v);
                }
                return list;
            }
            if (!IsStruct(t)) return null;
            var o = Activator.CreateInstance(t);
            foreach (var f in t.GetFields(BindingFlags.Public | BindingFlags.Instance))
            {
                l.PushString(f.Name);
                if (l.RawGet(i) != LuaType.Nil) f.SetValue(o, ToObject(l, -1, f.FieldType));
                l.Pop(1);
            }
            return o;
        }

        /// <summary>A delegate of type t calling the Lua function at i (the same delegate again for the same function while it lives).</summary>
        Delegate MakeDelegate(KLua l, int i, Type t)
        {
            var key = (l.ToPointer(i), t);
            if (delegates.TryGetValue(key, out var w) && w.TryGetTarget(out var d)) return d;
            Func<LuaFunction, Delegate> make;
            lock (Makers) if (!Makers.TryGetValue(t, out make)) Makers[t] = make = BuildMaker(t);
            d = make(new LuaFunction(Ref(l, i), env));
            if (delegates.Count >= pruneAt)
            {
                foreach (var k in delegates.Where(kv => !kv.Value.TryGetTarget(out _)).Select(kv => kv.Key).ToList()) delegates.Remove(k);
                pruneAt = delegates.Count * 2 + 64;
            }
            delegates[key] = new WeakReference<Delegate>(d);
            return d;
        }

        static Func<LuaFunction, Delegate> BuildMaker(Type t)
        {
            var inv = t.GetMethod("Invoke");
            var f = Expression.Parameter(typeof(LuaFunction), "f");
            var ps = inv.GetParameters().Select(p => Expression.Parameter(p.ParameterType, p.Name)).ToArray();
            Expression call = Expression.Call(f, typeof(LuaFunction).GetMethod("InvokeAs", BindingFlags.NonPublic | BindingFlags.Instance),
                Expression.NewArrayInit(typeof(object), ps.Select(p => Expression.Convert(p, typeof(object)))), Expression.Constant(inv.ReturnType, typeof(Type)));
            if (inv.ReturnType != typeof(void)) call = Expression.Convert(call, inv.ReturnType);
            return Expression.Lambda<Func<LuaFunction, Delegate>>(Expression.Lambda(t, call, ps), f).Compile();
        }

        // ---- reflection binding ----

        object Member(Type t, string name, bool isStatic)
        {
            var key = (t, name, isStatic);
            if (members.TryGetValue(key, out var m)) return m;
            if (name == ".ctor") m = new MethodGroup(t, name, true, t.GetConstructors());
            else
            {
                var all = t.GetMember(name, MemberTypes.Field | MemberTypes.Property | MemberTypes.Method | MemberTypes.Event,
                    BindingFlags.Public | (isStatic ? BindingFlags.Static | BindingFlags.FlattenHierarchy : BindingFlags.Instance));
                var ms = all.OfType<MethodInfo>().Where(x => !x.ContainsGenericParameters).ToArray();
                m = ms.Length > 0 ? new MethodGroup(t, name, isStatic, ms) : all.FirstOrDefault(x => x is FieldInfo || x is EventInfo || x is PropertyInfo p && p.GetIndexParameters().Length == 0);
            }
            return members[key] = m;
        }

        static bool IsParams(ParameterInfo[] ps, int i) => i == ps.Length - 1 && ps[i].ParameterType.IsArray && ps[i].IsDefined(typeof(ParamArrayAttribute), false);

        /// <summary>Score of an overload for the Lua arguments first..top; int.MinValue when it does not fit.</summary>
        int Match(KLua l, ParameterInfo[] ps, int li, int top)
        {
            int score = 0;
            for (int i = 0; i < ps.Length; i++)
            {
                var p = ps[i]; var pt = p.ParameterType;
                if (pt.IsByRef) { pt = pt.GetElementType(); if (p.IsOut) continue; }
                if (IsParams(ps, i))
                {
                    var et = pt.GetElementType();
                    for (; li <= top; li++) { int s = Score(l, li, et); if (s == 0) return int.MinValue; score += s * 10; }
                    return score - 5;
                }
                if (li > top) { if (!p.HasDefaultValue && !p.IsOptional) return int.MinValue; score--; continue; }
                int sc = Score(l, li++, pt);
                if (sc == 0) return int.MinValue;
                score += sc * 10;
            }
            return li > top ? score : int.MinValue;
        }

        /// <summary>Calls the best overload with the Lua arguments from first on (an instance method takes self there).</summary>
        int Call(KLua l, MethodGroup g, int first)
        {
            int top = l.GetTop();
            object self = null;
            if (!g.Static)
            {
                self = CSObj(l, first++);
                if (self == null || !g.Type.IsInstanceOfType(self)) throw new LuaErr("invalid self for " + g + " (call it with ':')");
            }
            int best = -1, bestScore = int.MinValue;
            for (int i = 0; i < g.Ms.Length; i++) { int s = Match(l, g.Ps[i], first, top); if (s > bestScore) { best = i; bestScore = s; } }
            if (best < 0) throw new LuaErr("invalid arguments to " + g);
            var ps = g.Ps[best];
            var args = new object[ps.Length];
            int li = first;
            for (int i = 0; i < ps.Length; i++)
            {
                var p = ps[i]; var pt = p.ParameterType;
                if (pt.IsByRef) { pt = pt.GetElementType(); if (p.IsOut) continue; }
                if (IsParams(ps, i))
                {
                    var et = pt.GetElementType();
                    var a = Array.CreateInstance(et, Math.Max(0, top - li + 1));
                    for (int j = 0; li <= top; j++) a.SetValue(ToObject(l, li++, et), j);
                    args[i] = a;
                    break;
                }
                args[i] = li <= top ? ToObject(l, li++, pt) : p.HasDefaultValue ? p.DefaultValue : Type.Missing;
            }
            var m = g.Ms[best];
            object r = m is ConstructorInfo c ? c.Invoke(args) : m.Invoke(self, args);
            int n = 0;
            if (m is ConstructorInfo || ((MethodInfo)m).ReturnType != typeof(void)) { Push(l, r); n++; }
            for (int i = 0; i < ps.Length; i++) if (ps[i].ParameterType.IsByRef) { Push(l, args[i]); n++; }
            return n;
        }

        /// <summary>obj:Event("+", f) or CS.Type.Event("-", f), as in XLua: adds or removes the delegate made from f.</summary>
        int Event(KLua l, EventInfo ev)
        {
            bool isStatic = ev.AddMethod.IsStatic;
            var self = isStatic ? null : CSObj(l, 2);
            if (!isStatic && !ev.DeclaringType.IsInstanceOfType(self)) throw new LuaErr("invalid self for event " + ev.Name + " (call it with ':')");
            int i = isStatic ? 2 : 3;
            var op = l.ToString(i, false);
            var d = (Delegate)Checked(l, i + 1, ev.EventHandlerType, ev.Name);
            if (op == "+") ev.AddEventHandler(self, d);
            else if (op == "-") ev.RemoveEventHandler(self, d);
            else throw new LuaErr("invalid operator for event " + ev.Name + ": '+' or '-' expected");
            return 0;
        }

        object Checked(KLua l, int i, Type t, string name)
            => Score(l, i, t) > 0 ? ToObject(l, i, t) : throw new LuaErr("invalid value for " + name + ": " + t.Name + " expected");

        bool SetMember(KLua l, object o, Type t, string name, bool isStatic)
        {
            switch (Member(t, name, isStatic))
            {
                case FieldInfo f: f.SetValue(o, Checked(l, 3, f.FieldType, name)); return true;
                case PropertyInfo p: p.SetValue(o, Checked(l, 3, p.PropertyType, name)); return true;
            }
            return false;
        }

        /// <summary>o[key] for dictionaries, arrays and lists (arrays and lists from index 0).</summary>
        bool Indexer(KLua l, object o, bool set)
        {
            var ga = o.GetType().IsGenericType ? o.GetType().GetGenericArguments() : Type.EmptyTypes;
            if (o is IDictionary d)
            {
                var key = ToObject(l, 2, ga.Length == 2 ? ga[0] : typeof(object));
                if (set) d[key] = ToObject(l, 3, ga.Length == 2 ? ga[1] : typeof(object));
                else Push(l, key != null && d.Contains(key) ? d[key] : null);
                return true;
            }
            if (o is IList list && l.Type(2) == LuaType.Number)
            {
                int k = (int)l.ToNumber(2);
                var et = o is Array a ? a.GetType().GetElementType() : ga.Length == 1 ? ga[0] : typeof(object);
                if (set) list[k] = ToObject(l, 3, et); else Push(l, list[k]);
                return true;
            }
            return false;
        }

        static string KeyName(KLua l) { l.PushCopy(2); var s = l.ToString(-1, false) ?? l.TypeName(l.Type(2)); l.Pop(1); return s; }

        // ---- C functions behind the Lua helpers (each reports errors through Error) ----

        int Invoke(IntPtr p)
        {
            var l = KLua.FromIntPtr(p);
            try { var x = CSObj(l, 1); return x is EventInfo ev ? Event(l, ev) : Call(l, (MethodGroup)x, 2); }
            catch (Exception e) { return Error(l, e); }
        }

        int OIndex(IntPtr p) // (obj, key, cache)
        {
            var l = KLua.FromIntPtr(p);
            try
            {
                var o = CSObj(l, 1) ?? throw new LuaErr("attempt to index a released C# object");
                if (l.Type(2) == LuaType.String)
                    switch (Member(o.GetType(), l.ToString(2, false), false))
                    {
                        case MethodGroup g: PushBound(l, g); l.PushCopy(2); l.PushCopy(-2); l.RawSet(3); return 1;
                        case EventInfo ev: PushBound(l, ev); return 1;
                        case FieldInfo f: Push(l, f.GetValue(o)); return 1;
                        case PropertyInfo pi: Push(l, pi.GetValue(o)); return 1;
                    }
                if (!Indexer(l, o, false)) l.PushNil();
                return 1;
            }
            catch (Exception e) { return Error(l, e); }
        }

        int ONewIndex(IntPtr p) // (obj, key, value)
        {
            var l = KLua.FromIntPtr(p);
            try
            {
                var o = CSObj(l, 1) ?? throw new LuaErr("attempt to index a released C# object");
                if (l.Type(2) == LuaType.String && SetMember(l, o, o.GetType(), l.ToString(2, false), false)) return 0;
                if (!Indexer(l, o, true)) throw new LuaErr("cannot set " + o.GetType().FullName + "." + KeyName(l));
                return 0;
            }
            catch (Exception e) { return Error(l, e); }
        }

        int CIndex(IntPtr p) // (Type, key, class table)
        {
            var l = KLua.FromIntPtr(p);
            try
            {
                var t = (Type)CSObj(l, 1);
                if (l.Type(2) != LuaType.String) { l.PushNil(); return 1; }
                var name = l.ToString(2, false);
                bool cache = true;
                var nested = t.GetNestedType(name, BindingFlags.Public);
                if (nested != null) PushClass(l, nested);
                else
                    switch (Member(t, name, true))
                    {
                        case MethodGroup g: PushBound(l, g); break;
                        case EventInfo ev: PushBound(l, ev); break;
                        case FieldInfo f: Push(l, f.GetValue(null)); cache = f.IsLiteral; break;
                        case PropertyInfo pi: Push(l, pi.GetValue(null)); cache = false; break;
                        default: l.PushNil(); cache = false; break;
                    }
                if (cache) { l.PushCopy(2); l.PushCopy(-2); l.RawSet(3); }
                return 1;
            }
            catch (Exception e) { return Error(l, e); }
        }

        int CNewIndex(IntPtr p) // (Type, key, value)
        {
            var l = KLua.FromIntPtr(p);
            try
            {
                var t = (Type)CSObj(l, 1);
                if (l.Type(2) != LuaType.String || !SetMember(l, null, t, l.ToString(2, false), true)) throw new LuaErr("cannot set " + t.FullName + "." + KeyName(l));
                return 0;
            }
            catch (Exception e) { return Error(l, e); }
        }

        int Construct(IntPtr p) // (Type, args...)
        {
            var l = KLua.FromIntPtr(p);
            try
            {
                var t = (Type)CSObj(l, 1);
                if (t.IsGenericTypeDefinition) // CS.System.Collections.Generic.List(CS.System.Int32) is the class List<int>
                {
                    var ts = new Type[l.GetTop() - 1];
                    for (int i = 0; i < ts.Length; i++) ts[i] = (FromTable(l, i + 2, typeof(Type)) ?? CSObj(l, i + 2)) as Type ?? throw new LuaErr("type arguments expected for " + t.Name);
                    PushClass(l, t.MakeGenericType(ts));
                    return 1;
                }
                if (t.IsValueType && l.GetTop() == 1) { Push(l, Activator.CreateInstance(t)); return 1; }
                return Call(l, (MethodGroup)Member(t, ".ctor", true), 2);
            }
            catch (Exception e) { return Error(l, e); }
        }

        int FindClass(IntPtr p) // (full name) -> class table or nil
        {
            var l = KLua.FromIntPtr(p);
            try
            {
                var t = FindType(l.ToString(1, false));
                if (t == null) l.PushNil(); else PushClass(l, t);
                return 1;
            }
            catch (Exception e) { return Error(l, e); }
        }

        static Type FindType(string name)
        {
            lock (Types)
            {
                if (Types.TryGetValue(name, out var t)) return t;
                for (int n = 0; n <= 4 && t == null; n++) // then generic definitions: List is List`1
                    foreach (var a in LuaEnv.Assemblies())
                        try { if ((t = a.GetType(n == 0 ? name : name + "`" + n, false)) != null) break; } catch (Exception) { }
                if (t != null) Types[name] = t;
                return t;
            }
        }

        /// <summary>Lua's print goes to UnityEngine.Debug.Log when that type is loaded, else to the console.</summary>
        int Print(IntPtr p)
        {
            var l = KLua.FromIntPtr(p);
            try
            {
                var msg = l.ToString(1, false);
                var log = FindType("UnityEngine.Debug")?.GetMethod("Log", new[] { typeof(object) });
                // The message goes out as it is; XLua's print puts "LUA: " in front of it when
                // logging to Unity.
                if (log != null) log.Invoke(null, new object[] { msg }); else Console.WriteLine(msg);
                return 0;
            }
            catch (Exception e) { return Error(l, e); }
        }

        int Searcher(IntPtr p) // (module name) -> loader, path | message
        {
            var l = KLua.FromIntPtr(p);
            try
            {
                var name = l.ToString(1, false);
                if (env.buildins.TryGetValue(name, out var f)) { PushCS(l, f); return 1; }
                // Only built-in libraries and the custom loaders are searched; XLua also falls
                // back to Lua files in Resources and StreamingAssets.
                foreach (var loader in env.loaders)
                {
                    var path = name;
                    var code = loader(ref path);
                    if (code == null) continue;
                    if (l.LoadBuffer(LuaEnv.Bom(code), "@" + path) != LuaStatus.OK)
                        return Error(l, "error loading module '" + name + "' from '" + path + "':\n\t" + l.ToString(-1, false));
                    l.PushString(path);
                    return 2;
                }
                l.PushString("no custom loader has '" + name + "'");
                return 1;
            }
            catch (Exception e) { return Error(l, e); }
        }

        int Gc(IntPtr p)
        {
            var l = KLua.FromIntPtr(p);
            var u = l.ToUserData(1);
            if (u != IntPtr.Zero && objs.Remove(Marshal.ReadInt32(u), out var o) && back.TryGetValue(o, out int cur) && cur == Marshal.ReadInt32(u)) back.Remove(o);
            return 0;
        }

        int ToStr(IntPtr p)
        {
            var l = KLua.FromIntPtr(p);
            try { l.PushString(CSObj(l, 1)?.ToString() ?? ""); return 1; }
            catch (Exception e) { return Error(l, e); }
        }

        int Eq(IntPtr p)
        {
            var l = KLua.FromIntPtr(p);
            try { var a = CSObj(l, 1); var b = CSObj(l, 2); l.PushBoolean(a == null ? b == null : a.Equals(b)); return 1; }
            catch (Exception e) { return Error(l, e); }
        }

        int Op(IntPtr p) // (operator method name, a, b)
        {
            var l = KLua.FromIntPtr(p);
            try
            {
                var name = l.ToString(1, false);
                if (name == "op_UnaryNegation") l.SetTop(2);
                var g = Member((CSObj(l, 2) ?? CSObj(l, 3)).GetType(), name, true) as MethodGroup;
                if (g == null && l.GetTop() == 3 && CSObj(l, 3) != null) g = Member(CSObj(l, 3).GetType(), name, true) as MethodGroup;
                return g != null ? Call(l, g, 2) : throw new LuaErr("no operator " + name);
            }
            catch (Exception e) { return Error(l, e); }
        }
    }
}
