// Stand-in for the Unity engine (UnityEngine): JsonUtility, with Unity's field rules (public or [SerializeField]
// fields of [Serializable] types; no properties or dictionaries). Not Unity's code; written from the calls src/ makes.
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text.Encodings.Web;
using System.Text.Json;
#pragma warning disable SYSLIB0050 // reads the [Serializable]/[NonSerialized] flags

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int MaxDepth = 10;
        static readonly ConcurrentDictionary<Type, FieldInfo[]> fieldCache = new ConcurrentDictionary<Type, FieldInfo[]>();

        // Instance fields Unity would serialize: public or [SerializeField], not [NonSerialized], static, const or
        // readonly, and of a serializable type.
        public static bool IsSerializedField(FieldInfo f) =>
            !f.IsStatic && !f.IsInitOnly && !f.IsLiteral && !f.IsNotSerialized
            && (f.IsPublic || f.CustomAttributes.Any(a => a.AttributeType.Name == "SerializeField" || a.AttributeType.Name == "SerializeFieldAttribute")) && IsSerializableType(f.FieldType);

        // Base-class fields first (UnityEngine.Object and System.Object excluded), each class in declaration order.
        // The returned array is shared: do not modify it.
        public static FieldInfo[] SerializedFields(Type t) => fieldCache.GetOrAdd(t, type =>
        {
            var chain = new List<Type>();
            for (var c = type; c != null && c != typeof(object) && c != typeof(Object); c = c.BaseType) chain.Insert(0, c);
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
            return chain.SelectMany(c => c.GetFields(flags).Where(IsSerializedField).OrderBy(f => f.MetadataToken)).ToArray();
        });

        static bool IsList(Type t) => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>);
        internal static Type ElementType(Type t) => t.IsArray ? t.GetElementType() : IsList(t) ? t.GetGenericArguments()[0] : null;

        /// <summary>An array or List&lt;T&gt; of type t holding the items.</summary>
        internal static object Collection(Type t, List<object> items)
        {
            if (t.IsArray)
            {
                var arr = Array.CreateInstance(t.GetElementType(), items.Count);
                for (int i = 0; i < items.Count; i++) arr.SetValue(items[i], i);
                return arr;
            }
            var list = (IList)Activator.CreateInstance(t);
            foreach (var item in items) list.Add(item);
            return list;
        }
        static bool IsLeaf(Type t) => t.IsPrimitive || t == typeof(string) || t.IsEnum;

        static bool IsSerializableType(Type t)
        {
            if (IsLeaf(t) || typeof(Object).IsAssignableFrom(t)) return t != typeof(IntPtr) && t != typeof(UIntPtr);
            var e = ElementType(t);
            if (e != null) return (!t.IsArray || t.GetArrayRank() == 1) && ElementType(e) == null && IsSerializableType(e);
            return IsComposite(t) && (t.Attributes & TypeAttributes.Serializable) != 0;
        }

        // A user class or struct (not abstract, not a System type, not a delegate).
        static bool IsComposite(Type t) =>
            (t.IsClass || t.IsValueType) && !t.IsAbstract && !t.IsInterface && !t.ContainsGenericParameters && !t.IsPointer
            && !typeof(Delegate).IsAssignableFrom(t) && !IsLeaf(t) && ElementType(t) == null
            && !(t.Namespace != null && (t.Namespace == "System" || t.Namespace.StartsWith("System.")));

        static object NewInstance(Type t)
        {
            try { return Activator.CreateInstance(t, true); }
            catch (MissingMethodException) { return RuntimeHelpers.GetUninitializedObject(t); }
        }

        // ---- writing ----

        public static string ToJson(object obj) => ToJson(obj, false);

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null) return "";
            var t = obj.GetType();
            if (!IsComposite(t) && !typeof(Object).IsAssignableFrom(t)) return "{}";
            var ms = new MemoryStream();
            var opts = new JsonWriterOptions { Indented = prettyPrint, IndentSize = 4, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };
            using (var w = new Utf8JsonWriter(ms, opts)) WriteObject(w, obj, t, 0);
            return System.Text.Encoding.UTF8.GetString(ms.GetBuffer(), 0, (int)ms.Length);
        }

        static void WriteObject(Utf8JsonWriter w, object o, Type t, int depth)
        {
            w.WriteStartObject();
            foreach (var f in SerializedFields(t))
            {
                w.WritePropertyName(f.Name);
                WriteValue(w, f.GetValue(o), f.FieldType, depth + 1);
            }
            w.WriteEndObject();
        }

        static void WriteValue(Utf8JsonWriter w, object v, Type t, int depth)
        {
            if (v == null && t.IsValueType) v = Activator.CreateInstance(t);
            if (t == typeof(string)) { w.WriteStringValue((string)v ?? ""); return; }
            if (t.IsEnum) { w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture)); return; }
            // Every UnityEngine.Object reference is written with an instanceID of 0, whereas Unity
            // writes the referenced object's instance ID and uses 0 only for null.
            if (typeof(Object).IsAssignableFrom(t)) { w.WriteStartObject(); w.WriteNumber("instanceID", 0); w.WriteEndObject(); return; }
            switch (Type.GetTypeCode(t))
            {
                case TypeCode.Boolean: w.WriteBooleanValue((bool)v); return;
                case TypeCode.Single: { float f = (float)v; if (float.IsFinite(f)) w.WriteNumberValue(f); else w.WriteStringValue(f.ToString(CultureInfo.InvariantCulture)); return; }
                case TypeCode.Double: { double d = (double)v; if (double.IsFinite(d)) w.WriteNumberValue(d); else w.WriteStringValue(d.ToString(CultureInfo.InvariantCulture)); return; }
                case TypeCode.UInt64: w.WriteNumberValue((ulong)v); return;
                case TypeCode.Char: w.WriteNumberValue((int)(char)v); return;
                case TypeCode.SByte: case TypeCode.Byte: case TypeCode.Int16: case TypeCode.UInt16:
                case TypeCode.Int32: case TypeCode.UInt32: case TypeCode.Int64:
                    w.WriteNumberValue(Convert.ToInt64(v, CultureInfo.InvariantCulture)); return;
            }
            var e = ElementType(t);
            if (e != null)
            {
                w.WriteStartArray();
                if (v != null) foreach (var item in (IEnumerable)v) WriteValue(w, item, e, depth);
                w.WriteEndArray();
                return;
            }
            if (v == null)
            {
                if (depth > MaxDepth) { w.WriteStartObject(); w.WriteEndObject(); return; }
                v = NewInstance(t);
            }
            WriteObject(w, v, t, depth);
        }

        // ---- reading ----

        static JsonDocument Parse(string json)
        {
            try
            {
                var doc = JsonDocument.Parse(json, new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });
                if (doc.RootElement.ValueKind != JsonValueKind.Object) { doc.Dispose(); throw new ArgumentException("JSON must represent an object type."); }
                return doc;
            }
            catch (JsonException e) { throw new ArgumentException("JSON parse error: " + e.Message, e); }
        }

        public static T FromJson<T>(string json)
        {
            var o = FromJson(json, typeof(T));
            return o == null ? default : (T)o;
        }

        // A null or empty string gives null.
        public static object FromJson(string json, Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));
            if (!IsComposite(type) || typeof(Object).IsAssignableFrom(type))
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            if (string.IsNullOrEmpty(json)) return null;
            using var doc = Parse(json);
            var o = NewInstance(type);
            ReadObject(doc.RootElement, o, type);
            return o;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (objectToOverwrite == null) throw new ArgumentNullException(nameof(objectToOverwrite));
            if (string.IsNullOrEmpty(json)) return;
            using var doc = Parse(json);
            ReadObject(doc.RootElement, objectToOverwrite, objectToOverwrite.GetType());
        }

        static void ReadObject(JsonElement e, object target, Type t)
        {
            foreach (var f in SerializedFields(t))
                if (e.TryGetProperty(f.Name, out var v))
                    f.SetValue(target, ReadValue(v, f.FieldType, f.GetValue(target)));
        }

        static object ReadValue(JsonElement e, Type t, object existing)
        {
            var k = e.ValueKind;
            try
            {
                if (t == typeof(string))
                    return k == JsonValueKind.String ? e.GetString() : k == JsonValueKind.Null ? null
                        : k == JsonValueKind.Number || k == JsonValueKind.True || k == JsonValueKind.False ? e.GetRawText() : existing;
                if (typeof(Object).IsAssignableFrom(t)) return existing;
                if (t == typeof(bool))
                    return k == JsonValueKind.True ? true : k == JsonValueKind.False ? false : k == JsonValueKind.Number ? e.GetDouble() != 0
                        : k == JsonValueKind.String && bool.TryParse(e.GetString(), out var b) ? b : existing;
                if (t.IsEnum)
                {
                    if (k == JsonValueKind.Number) return Enum.ToObject(t, e.TryGetInt64(out long l) ? l : (long)e.GetDouble());
                    if (k == JsonValueKind.String && Enum.TryParse(t, e.GetString(), true, out var en)) return en;
                    return existing;
                }
                if (t.IsPrimitive)
                {
                    if (k == JsonValueKind.Number)
                    {
                        if (t == typeof(float)) return e.GetSingle();
                        if (t == typeof(double)) return e.GetDouble();
                        if (t == typeof(ulong)) return e.TryGetUInt64(out ulong u) ? u : (ulong)e.GetDouble();
                        if (t == typeof(char)) return (char)e.GetInt32();
                        return Convert.ChangeType(e.TryGetInt64(out long l) ? l : (long)e.GetDouble(), t, CultureInfo.InvariantCulture);
                    }
                    if (k == JsonValueKind.String && double.TryParse(e.GetString(), NumberStyles.Float, CultureInfo.InvariantCulture, out double d))
                        return t == typeof(float) ? (float)d : t == typeof(double) ? d : Convert.ChangeType((long)d, t, CultureInfo.InvariantCulture);
                    return existing;
                }
                var et = ElementType(t);
                if (et != null)
                {
                    if (k != JsonValueKind.Array) return existing;
                    return Collection(t, e.EnumerateArray().Select(x => ReadValue(x, et, null) ?? (et.IsValueType ? Activator.CreateInstance(et) : null)).ToList());
                }
                if (k != JsonValueKind.Object) return existing ?? (t.IsValueType ? Activator.CreateInstance(t) : null);
                var target = existing ?? NewInstance(t);
                ReadObject(e, target, t);
                return target;
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is InvalidCastException)
            {
                return existing;
            }
        }
    }
}
