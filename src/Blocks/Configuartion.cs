using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using UnityEngine;
using UnityEngine.Networking;

namespace Blocks
{
    /// <summary>
    /// Keeps the configuration files of the marshal folder (storage root/marshal, first filled from
    /// the built-in archive through AssetsBuildInProcessor.MoveMarshal) at the version the server
    /// names. The folder holds marshal.json, a MarshalData JSON index of the files beside it: field
    /// name = file name (no sub-folders), code = MD5 hex of the file (AssetFileHashToString), size =
    /// its byte length. When cfgVersion is set and differs from the local index's version, the new
    /// index (its version must equal cfgVersion) and the files whose code changed are fetched from
    /// url/marshal&lt;cfgVersion&gt;/ (folder name plus version, like Assets&lt;version&gt;), checked
    /// against size and code, and written, the index last. Any failure leaves the old files.
    /// </summary>
    public class Configuartion
    {
        public const string MarshalIndexName = "marshal.json";
        public static string version;   // 当前使用的配置版本

        public IEnumerator Initialize(string url, string cfgVersion, Action<bool> result, Action<string, float> progress)
        {
            string folder = Path.Combine(AssetsConst.GetStorageRootPath(), AssetsConst.AssetsMarshalFolderName);
            MarshalData local = Parse(ReadText(Path.Combine(folder, MarshalIndexName)));
            version = local == null ? null : local.version;
            // 没有指定版本或版本一致：使用本地配置
            if (string.IsNullOrEmpty(cfgVersion) || cfgVersion == version)
            {
                result(true);
                yield break;
            }
            if (string.IsNullOrEmpty(url))
            {
                Debug.LogError("Config " + cfgVersion + " is needed but there is no url");
                result(false);
                yield break;
            }
            string baseUrl = url.TrimEnd('/') + "/" + AssetsConst.AssetsMarshalFolderName + cfgVersion + "/";
            UnityWebRequest request = AssetsConst.GetWebRequest(baseUrl + MarshalIndexName);
            yield return request.SendWebRequest();
            MarshalData remote = (request.isNetworkError || request.isHttpError) ? null : Parse(request.downloadHandler.text);
            if (remote == null || remote.version != cfgVersion)
            {
                Debug.LogError("Load Config Index Failed: " + request.url + " " + request.error);
                result(false);
                yield break;
            }
            byte[] indexBytes = request.downloadHandler.data;

            // 只下载code有变化或本地缺失的文件
            Dictionary<string, MarshalField> localMap = local == null ? new Dictionary<string, MarshalField>() : local.ToMap();
            Dictionary<string, MarshalField> remoteMap = remote.ToMap();
            List<MarshalField> changed = new List<MarshalField>();
            long total = 0;
            foreach (MarshalField field in remoteMap.Values)
            {
                if (field.name != Path.GetFileName(field.name) || field.name.Trim('.').Length == 0 || field.name == MarshalIndexName)
                {
                    Debug.LogError("Bad Config File Name: " + field.name);
                    result(false);
                    yield break;
                }
                MarshalField old;
                if (localMap.TryGetValue(field.name, out old) && old.code == field.code && File.Exists(Path.Combine(folder, field.name)))
                {
                    continue;
                }
                changed.Add(field);
                total += field.size;
            }

            Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
            long done = 0;
            for (int i = 0; i < changed.Count; i++)
            {
                MarshalField field = changed[i];
                request = AssetsConst.GetWebRequest(baseUrl + field.name);
                yield return request.SendWebRequest();
                byte[] data = (request.isNetworkError || request.isHttpError) ? null : request.downloadHandler.data;
                if (data == null || data.Length != field.size || !string.Equals(Hash(data), field.code, StringComparison.OrdinalIgnoreCase))
                {
                    Debug.LogError("Load Config File Failed: " + request.url + " " + (request.error ?? "size or code mismatch"));
                    result(false);
                    yield break;
                }
                files[field.name] = data;
                done += data.Length;
                if (progress != null)
                {
                    progress(field.name, total > 0 ? (float)done / total : (float)(i + 1) / changed.Count);
                }
            }

            if (!Save(folder, files, localMap, remoteMap, indexBytes))
            {
                result(false);
                yield break;
            }
            version = remote.version;
            Debug.Log("Config Updated To " + version + ", files: " + changed.Count);
            result(true);
        }

        /// <summary>
        /// Writes the downloaded files, deletes the ones the new index no longer lists, and writes
        /// the index last, so an interrupted save is retried at the next start.
        /// </summary>
        static bool Save(string folder, Dictionary<string, byte[]> files, Dictionary<string, MarshalField> localMap, Dictionary<string, MarshalField> remoteMap, byte[] indexBytes)
        {
            try
            {
                Directory.CreateDirectory(folder);
                foreach (var pair in files)
                {
                    File.WriteAllBytes(Path.Combine(folder, pair.Key), pair.Value);
                }
                foreach (string name in localMap.Keys)
                {
                    string path = Path.Combine(folder, name);
                    if (!remoteMap.ContainsKey(name) && name == Path.GetFileName(name) && name != MarshalIndexName && File.Exists(path))
                    {
                        File.Delete(path);
                    }
                }
                File.WriteAllBytes(Path.Combine(folder, MarshalIndexName), indexBytes);
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError("Save Config Exception: " + e.Message);
                return false;
            }
        }

        static string ReadText(string path)
        {
            try
            {
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Null for empty or malformed JSON.
        /// </summary>
        static MarshalData Parse(string json)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            try
            {
                return JsonUtility.FromJson<MarshalData>(json);
            }
            catch (Exception)
            {
                return null;
            }
        }

        static string Hash(byte[] data)
        {
            using (MD5 md5 = MD5.Create())
            {
                return AssetsConst.AssetFileHashToString(md5.ComputeHash(data));
            }
        }
    }
}
