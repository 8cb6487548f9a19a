/*
 * Unpacks the compressed asset archive shipped with the app into the asset storage path, once per
 * app version, then moves its marshal folder to the storage root. CheckBuildIn is a coroutine. On
 * Android it reads the archive through UnityWebRequest, and elsewhere it reads directly from disk.
 * It streams the archive into AssetsCompress.IDecompressStream with progress reports. After
 * unpacking, MoveMarshal runs and Application.version is saved under the PlayerPrefs flag.
 */
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using Ionic.Zlib;
using System;
using UnityEngine.Networking;
using System.Collections;

namespace Blocks
{
    public static class AssetsBuildInProcessor
    {
        /// <summary>
        /// The key includes the application identifier, so each app keeps its own flag.
        /// </summary>
        static string BuildInFlag = Application.identifier + "_BUILD_IN_FLAG";

        public static IEnumerator CheckBuildIn(Action<string, float> progress)
        {
            var outPath = AssetsConst.GetAssetStoragePath(AssetsConst.AssetFileType.None);// 存储路径
            // The archive sits at the build-in root path with the compressed-file extension.
            var buildInPath = Path.ChangeExtension(AssetsConst.buildInRootPath, AssetsConst.AssetCompressExtension);
            // The flag holds the app version whose archive is already unpacked, so a later start
            // does not unpack it again over newer downloaded files.
            if (PlayerPrefs.GetString(BuildInFlag, "") == Application.version) { yield break; }
            // On Android, StreamingAssets is packed inside the APK and can't be opened with File
            // APIs, so it is fetched as a web request.
            if (Application.platform == RuntimePlatform.Android) // 安卓需要用WWW
            {
                using UnityWebRequest req = UnityWebRequest.Get(buildInPath);
                yield return req.SendWebRequest();
                // Only logs on failure; the flag stays unset, so the next start tries again.
                if (req.isHttpError || req.isNetworkError)
                {
                    Debug.LogError("Load Build-In Data Failed :" + req.error);
                }
                else
                {
                    if (req.downloadHandler.data == null)
                    {
                       // With no data, it stops without unpacking or setting the flag.
                       yield break;
                    }
                    using (MemoryStream inStream = new MemoryStream(req.downloadHandler.data))
                    {
                        yield return AssetsCompress.IDecompressStream(outPath, inStream, 100, progress);
                    }
                    // The flag is written only after decompression returns, so an interrupted
                    // unpack is repeated on the next start.
                    MoveMarshal(outPath); PlayerPrefs.SetString(BuildInFlag, Application.version);
                }
            }
            else
            {
                // A missing archive is not treated as an error. The flag stays unset, so every
                // later start checks for it again.
                if (!File.Exists(buildInPath))// 文件不存在
                {
                    Debug.Log("Didnot Find Build In StreamingAssets:" + buildInPath);
                    yield break;
                }
                using (FileStream inStream = File.OpenRead(buildInPath))
                {
                    yield return AssetsCompress.IDecompressStream(outPath, inStream, 100, progress);
                }
                MoveMarshal(outPath); PlayerPrefs.SetString(BuildInFlag, Application.version);
            }
        }

        static void MoveMarshal(string outPath)
        {
            try
            {
                var marshalFolder = Path.Combine(outPath, AssetsConst.AssetsMarshalFolderName);
                if (!Directory.Exists(marshalFolder)) { return; }
                var destPath = Path.Combine(AssetsConst.GetStorageRootPath(), AssetsConst.AssetsMarshalFolderName);
                // Any existing destination is deleted first, because Directory.Move throws when
                // the target directory already exists.
                if (Directory.Exists(destPath)) { Directory.Delete(destPath, true); }
                Directory.Move(marshalFolder, destPath);
            }
            catch (Exception e)
            {
                // The exception is logged and not rethrown, so CheckBuildIn still goes on to set
                // the flag.
                Debug.LogError("Move Marshal Exception: " + e.Message);
            }
        }
    }
}
