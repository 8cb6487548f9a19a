// Stand-in for the Unity engine (UnityEngine): what Object.Instantiate does — copies a whole object tree
// with its components and their serialized fields (Unity's rules, as for JsonUtility), re-pointing
// references that lie inside the copied tree. Not Unity's code.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace UnityEngine
{
    internal static class Cloner
    {
        public static Object Clone(Object original, Transform parent, bool worldPositionStays)
        {
            if (original == null) throw new ArgumentException("The Object you want to instantiate is null.");
            var map = new Dictionary<Object, Object>();
            GameObject source = original as GameObject ?? (original as Component)?.gameObject;
            if (source == null)
            {
                // This copies every instance field, including non-serialized ones, and shares
                // reference values such as arrays and lists with the original. Unity's Instantiate
                // of an object that is not a GameObject or Component copies only its serialized
                // data, and the copy gets its own arrays and lists.
                var copy = (Object)Activator.CreateInstance(original.GetType(), true);
                for (var t = original.GetType(); t != typeof(Object) && t != null; t = t.BaseType)
                    foreach (var f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        f.SetValue(copy, f.GetValue(original));
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var root = CopyTree(source, map);
            foreach (var pair in map)
                if (pair.Key is Component c && !(c is Transform))
                    CopyFields(c, pair.Value, map);
            root.name = source.name + "(Clone)";
            if (parent != null) root.transform.SetParent(parent, worldPositionStays);
            if (parent == null || !parent.gameObject.isAsset)
            {
                if (root.isAsset) Host.AdoptIntoScene(root);
                if (root.activeInHierarchy) Host.HierarchyActiveChanged(root, true);
            }
            return map[original];
        }

        static GameObject CopyTree(GameObject source, Dictionary<Object, Object> map)
        {
            var go = new GameObject(source.name, true) { layer = source.layer, tag = source.tag };
            if (!source.activeSelf) go.SetActive(false);
            map[source] = go;
            foreach (var c in source.components)
            {
                if (c.destroyed) continue;
                if (c is Transform t)
                {
                    if (t is RectTransform) go.ReplaceTransform(new RectTransform());
                    go.transform.CopyValues(t);
                    map[t] = go.transform;
                    continue;
                }
                var copy = (Component)Activator.CreateInstance(c.GetType(), true);
                copy.Attach(go);
                go.components.Add(copy);
                if (c is Behaviour b && !b.enabled) ((Behaviour)copy).enabled = false;
                map[c] = copy;
            }
            foreach (var child in source.transform.children)
                go.transform.AddChild(CopyTree(child.gameObject, map).transform);
            return go;
        }

        public static object Copy(object v, Dictionary<Object, Object> map)
        {
            // Here a null stays null. Unity's serializer instead gives a null array, List or plain
            // [Serializable] class field an empty or newly made default value in the copy.
            if (v == null) return null;
            if (v is Object o) return map != null && map.TryGetValue(o, out var m) ? m : o;
            var t = v.GetType();
            if (t.IsPrimitive || t.IsEnum || v is string || v is Delegate) return v;
            if (v is Array a)
            {
                var n = Array.CreateInstance(t.GetElementType(), a.Length);
                for (int i = 0; i < a.Length; i++) { var e = Copy(a.GetValue(i), map); if (e != Skip) n.SetValue(e, i); }
                return n;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var l = (IList)Activator.CreateInstance(t);
                foreach (var e in (IList)v) { var c = Copy(e, map); l.Add(c == Skip ? null : c); }
                return l;
            }
            if (!t.IsDefined(typeof(SerializableAttribute), false)) return t.IsValueType ? v : Skip;
            var copy = RuntimeHelpers.GetUninitializedObject(t);
            var ctor = t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
            if (ctor != null) ctor.Invoke(copy, null);
            CopyFields(v, copy, map);
            return copy;
        }

        static readonly object Skip = new object();
        static void CopyFields(object from, object to, Dictionary<Object, Object> map)
        {
            foreach (var f in JsonUtility.SerializedFields(from.GetType()))
            {
                var value = Copy(f.GetValue(from), map);
                if (value != Skip) f.SetValue(to, value);
            }
        }
    }
}
