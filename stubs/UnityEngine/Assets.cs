// Stand-in for the Unity engine (UnityEngine, UnityEngine.U2D): the asset types (TextAsset, Texture, Texture2D, Sprite,
// Font, AudioClip, AssetBundleManifest, SpriteAtlas), Resources, AssetBundle and the loader that reads assets from plain
// files. AssetFiles is the stand-in's own (not Unity's): the host adds asset roots there. Not Unity's code; written from
// the calls src/ makes.
//
// Plain file forms, one for each kind:
// - Resources.Load(path): path without extension, below any folder named "Resources" under Application.dataPath or under a
//   folder in AssetFiles.AssetRoots; names match case-insensitively; the first file of that base name (by path order)
//   that gives the type asked wins. *.meta files are ignored.
// - TextAsset: any file not of a kind below (.txt, .bytes, .json, .lua, ...); bytes are the file's, text its UTF-8 text.
// - .png / .jpg / .jpeg: a Texture2D of the width and height in the file's header, with blank pixels. Loaded as a Sprite
//   it gives a Sprite of the whole texture.
// - .prefab: a GameObject tree in JSON:
//     {"name":"Root","active":true,"layer":0,"tag":"Untagged",
//      "components":[{"type":"UnityEngine.RectTransform","fields":{"sizeDelta":{"x":100,"y":50}}},
//                    {"type":"Blocks.UIGameAlertView","enabled":true,
//                     "fields":{"R_Title":{"ref":"Root/Title#UnityEngine.UI.Text"},"clip":{"asset":"Sounds/click"},"count":3}}],
//      "children":[{"name":"Title","components":[...],"children":[...]}]}
//   "type" is a full type name (or a short one when unique). "fields" are set by serialized field name (JsonUtility's
//   rules), else through a writable public property of that name. A plain JSON value is read as JsonUtility reads it;
//   {"ref":"path#Type"} is an object of the prefab (path by names from the root, "" or the root's name for the root;
//   #Type picks a component, else the field's type decides); {"asset":"path"} is an asset of the field's type, looked up
//   in the same bundle first (when the prefab comes from one), then with Resources.Load; {"asset":"path#Type"} loads it
//   as that type instead (e.g. "Images/star#UnityEngine.Sprite" for a Sprite in an Object field). Arrays and lists may hold
//   both, and so may nested [Serializable] objects. Transform fields: localPosition, localScale, localRotation (euler
//   {"x","y","z"}), localEulerAngles; RectTransform also anchoredPosition, sizeDelta, pivot, anchorMin, anchorMax.
//   A loaded prefab is an asset: its objects are in no scene and get no messages; Instantiate copies it into the scene.
// - .asset: a ScriptableObject, {"type":"Full.Type.Name","fields":{...}} (fields as in a prefab).
// - .ttf / .otf / .fontsettings: a Font; .wav / .mp3 / .ogg: an AudioClip of length 0. Named placeholders.
// - .spriteatlas: a SpriteAtlas whose name and tag are the file's name; the file holds a JSON list of sprite names
//   (placeholder sprites on a 1x1 texture), or nothing.
// - a file named assetbundlemanifest (any extension): an AssetBundleManifest, JSON {"bundle":["dependency",...],...}.
// - AssetBundle file: a zip whose entries are assets in the forms above, named by their asset paths in lower case, e.g.
//   "assets/res/view/uitest.prefab". LoadAsset(name) matches, case-insensitively, the full path, the path without
//   extension, the file name with or without extension, or the end of the path ("view/uitest"). The bundle's name is
//   its file name. Loading a bundle file that is already loaded gives null and an error, as in Unity.
// Asset names are the file names without extension (a prefab's root keeps the "name" in its JSON).
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using UnityEngine.U2D;

namespace UnityEngine
{
    public class TextAsset : Object
    {
        byte[] content = Array.Empty<byte>();
        public TextAsset() { }
        public TextAsset(string text) { content = Encoding.UTF8.GetBytes(text ?? ""); }
        internal TextAsset(byte[] bytes) { content = bytes; }
        public byte[] bytes => content;
        public string text => AssetLoader.Text(content);
        public override string ToString() => text;
    }

    public enum TextureFormat { RGB24 = 3, RGBA32 = 4, ARGB32 = 5 }

    public class Texture : Object
    {
        public int width { get; internal set; }
        public int height { get; internal set; }
    }

    /// <summary>Pixels are kept (blank until set) but nothing is drawn.</summary>
    public class Texture2D : Texture
    {
        Color32[] pixels;
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain)
        {
            this.width = width;
            this.height = height;
            format = textureFormat;
            pixels = new Color32[Math.Max(0, width * height)];
        }
        public TextureFormat format { get; }

        public Color[] GetPixels(int miplevel = 0) => pixels.Select(p => (Color)p).ToArray();
        public void SetPixels(Color[] colors) => SetPixels32(colors?.Select(c => (Color32)c).ToArray());
        public void SetPixels32(Color32[] colors)
        {
            if (colors == null || colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height");
            Array.Copy(colors, pixels, pixels.Length);
        }
        public void Apply() { }
        /// <summary>Nothing is rendered here, so nothing is read.</summary>
        public void ReadPixels(Rect source, int destX, int destY) { }

        /// <summary>A real PNG (8-bit RGBA), rows from the top as PNG wants (Unity's pixel rows start at the bottom).</summary>
        public byte[] EncodeToPNG()
        {
            var png = new MemoryStream();
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A });
            var ihdr = new byte[13];
            BigEndian(ihdr, 0, width); BigEndian(ihdr, 4, height);
            ihdr[8] = 8; ihdr[9] = 6;
            Chunk(png, "IHDR", ihdr);
            var raw = new MemoryStream();
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
                for (int y = height - 1; y >= 0; y--)
                {
                    z.WriteByte(0);
                    for (int x = 0; x < width; x++) { var p = pixels[y * width + x]; z.Write(new[] { p.r, p.g, p.b, p.a }); }
                }
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", Array.Empty<byte>());
            return png.ToArray();
        }

        static void BigEndian(byte[] b, int at, int v) { b[at] = (byte)(v >> 24); b[at + 1] = (byte)(v >> 16); b[at + 2] = (byte)(v >> 8); b[at + 3] = (byte)v; }
        static uint[] crcTable;
        static void Chunk(Stream s, string type, byte[] data)
        {
            var head = new byte[8];
            BigEndian(head, 0, data.Length);
            Encoding.ASCII.GetBytes(type, 0, 4, head, 4);
            if (crcTable == null)
            {
                var t = new uint[256];
                for (uint n = 0; n < 256; n++) { uint c = n; for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320 ^ (c >> 1) : c >> 1; t[n] = c; }
                crcTable = t;
            }
            uint crc = 0xFFFFFFFF;
            foreach (var b in head.Skip(4).Concat(data)) crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            var tail = new byte[4];
            BigEndian(tail, 0, (int)~crc);
            s.Write(head); s.Write(data); s.Write(tail);
        }
    }

    public sealed class Sprite : Object
    {
        Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        /// <summary>In pixels from the rect's bottom-left corner.</summary>
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) =>
            new Sprite { texture = texture, rect = rect, pivot = new Vector2(rect.width * pivot.x, rect.height * pivot.y), pixelsPerUnit = pixelsPerUnit };
    }

    public class Font : Object
    {
        public Font() { }
        public Font(string name) { this.name = name; }
    }

    public sealed class AudioClip : Object
    {
        public float length { get; internal set; }
    }

    public class AssetBundleManifest : Object
    {
        internal readonly Dictionary<string, string[]> direct = new Dictionary<string, string[]>();
        /// <summary>Direct and indirect dependencies, nearest first.</summary>
        public string[] GetAllDependencies(string assetBundleName)
        {
            var all = new List<string>();
            var queue = new Queue<string>(new[] { assetBundleName });
            while (queue.Count > 0)
                if (direct.TryGetValue(queue.Dequeue(), out var deps))
                    foreach (var d in deps)
                        if (d != assetBundleName && !all.Contains(d)) { all.Add(d); queue.Enqueue(d); }
            return all.ToArray();
        }
    }

    /// <summary>The stand-in's own (not Unity's): where Resources looks besides Application.dataPath.</summary>
    public static class AssetFiles
    {
        /// <summary>Folders searched, like Application.dataPath, for folders named Resources below them.</summary>
        public static readonly List<string> AssetRoots = new List<string>();
        /// <summary>Forgets the assets Resources has loaded (each is read again on its next load).</summary>
        public static void ClearCache() => Resources.cache.Clear();

        internal static IEnumerable<string> Find(string path)
        {
            var parts = path.Replace('\\', '/').Trim('/').Split('/');
            var options = new EnumerationOptions { RecurseSubdirectories = true, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseSensitive };
            foreach (var root in new[] { Application.dataPath }.Concat(AssetRoots).Where(Directory.Exists).Select(Path.GetFullPath).Distinct())
                foreach (var res in Directory.EnumerateDirectories(root, "Resources", options).OrderBy(d => d, StringComparer.Ordinal))
                {
                    string dir = res;
                    for (int i = 0; i < parts.Length - 1 && dir != null; i++)
                        dir = Directory.EnumerateDirectories(dir).OrderBy(d => d, StringComparer.Ordinal)
                            .FirstOrDefault(d => string.Equals(Path.GetFileName(d), parts[i], StringComparison.OrdinalIgnoreCase));
                    if (dir == null) continue;
                    foreach (var f in Directory.EnumerateFiles(dir).OrderBy(f => f, StringComparer.Ordinal))
                        if (string.Equals(Path.GetFileNameWithoutExtension(f), parts[parts.Length - 1], StringComparison.OrdinalIgnoreCase))
                            yield return f;
                }
        }
    }

    public static class Resources
    {
        internal static readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        public static T Load<T>(string path) where T : Object => (T)Load(path, typeof(T));
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance)
        {
            if (string.IsNullOrEmpty(path)) return null;
            foreach (var file in AssetFiles.Find(path))
            {
                var o = AssetLoader.Load(cache, file, Path.GetFileName(file), () => File.ReadAllBytes(file), systemTypeInstance, null);
                if (o != null) return o;
            }
            return null;
        }
    }

    public class AssetBundleCreateRequest : AsyncOperation
    {
        public AssetBundle assetBundle { get; internal set; }
        internal void Done() => Complete();
    }

    public class AssetBundleRequest : AsyncOperation
    {
        public Object asset => allAssets?.FirstOrDefault();
        public Object[] allAssets { get; internal set; }
        internal void Done() => Complete();
    }

    public class AssetBundle : Object
    {
        static readonly Dictionary<string, AssetBundle> loaded = new Dictionary<string, AssetBundle>();
        readonly List<(string name, string lower, byte[] data)> entries = new List<(string, string, byte[])>();
        readonly Dictionary<string, Object> cache = new Dictionary<string, Object>();
        string fullPath;
        AssetBundle() { }

        public static AssetBundle LoadFromFile(string path)
        {
            string full = Path.GetFullPath(path);
            if (loaded.ContainsKey(full))
            {
                Debug.LogError("The AssetBundle '" + path + "' can't be loaded because another AssetBundle with the same files is already loaded.");
                return null;
            }
            if (!File.Exists(full)) { Debug.LogError("Unable to open archive file: " + path); return null; }
            var bundle = new AssetBundle { fullPath = full, name = Path.GetFileName(full) };
            try
            {
                using var zip = ZipFile.OpenRead(full);
                foreach (var e in zip.Entries.Where(e => !e.FullName.EndsWith("/")))
                {
                    using var s = e.Open();
                    var ms = new MemoryStream();
                    s.CopyTo(ms);
                    bundle.entries.Add((e.FullName.Replace('\\', '/'), e.FullName.Replace('\\', '/').ToLowerInvariant(), ms.ToArray()));
                }
            }
            catch (InvalidDataException)
            {
                Debug.LogError("Failed to read data for the AssetBundle '" + path + "'.");
                return null;
            }
            loaded[full] = bundle;
            return bundle;
        }

        /// <summary>Done in the next frame.</summary>
        public static AssetBundleCreateRequest LoadFromFileAsync(string path)
        {
            var r = new AssetBundleCreateRequest();
            Host.Post(() => { r.assetBundle = LoadFromFile(path); r.Done(); });
            return r;
        }

        public static void UnloadAllAssetBundles(bool unloadAllObjects)
        {
            foreach (var b in loaded.Values.ToArray()) b.Unload(unloadAllObjects);
        }

        public string[] GetAllAssetNames() => entries.Select(e => e.lower).ToArray();

        public T LoadAsset<T>(string name) where T : Object => (T)LoadAsset(name, typeof(T));
        public Object LoadAsset(string name) => LoadAsset(name, typeof(Object));
        public Object LoadAsset(string name, Type type)
        {
            if (string.IsNullOrEmpty(name)) throw new ArgumentException("The input asset name cannot be null or empty.");
            string n = name.Replace('\\', '/').ToLowerInvariant();
            foreach (var e in entries)
            {
                string bare = Path.ChangeExtension(e.lower, null), file = Path.GetFileName(e.lower);
                if (e.lower == n || bare == n || file == n || Path.GetFileNameWithoutExtension(file) == n || e.lower.EndsWith("/" + n) || bare.EndsWith("/" + n))
                {
                    var o = Load(e, type);
                    if (o != null) return o;
                }
            }
            return null;
        }

        public T[] LoadAllAssets<T>() where T : Object => LoadAllAssets(typeof(T)).Cast<T>().ToArray();
        public Object[] LoadAllAssets() => LoadAllAssets(typeof(Object));
        public Object[] LoadAllAssets(Type type) => entries.ToArray().Select(e => Load(e, type)).Where(o => o != null).ToArray();

        /// <summary>Done in the next frame.</summary>
        public AssetBundleRequest LoadAllAssetsAsync(Type type)
        {
            var r = new AssetBundleRequest();
            Host.Post(() => { r.allAssets = LoadAllAssets(type); r.Done(); });
            return r;
        }
        public AssetBundleRequest LoadAllAssetsAsync<T>() => LoadAllAssetsAsync(typeof(T));

        Object Load((string name, string lower, byte[] data) e, Type type) => AssetLoader.Load(cache, e.lower, e.name, () => e.data, type, this);

        /// <summary>With true, the assets loaded from it are destroyed too. The bundle object is destroyed.</summary>
        public void Unload(bool unloadAllLoadedObjects)
        {
            if (fullPath != null && loaded.TryGetValue(fullPath, out var b) && ReferenceEquals(b, this)) loaded.Remove(fullPath);
            if (unloadAllLoadedObjects) foreach (var o in cache.Values) DestroyImmediate(o, true);
            cache.Clear();
            entries.Clear();
            DestroyImmediate(this);
        }
    }

    /// <summary>Makes assets from the plain file forms written at the top of this file.</summary>
    internal static class AssetLoader
    {
        static readonly Dictionary<string, Type> types = new Dictionary<string, Type>();

        internal static string Text(byte[] b)
        {
            var s = Encoding.UTF8.GetString(b ?? Array.Empty<byte>());
            return s.Length > 0 && s[0] == '\uFEFF' ? s.Substring(1) : s;
        }
        static JsonDocument Json(byte[] b) =>
            JsonDocument.Parse(Text(b), new JsonDocumentOptions { AllowTrailingCommas = true, CommentHandling = JsonCommentHandling.Skip });

        /// <summary>The asset of the wanted type the file gives, or null; cached per source under key.</summary>
        internal static Object Load(Dictionary<string, Object> cache, string key, string fileName, Func<byte[]> read, Type want, AssetBundle bundle)
        {
            string ext = Path.GetExtension(fileName).ToLowerInvariant();
            if (ext == ".meta") return null;
            if (!cache.TryGetValue(key, out var natural) || natural == null)
            {
                try { natural = cache[key] = Make(cache, key, fileName, ext, read(), bundle); }
                catch (Exception e)
                {
                    Debug.LogError("Cannot load asset " + fileName + ": " + e.Message);
                    natural = cache[key] = null;
                }
            }
            if (natural == null) return null;
            if (want.IsInstanceOfType(natural)) return natural;
            if (natural is Texture2D tex && want == typeof(Sprite))
            {
                if (!cache.TryGetValue(key + "|sprite", out var sprite) || sprite == null)
                {
                    sprite = cache[key + "|sprite"] = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f));
                    sprite.name = tex.name;
                }
                return sprite;
            }
            if (natural is GameObject go && typeof(Component).IsAssignableFrom(want)) return go.GetComponent(want);
            return null;
        }

        static Object Make(Dictionary<string, Object> cache, string key, string fileName, string ext, byte[] bytes, AssetBundle bundle)
        {
            string name = Path.GetFileNameWithoutExtension(fileName);
            Object made;
            switch (ext)
            {
                case ".prefab":
                    using (var doc = Json(bytes)) return new PrefabBuilder(bundle).Build(doc.RootElement, name, o => cache[key] = o);
                case ".asset":
                    using (var doc = Json(bytes))
                    {
                        var typeName = doc.RootElement.GetProperty("type").GetString();
                        var t = FindType(typeName);
                        if (t == null || !typeof(ScriptableObject).IsAssignableFrom(t)) throw new InvalidOperationException("no ScriptableObject type " + typeName);
                        var so = ScriptableObject.CreateInstance(t);
                        so.name = name;
                        cache[key] = so;
                        if (doc.RootElement.TryGetProperty("fields", out var fields)) new PrefabBuilder(bundle).SetFields(so, fields);
                        return so;
                    }
                case ".png": case ".jpg": case ".jpeg":
                    ImageSize(bytes, out int w, out int h);
                    made = new Texture2D(w, h);
                    break;
                case ".ttf": case ".otf": case ".fontsettings": made = new Font(); break;
                case ".wav": case ".mp3": case ".ogg": made = new AudioClip(); break;
                case ".spriteatlas":
                    var atlas = new SpriteAtlas { tag = name };
                    if (Text(bytes).Trim().Length > 0)
                        using (var doc = Json(bytes))
                        {
                            var tex = new Texture2D(1, 1) { name = name };
                            foreach (var s in doc.RootElement.EnumerateArray())
                            {
                                var sprite = Sprite.Create(tex, new Rect(0, 0, 1, 1), new Vector2(0.5f, 0.5f));
                                sprite.name = s.GetString();
                                atlas.sprites.Add(sprite);
                            }
                        }
                    made = atlas;
                    break;
                default:
                    if (string.Equals(name, "assetbundlemanifest", StringComparison.OrdinalIgnoreCase))
                    {
                        var manifest = new AssetBundleManifest();
                        using (var doc = Json(bytes))
                            foreach (var p in doc.RootElement.EnumerateObject())
                                manifest.direct[p.Name] = p.Value.EnumerateArray().Select(d => d.GetString()).ToArray();
                        made = manifest;
                    }
                    else made = new TextAsset(bytes);
                    break;
            }
            made.name = name;
            return made;
        }

        // Width and height from a PNG's IHDR or a JPEG's SOF marker; 0 x 0 when neither is found.
        static void ImageSize(byte[] b, out int w, out int h)
        {
            w = h = 0;
            int Be16(int i) => b[i] << 8 | b[i + 1];
            if (b.Length >= 24 && b[0] == 0x89 && b[1] == 'P' && b[2] == 'N' && b[3] == 'G')
            {
                w = Be16(16) << 16 | Be16(18);
                h = Be16(20) << 16 | Be16(22);
                return;
            }
            if (b.Length < 4 || b[0] != 0xFF || b[1] != 0xD8) { Debug.LogWarning("Image of unknown form: size 0 x 0"); return; }
            for (int i = 2; i + 9 < b.Length;)
            {
                if (b[i] != 0xFF) { i++; continue; }
                int m = b[i + 1];
                if (m == 0xFF) { i++; continue; }
                if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC) { h = Be16(i + 5); w = Be16(i + 7); return; }
                i += m == 0x01 || (m >= 0xD0 && m <= 0xD9) ? 2 : 2 + Be16(i + 2);
            }
        }

        /// <summary>A type by full name in any loaded assembly, else by short name when one type has it.</summary>
        internal static Type FindType(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            lock (types) if (types.TryGetValue(name, out var known)) return known;
            var assemblies = AppDomain.CurrentDomain.GetAssemblies();
            var t = assemblies.Select(a => a.GetType(name)).FirstOrDefault(x => x != null);
            if (t == null)
            {
                var matches = assemblies.SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(x => x != null).ToArray(); } })
                    .Where(x => x.Name == name).Distinct().Take(2).ToList();
                t = matches.Count == 1 ? matches[0] : null;
            }
            if (t != null) lock (types) types[name] = t;
            return t;
        }
    }

    /// <summary>Builds a prefab's objects (as assets), then sets their fields, resolving refs and asset paths.</summary>
    internal sealed class PrefabBuilder
    {
        readonly AssetBundle bundle;
        readonly List<(object target, JsonElement fields)> pending = new List<(object, JsonElement)>();
        GameObject root;
        string rootJsonName;

        internal PrefabBuilder(AssetBundle bundle) { this.bundle = bundle; }

        internal GameObject Build(JsonElement e, string fileName, Action<GameObject> built)
        {
            bool was = Host.creatingAsset;
            Host.creatingAsset = true;
            try
            {
                rootJsonName = e.TryGetProperty("name", out var n) ? n.GetString() : fileName;
                root = Node(e, null, fileName);
                built(root);
                foreach (var (target, fields) in pending) SetFields(target, fields);
                return root;
            }
            finally { Host.creatingAsset = was; }
        }

        GameObject Node(JsonElement e, Transform parent, string fallbackName)
        {
            var go = new GameObject(e.TryGetProperty("name", out var n) ? n.GetString() : fallbackName);
            if (e.TryGetProperty("layer", out var layer)) go.layer = layer.GetInt32();
            if (e.TryGetProperty("tag", out var tag)) go.tag = tag.GetString();
            if (parent != null) go.transform.SetParent(parent, false);
            var claimed = new List<Component>();
            if (e.TryGetProperty("components", out var comps))
                foreach (var c in comps.EnumerateArray())
                {
                    var typeName = c.GetProperty("type").GetString();
                    var t = AssetLoader.FindType(typeName);
                    if (t == null || !typeof(Component).IsAssignableFrom(t)) { Debug.LogError("Prefab " + rootJsonName + ": no component type " + typeName); continue; }
                    var comp = t == typeof(Transform) ? go.transform
                        : go.GetComponents(t).FirstOrDefault(x => x.GetType() == t && !claimed.Contains(x)) ?? go.AddComponent(t);
                    claimed.Add(comp);
                    if (c.TryGetProperty("enabled", out var en) && comp is Behaviour b) b.enabled = en.GetBoolean();
                    if (c.TryGetProperty("fields", out var f)) pending.Add((comp, f));
                }
            if (e.TryGetProperty("children", out var children))
                foreach (var child in children.EnumerateArray()) Node(child, go.transform, "GameObject");
            if (e.TryGetProperty("active", out var active) && !active.GetBoolean()) go.SetActive(false);
            return go;
        }

        internal void SetFields(object target, JsonElement fields)
        {
            var type = target.GetType();
            foreach (var p in fields.EnumerateObject())
                try { SetField(target, type, p); }
                catch (Exception e) { Debug.LogWarning("Prefab " + rootJsonName + ": " + type.FullName + "." + p.Name + ": " + (e.InnerException ?? e).Message); }
        }

        void SetField(object target, Type type, JsonProperty p)
        {
            var f = JsonUtility.SerializedFields(type).FirstOrDefault(x => x.Name == p.Name);
            if (f != null) { f.SetValue(target, Value(p.Value, f.FieldType, f.GetValue(target))); return; }
            if (target is Transform tr && p.Name == "localRotation" && !p.Value.TryGetProperty("w", out _))
            {
                tr.localRotation = Quaternion.Euler((Vector3)Value(p.Value, typeof(Vector3), Vector3.zero));
                return;
            }
            var prop = type.GetProperties(BindingFlags.Public | BindingFlags.Instance)
                .FirstOrDefault(x => x.Name == p.Name && x.CanWrite && x.GetIndexParameters().Length == 0);
            if (prop != null) prop.SetValue(target, Value(p.Value, prop.PropertyType, prop.CanRead ? prop.GetValue(target) : null));
            else Debug.LogWarning("Prefab " + rootJsonName + ": " + type.FullName + " has no serialized field or property " + p.Name);
        }

        static bool Special(JsonElement e, out string kind, out string arg)
        {
            kind = arg = null;
            if (e.ValueKind != JsonValueKind.Object) return false;
            var props = e.EnumerateObject().ToList();
            if (props.Count != 1 || (props[0].Name != "ref" && props[0].Name != "asset") || props[0].Value.ValueKind != JsonValueKind.String) return false;
            kind = props[0].Name;
            arg = props[0].Value.GetString();
            return true;
        }
        static bool HasSpecial(JsonElement e) =>
            Special(e, out _, out _) || (e.ValueKind == JsonValueKind.Object ? e.EnumerateObject().Any(p => HasSpecial(p.Value))
                : e.ValueKind == JsonValueKind.Array && e.EnumerateArray().Any(HasSpecial));

        object Value(JsonElement e, Type t, object existing)
        {
            if (Special(e, out var kind, out var arg)) return kind == "ref" ? Ref(arg, t) : Asset(arg, t);
            var elem = JsonUtility.ElementType(t);
            if (elem != null && e.ValueKind == JsonValueKind.Array && (HasSpecial(e) || typeof(Object).IsAssignableFrom(elem)))
                return JsonUtility.Collection(t, e.EnumerateArray().Select(x => Value(x, elem, null)).ToList());
            if (typeof(Object).IsAssignableFrom(t))
            {
                if (e.ValueKind != JsonValueKind.Null) Debug.LogWarning("Prefab " + rootJsonName + ": a " + t.Name + " needs {\"ref\":...} or {\"asset\":...}");
                return null;
            }
            if (elem == null && e.ValueKind == JsonValueKind.Object && HasSpecial(e))
            {
                var o = existing ?? RuntimeHelpers.GetUninitializedObject(t);
                if (existing == null) t.GetConstructor(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null)?.Invoke(o, null);
                SetFields(o, e);
                return o;
            }
            // Plain data: read by JsonUtility's own rules through a one-field holder.
            var holder = Activator.CreateInstance(typeof(Holder<>).MakeGenericType(t));
            var field = holder.GetType().GetField("v");
            if (existing != null) field.SetValue(holder, existing);
            JsonUtility.FromJsonOverwrite("{\"v\":" + e.GetRawText() + "}", holder);
            return field.GetValue(holder);
        }

        Object Ref(string spec, Type want)
        {
            int hash = spec.LastIndexOf('#');
            string path = (hash < 0 ? spec : spec.Substring(0, hash)).Trim('/');
            string typeName = hash < 0 ? null : spec.Substring(hash + 1);
            GameObject go = null;
            if (root != null)
            {
                if (path.Length == 0 || path == rootJsonName) go = root;
                else go = root.transform.Find(path.StartsWith(rootJsonName + "/") ? path.Substring(rootJsonName.Length + 1) : path)?.gameObject;
            }
            var t = typeName == null ? want : typeName == "GameObject" || typeName == "UnityEngine.GameObject" ? typeof(GameObject) : AssetLoader.FindType(typeName);
            Object found = go == null || t == null ? null
                : t == typeof(GameObject) || t == typeof(Object) ? go : typeof(Component).IsAssignableFrom(t) ? go.GetComponent(t) : null;
            if (found != null && !want.IsInstanceOfType(found)) found = null;
            if (found == null) Debug.LogWarning("Prefab " + rootJsonName + ": ref " + spec + " finds no " + want.Name);
            return found;
        }

        Object Asset(string spec, Type want)
        {
            int hash = spec.LastIndexOf('#');
            string path = hash < 0 ? spec : spec.Substring(0, hash);
            var t = hash < 0 ? want : AssetLoader.FindType(spec.Substring(hash + 1));
            var found = t == null || !want.IsAssignableFrom(t) ? null : (bundle != null ? bundle.LoadAsset(path, t) : null) ?? Resources.Load(path, t);
            if (found == null) Debug.LogWarning("Prefab " + rootJsonName + ": asset " + spec + " finds no " + want.Name);
            return found;
        }
    }

    [Serializable]
    internal sealed class Holder<T> { public T v; }
}

namespace UnityEngine.U2D
{
    public class SpriteAtlas : Object
    {
        internal readonly List<Sprite> sprites = new List<Sprite>();
        public string tag { get; internal set; }
        public int spriteCount => sprites.Count;
        public Sprite GetSprite(string name) => sprites.FirstOrDefault(s => s.name == name);
        public int GetSprites(Sprite[] result)
        {
            int n = Math.Min(result.Length, sprites.Count);
            sprites.CopyTo(0, result, 0, n);
            return n;
        }
    }

    public static class SpriteAtlasManager
    {
        public static event Action<string, Action<SpriteAtlas>> atlasRequested;

        /// <summary>The stand-in's own (not Unity's): what the engine does when a sprite of a late-bound atlas is needed —
        /// raises atlasRequested with the tag and a callback that hands the atlas on to bound. False when nobody listens.</summary>
        public static bool RequestAtlas(string tag, Action<SpriteAtlas> bound = null)
        {
            var handlers = atlasRequested;
            if (handlers == null) return false;
            handlers(tag, atlas => bound?.Invoke(atlas));
            return true;
        }
    }
}
