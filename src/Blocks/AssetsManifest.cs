/*
 * Defines the JSON-serialized manifests that describe downloadable assets: a top-level manifest
 * listing entities and a global manifest, per-entity metadata and file lists, and a mapping from
 * asset paths to bundle names. Each type is stored as JSON compressed through AssetsCompress, with
 * a ToBytes and FromBytes pair. FromBytes then runs a private Init that builds lookup dictionaries
 * from the deserialized arrays, and lookups return nothing until that has run. SaveToFile methods
 * write to the storage paths from AssetsConst.
 */
using System.Collections.Generic;
using UnityEngine;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Blocks
{
    // Path/MD5/Size
    [System.Serializable]
    public class AssetsManifest
    {
        /// <summary>
        /// Lookup by entity name, filled only by Init; with duplicate names the first entry wins.
        /// </summary>
        private Dictionary<string, AssetEntityMeta> entitiesDict = new Dictionary<string, AssetEntityMeta>();
        public AssetGlobalManifest globalManifest;
        public List<AssetEntityMeta> entities = new List<AssetEntityMeta>();
        /// <summary>
        /// Ensures a global manifest exists even if the JSON lacked one, then indexes it and the
        /// entity list.
        /// </summary>
        private void Init()
        {
            if (globalManifest == null)
            {
                globalManifest = new AssetGlobalManifest();
            }
            globalManifest.Init();
            entitiesDict.Clear();
            for (int i = 0; i < entities.Count; i++)
            {
                string name = entities[i].name;
                if (!entitiesDict.ContainsKey(name))
                {
                    entitiesDict.Add(name, entities[i]);
                }
            }
        }

        /// <summary>
        /// Returns null for an unknown name or before Init has run.
        /// </summary>
        public AssetEntityMeta GetAssetEntityMeta(string entityName)
        {
            AssetEntityMeta meta = null;
            entitiesDict.TryGetValue(entityName, out meta);
            return meta;
        }

        public byte[] ToBytes()
        {
            return AssetsCompress.CompressString(JsonUtility.ToJson(this));
        }

        public static AssetsManifest FromBytes(byte[] bytes)
        {
            AssetsManifest manifest = JsonUtility.FromJson<AssetsManifest>(AssetsCompress.DecompressString(bytes));
            manifest.Init();
            return manifest;
        }
    }

    [System.Serializable]
    public partial class AssetEntityMeta
    {
        public string name;
        public string hash;
        public long size;
        public List<string> dependencies = new List<string>();
        public List<string> atlas = new List<string>();
        public List<string> fonts = new List<string>();

        /// <summary>
        /// Joins atlas names and then font names; dependencies are not included.
        /// </summary>
        public List<string> GetDependentAssets()
        {
            List<string> list = new List<string>();
            list.AddRange(atlas);
            list.AddRange(fonts);
            return list;
        }

        public byte[] ToBytes()
        {
            return AssetsCompress.CompressString(JsonUtility.ToJson(this));
        }
        public static AssetEntityMeta FromBytes(byte[] bytes)
        {
            return JsonUtility.FromJson<AssetEntityMeta>(AssetsCompress.DecompressString(bytes));
        }

        /// <summary>
        /// Overwrites the entity's meta file under storage, creating its folder first.
        /// </summary>
        public void SaveToFile()
        {
            string metaFile = AssetsConst.GetAssetEntityStoragePath(this.name, AssetsConst.AssetFileType.Meta);
            AssetsConst.CreateIfNotExit(metaFile);
            byte[] bytes = ToBytes();
            using (FileStream Stream = File.Create(metaFile))
            {
                Stream.Write(bytes, 0, bytes.Length);
            }
        }
    }

    [System.Serializable]
    public partial class AssetEntityManifest
    {
        public string entityName;
        public string fileshash;
        public AssetEntityElement[] elements;
        /// <summary>
        /// Not serialized; rebuilt from elements by Init, keyed by path with the first duplicate
        /// kept.
        /// </summary>
        [System.NonSerialized] private Dictionary<string, AssetEntityElement> elementsDict = new Dictionary<string, AssetEntityElement>();
        private void Init()
        {
            if(elements!=null)
            {
                for (int i = 0; i < elements.Length; i++)
                {
                    AssetEntityElement element = elements[i];
                    if (!elementsDict.ContainsKey(element.path))
                    {
                        elementsDict.Add(element.path, element);
                    }
                }
            }   
        }

        /// <summary>
        /// Path lookup is exact and case-sensitive; returns null when missing.
        /// </summary>
        public AssetEntityElement GetAssetByPath(string path)
        {
            AssetEntityElement element = null;
            if (elementsDict.TryGetValue(path, out element))
            {
                return element;
            }
            return null;
        }

        public byte[] ToBytes()
        {
            return AssetsCompress.CompressString(JsonUtility.ToJson(this));
        }
        public static AssetEntityManifest FromBytes(byte[] bytes)
        {
            AssetEntityManifest manifest = JsonUtility.FromJson<AssetEntityManifest>(AssetsCompress.DecompressString(bytes));
            if (manifest != null)
            {
                manifest.Init();
            }
            return manifest;
        }

        /// <summary>
        /// False only when elements is null; an empty array still passes.
        /// </summary>
        public bool Avaliable()
        {
            if(elements==null)
            {
                Debug.LogWarning("Manifest elements list is null");
                return false;
            }
            return true;
        }

        /// <summary>
        /// Hashes the sorted relative file names under dir, not file contents, so the hash changes
        /// only when files are added, removed or renamed. It skips dot-files, global-prefixed
        /// names, .manifest files and the entity's own meta and manifest files. Paths use '/' and
        /// are joined with no separator.
        /// </summary>
        public static string GetDirectoryFilesHash(string dir)
        {
            string[] files = Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories);
            List<string> fileList = new List<string>();
            for (int i = 0; i < files.Length; i++)
            {
                // Removes the directory part and the following separator to get a relative path.
                string fileName = files[i].Replace(dir, "").Substring(1);
                //剔除所有指定前缀
                if (fileName.StartsWith(".", System.StringComparison.CurrentCultureIgnoreCase)) continue;
                if (fileName.StartsWith(AssetsConst.AssetGlobalPrifix, System.StringComparison.CurrentCultureIgnoreCase)) continue;
                if (fileName.EndsWith(".manifest", System.StringComparison.CurrentCultureIgnoreCase)) continue;
                if (fileName.Equals(AssetsConst.AssetMetaName)) continue;
                if (fileName.Equals(AssetsConst.AssetEntityManifestName)) continue;
                fileName = fileName.Replace('\\', '/');
                fileList.Add(fileName);
            }
            // Sorting with the default comparer makes the result independent of the order in which
            // the file system lists files.
            fileList.Sort();
            StringBuilder stringBuilder = new StringBuilder();
            for (int i = 0; i < fileList.Count; i++)
            {
                stringBuilder.Append(fileList[i]);
            }
            MD5 mD5 = MD5.Create();
            byte[] bytes = Encoding.UTF8.GetBytes(stringBuilder.ToString());
            return AssetsConst.AssetFileHashToString(mD5.ComputeHash(bytes));
        }

        public void SaveToFile()
        {
            string manifestFile = AssetsConst.GetAssetEntityStoragePath(entityName, AssetsConst.AssetFileType.Manifest);
            AssetsConst.CreateIfNotExit(manifestFile);
            byte[] bytes = ToBytes();
            using (FileStream Stream = File.Create(manifestFile))
            {
                Stream.Write(bytes, 0, bytes.Length);
            }
        }
    }

    [System.Serializable]
    public partial class AssetEntityElement
    {
        public string path;
        public string hash;
        public long size;
        public int start;
        public int end;
    }

    [System.Serializable]
    public class AssetEntityMapping
    {
        /// <summary>
        /// Not serialized; Init fills it with lower-cased asset paths mapped to bundle names.
        /// </summary>
        [System.NonSerialized] private Dictionary<string, string> assetMapping = new Dictionary<string, string>();
        public AssetEntityMappingElement[] elements;

        public byte[] ToBytes()
        {
            return AssetsCompress.CompressString(JsonUtility.ToJson(this));
        }
        public static AssetEntityMapping FromBytes(byte[] bytes)
        {
            AssetEntityMapping mapping = JsonUtility.FromJson<AssetEntityMapping>(AssetsCompress.DecompressString(bytes));
            if (mapping == null)
            {
                return mapping;
            }
            mapping.Init();
            return mapping;
        }



        /// <summary>
        /// An asset listed in more than one bundle keeps its first bundle and logs a warning for
        /// each later entry.
        /// </summary>
        private void Init()
        {
            assetMapping.Clear();
            for (int i = 0; i < elements.Length; i++)
            {
                AssetEntityMappingElement element = elements[i];
                for (int j = 0; j < element.assets.Length; j++)
                {
                    string key = element.assets[j].ToLower();
                    if (!assetMapping.ContainsKey(key))
                    {
                        assetMapping.Add(key, element.name);
                    }
                    else
                    {
                        Debug.LogWarning("Dumplicate Assets:" + key);
                    }
                }
            }
        }

        /// <summary>
        /// Matching ignores case because both keys and queries are lower-cased. Returns null when
        /// the asset is unmapped.
        /// </summary>
        public string GetAssetBundleName(string assetPath)
        {
            string key = assetPath.ToLower();
            string bundleName = null;
            assetMapping.TryGetValue(key, out bundleName);
            return bundleName;
        }
    }

    [System.Serializable]
    public class AssetEntityMappingElement
    {
        public string name;
        public string[] assets;
    }

    [System.Serializable]
    public class AssetGlobalManifest
    {
        public List<AssetGlobalElement> elements = new List<AssetGlobalElement>();
        /// <summary>
        /// Name index over elements, rebuilt by Init; the first element with a given name wins.
        /// </summary>
        Dictionary<string, AssetGlobalElement> dict = new Dictionary<string, AssetGlobalElement>();
        internal void Init()
        {
            if (elements != null)
            {
                dict.Clear();
                for (int i = 0; i < elements.Count; i++)
                {
                    AssetGlobalElement element = elements[i];
                    if (!dict.ContainsKey(element.name))
                    {
                        dict.Add(element.name, element);
                    }
                }
            }
        }

        public AssetGlobalElement GetElement(string name)
        {
            AssetGlobalElement element = null;
            dict.TryGetValue(name, out element);
            return element;
        }

        public string GetHash(string name)
        {
            AssetGlobalElement element = GetElement(name);
            string hash = null;
            if (element != null)
            {
                hash = element.hash;
            }
            return hash;
        }

        /// <summary>
        /// Replaces any element with the same name and appends the new one at the end of the list.
        /// List.Remove finds the old element through the name-based Equals below.
        /// </summary>
        public void UpdateElement(AssetGlobalElement element)
        {
            AssetGlobalElement oldElement = GetElement(element.name);
            if (oldElement != null)
            {
                elements.Remove(oldElement);
                dict.Remove(oldElement.name);
            }
            elements.Add(element);
            dict.Add(element.name, element);
        }

        public byte[] ToBytes()
        {
            return AssetsCompress.CompressString(JsonUtility.ToJson(this));
        }
        public static AssetGlobalManifest FromBytes(byte[] bytes)
        {
            AssetGlobalManifest global = JsonUtility.FromJson<AssetGlobalManifest>(AssetsCompress.DecompressString(bytes));
            if (global == null)
            {
                return global;
            }
            global.Init();
            return global;
        }

        public void SaveToFile()
        {
            string globalManifestFile = AssetsConst.GetAssetGlobalStoragePath(AssetsConst.AssetFileType.Manifest);
            AssetsConst.CreateIfNotExit(globalManifestFile);
            byte[] bytes = ToBytes();
            using (FileStream Stream = File.Create(globalManifestFile))
            {
                Stream.Write(bytes, 0, bytes.Length);
            }
        }
    }

    [System.Serializable]
    public partial class AssetGlobalElement
    {
        public string name;
        public string hash;
        public long size;
        public long start;
        public long end;
        /// <summary>
        /// Equality and hash use only name, so list searches and removals treat same-named elements
        /// as equal even if their hashes differ.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null || !(obj is AssetGlobalElement))
                return false;
            return ((AssetGlobalElement)obj).name.Equals(this.name);
        }

        public override int GetHashCode()
        {
            return EqualityComparer<string>.Default.GetHashCode(name);
        }
    }
}
