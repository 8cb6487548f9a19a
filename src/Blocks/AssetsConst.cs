/*
 * Holds the naming and path rules of the asset system: fixed folder and file names, builders for
 * bundle names and the parser that reads a bundle's type back from its name, local storage paths
 * and download URLs, HTTP range headers and temporary file names for partial downloads, and small
 * helpers for size text, hex and base32 hashing, web requests and directory copying. Storage paths
 * start from a root that is resolved once and cached. GetAssetStoragePath and the URL builders
 * read Assets.I, so that instance must exist before they are called. The bundle-name builders and
 * GetAssetPackTypeByBundleName share one format, prefix_type_name, and must change together.
 */
using LitJson;
using System.IO;
using System.Security.Cryptography;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
namespace Blocks
{
    public static class AssetsConst
    {
        /// <summary>
        /// Selects which file a path or URL builder appends. None returns the bare folder, and
        /// Asset is handled only by the download URL builders, which point it at the compressed
        /// archive.
        /// </summary>
        public enum AssetFileType
        {
            None = 0,
            Asset,
            Manifest,
            Meta,
        }

        /// <summary>
        /// Bundle kinds encoded as the second-to-last underscore-separated token of a bundle name;
        /// the numeric values are explicit.
        /// </summary>
        public enum AssetPackType
        {
            None = 0,
            Resource = 1,
            Prefab = 2,
            Altas = 3,
            AudioAltas = 4,
            Font = 5,
            Scene = 6
        }

        /// <summary>
        /// Entity names and folders used by the build side; AssetsEntityBuildInFolder is also the
        /// subfolder of StreamingAssets that buildInRootPath points to.
        /// </summary>
        public const string AssetsBaseEntityName = "Base";
        public const string AssetsLauncherEntityName = "Launcher";
        public const string AssetsEntitiesFolder = "Assets/Entities";
        public const string AssetsEntityBuildInFolder = "BuildIn";

        //Using Value Define
        public static string AssetBundleFolderName = "Assets";
        /// <summary>
        /// These names are static fields, not constants, so they can be reassigned at runtime;
        /// every path, URL and bundle-name helper below reads them at call time.
        /// </summary>
        public static string AssetGlobalFolderName = "Global";
        public static string AssetsManifestName = "Manifest";
        public static string AssetsMarshalFolderName = "marshal";
        public static string AssetEntityManifestName = "assetsmanfiest";
        public static string AssetEntityMappingName = "asssetsmapping";
        public static string AssetGlobalManifestName = "globalmanifest";
        public static string AssetMetaName = "meta";
        public static string AssetScriptFolderName = "Scripts";
        public static string AssetCompressExtension = "zip";
        public static string AssetGlobalPrifix = "global";
        private const string AssetEntityProjectManifestName = "manifest";
        /// <summary>
        /// Returns false when no Assets instance exists yet, rather than throwing.
        /// </summary>
        public static bool SupportMultiPartRange { get { if (Assets.I != null) { return Assets.I.SupportMultipartRange; } else { return false; } } }
        /// <summary>
        /// Assigned directly to UnityWebRequest.timeout in GetWebRequest, which counts in seconds.
        /// </summary>
        public static int AssetDownloadTimeOut = 300;
        public static int AssetDownloadMaxPauseTime = 15;
        public static float AssetDownloadSpeedSampleInterval = 1;

        //BuildAsset defines
        public static string AssetsBuildEntitiesFolderKey = assetsBuildPrefkey + "_ENTITIES_FOLDER";

        /// <summary>
        /// Each build key is prefixed with the hash of the project's data path, so two projects on
        /// one machine get different keys. These initializers run during static setup and call
        /// assetsBuildPrefkey at that point.
        /// </summary>
        public static string AssetsBuildOutPutKey = assetsBuildPrefkey + "_ASSETSBUNDLE_OUTPUT";

        public static string AssetsBuildSignOutPathKey = assetsBuildPrefkey + "_SIGNFILE_OUTPUT";

        public static string AssetsBuildBuildInAssetsKey = assetsBuildPrefkey + "_BUILD_IN_ENTITIES";

        private static string mAssetsBuildPrefkey;
        /// <summary>
        /// Upper-case hex MD5 of Application.dataPath, computed on first use and cached.
        /// </summary>
        private static string assetsBuildPrefkey
        {
            get
            {
                if (string.IsNullOrEmpty(mAssetsBuildPrefkey))
                {
                    MD5 md5 = new MD5CryptoServiceProvider();
                    mAssetsBuildPrefkey = AssetFileHashToString(md5.ComputeHash(Encoding.UTF8.GetBytes(Application.dataPath)));
                }
                return mAssetsBuildPrefkey;
            }
        }

        //Template Methods
        public const string TEMPLATE_DIRECTORY = "Temp";
        public const string TEMPLATE_EXTENSION = "temp";
        public const string TEMPLATE_META_NAME = "temp.meta";
        #region Static Path
        private static string m_StorageRootPath;
        /// <summary>
        /// Root folder for downloaded assets and temporary files, resolved on first access and then
        /// cached for the process.
        /// </summary>
        private static string storageRootPath
        {
            get
            {
                if (string.IsNullOrEmpty(m_StorageRootPath))
                {
                    // On Android the app's internal files directory is queried through JNI from
                    // the current activity. It is used only if it can be read and written, has a
                    // path and exists; otherwise, or if any JNI call throws, persistentDataPath is
                    // used.
                    if (Application.platform == RuntimePlatform.Android)
                    {
                        try
                        {
                            AndroidJavaClass jc = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
                            AndroidJavaObject jo = jc.GetStatic<AndroidJavaObject>("currentActivity");
                            AndroidJavaObject filesDir = jo.Call<AndroidJavaObject>("getFilesDir");

                            bool canRead = filesDir.Call<bool>("canRead");
                            bool canWrite = filesDir.Call<bool>("canWrite");
                            string path = filesDir.Call<string>("getPath");

                            if (canRead && canWrite && !string.IsNullOrEmpty(path) && Directory.Exists(path))
                            {
                                m_StorageRootPath = path;
                            }
                            else
                            {
                                m_StorageRootPath = Application.persistentDataPath;
                            }
                        }
                        catch (System.Exception e)
                        {
                            m_StorageRootPath = Application.persistentDataPath;
                            Debug.LogError("Get Android Storage Path Exception:" + e.Message);
                        }
                        Debug.Log("Asset StoragePath:" + m_StorageRootPath);
                    }
                    else
                    {
                        m_StorageRootPath = Application.persistentDataPath;
                    }
                }
                return m_StorageRootPath;
            }
        }

        private static string mBuildInRootPath;
        /// <summary>
        /// Lazily built as StreamingAssets/BuildIn; GetBuildInEntityPath joins entity names onto
        /// it.
        /// </summary>
        public static string buildInRootPath
        {
            get
            {
                if (string.IsNullOrEmpty(mBuildInRootPath))
                {
                    mBuildInRootPath = Path.Combine(Application.streamingAssetsPath, AssetsEntityBuildInFolder);
                }
                return mBuildInRootPath;
            }
        }
        #endregion
        #region Common Value Convert String
        /// <summary>
        /// Maps the platform to its folder name in storage and download paths. Any platform not
        /// listed returns an empty string, and Path.Combine then adds no platform folder.
        /// </summary>
        public static string GetFoldNameByPlatform(RuntimePlatform platform)
        {
            switch (platform)
            {
                case RuntimePlatform.Android:
                    return "Android";
                case RuntimePlatform.IPhonePlayer:
                    return "iOS";
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    return "Win";
                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.OSXPlayer:
                    return "Mac";
            }
            return "";
        }
        /*
         * 获取资源打包名
         * @param GamePrefix
         **/
        public static string GetReourcesBundleName(string prefix)
        {
            // Example: prefix "Game" gives "game_resources_pack", whose second-to-last token
            // "resources" parses back as Resource.
            return prefix.ToLower() + "_resources_pack";
        }

        /**
         *获取Prefab打包名
         *@param GamePrefix
         *@param BundleName 需要唯一名
         **/
        public static string GetPrefabBundleName(string prefix, string filename)
        {
            // Underscores are removed from the file name so the type token stays second-to-last.
            // Example: ("Game", "my_hero") gives "game_prefab_myhero".
            return prefix.ToLower() + "_prefab_" + filename.Replace("_", "").ToLower();
        }

        /**
         * 获取altas打包名 
         * @param GamePrefix 
         * @param BundleName 
         */
        public static string GetAltasBundleName(string prefix, string filename)
        {
            // A null prefix falls back to the global prefix, which makes IsGlobalAssets true for
            // the resulting name.
            if (prefix == null)
            {
                prefix = AssetGlobalPrifix;
            }
            return prefix.ToLower() + "_atlas_" + filename.Replace("_", "").ToLower();
        }

        public static string GetAudioAltasBundleName(string prefix, string filename)
        {
            return prefix.ToLower() + "_audioatlas_" + filename.Replace("_", "").ToLower();
        }

        /**
         * 获取字体打包名 
         * @param GamePrefix 
         * @param BundleName 
         */
        public static string GetFontBundleName(string prefix = null, string fileName = "")
        {
            // An empty or null file name becomes "pack", so GetFontBundleName() with no arguments
            // returns "global_font_pack".
            fileName = string.IsNullOrEmpty(fileName) ? "pack" : fileName.Replace("_", "").ToLower();
            if (prefix == null)
            {
                prefix = AssetGlobalPrifix;
            }
            return prefix.ToLower() + "_font_" + fileName;
        }

        /**
         * 获取场景打包名
         * @param GamePrefix 
         * @param fileName
         **/
        public static string GetSceneBundleName(string prefix, string fileName)
        {
            return prefix.ToLower() + "_scene_" + fileName.Replace("_", "").ToLower();
        }

        /**
         * 通过打包名获取该Bundle对应类型 
         * @param GamePrefix 
         * @param BundleName 
         */
        public static AssetPackType GetAssetPackTypeByBundleName(string bundleName)
        {
            // Only the second-to-last token is read, so a prefix that contains underscores still
            // parses. Example: "game_atlas_ui" splits into three tokens, and "atlas" gives Altas.
            string[] strings = bundleName.Split('_');
            // Names with no underscore, including the empty string, have no type token and map to
            // None.
            if (strings.Length <= 1)
            {
                return AssetPackType.None;
            }
            switch (strings[strings.Length - 2])
            {
                case "resources":
                    return AssetPackType.Resource;
                case "prefab":
                    return AssetPackType.Prefab;
                case "atlas":
                    return AssetPackType.Altas;
                case "audioatlas":
                    return AssetPackType.AudioAltas;
                case "font":
                    return AssetPackType.Font;
                case "scene":
                    return AssetPackType.Scene;
                default:
                    return AssetPackType.None;
            }
        }
        /**
         * 通过打包名判断是否是pack类打包 
         * @param GamePrefix 
         * @param BundleName 
         */
        public static bool IsResourcesPackType(string bundleName)
        {
            // Any type other than Altas counts as a pack here, including None for names that do
            // not parse.
            var type = GetAssetPackTypeByBundleName(bundleName);
            if (type == AssetPackType.Altas)
            {
                return false;
            }
            return true;
        }

        /**
         * 通过打包名判断是否是Global资源 
         * @param GamePrefix 
         * @param BundleName 
         */
        public static bool IsGlobalAssets(string bundleName)
        {
            string[] strings = bundleName.Split('_');
            // Compares the first token with the global prefix, ignoring case under the current
            // culture. Example: "Global_font_pack" is global.
            if (strings.Length > 0 && strings[0].Equals(AssetGlobalPrifix, System.StringComparison.CurrentCultureIgnoreCase))
            {
                return true;
            }
            return false;
        }
        #endregion

        public static string GetStorageRootPath()
        {
            return storageRootPath;
        }

        /// <summary>
        /// Builds root/Assets/&lt;platform&gt;, optionally followed by the shared manifest or meta
        /// file name. Both load types start from the same storage root.
        /// </summary>
        public static string GetAssetStoragePath(AssetFileType assetFileType = AssetFileType.None)
        {
            string path = "";
            AssetLoadType loadType = Assets.I.assetLoadType;
            if (loadType == AssetLoadType.StorageAssets)
            {
                path = storageRootPath;
            }
            else
            {
                path = storageRootPath;
            }
            path = Path.Combine(path, AssetBundleFolderName);
            path = Path.Combine(path, GetFoldNameByPlatform(Application.platform));
            switch (assetFileType)
            {
                case AssetFileType.Manifest:
                    path = Path.Combine(path, AssetsManifestName);
                    break;
                case AssetFileType.Meta:
                    path = Path.Combine(path, AssetMetaName);
                    break;
            }
            return path;
        }

        /// <summary>
        /// Builds root/Assets/&lt;platform&gt;/&lt;entity&gt;, optionally followed by that entity's
        /// manifest or meta file. Asset and None both return the entity folder.
        /// </summary>
        public static string GetAssetEntityStoragePath(string entityName, AssetFileType assetFileType = AssetFileType.None)
        {
            string path = Path.Combine(GetAssetStoragePath(AssetFileType.None), entityName);
            switch (assetFileType)
            {
                case AssetFileType.Manifest:
                    path = Path.Combine(path, AssetEntityManifestName);
                    break;
                case AssetFileType.Meta:
                    path = Path.Combine(path, AssetMetaName);
                    break;
            }
            return path;
        }

        public static string GetAssetGlobalStoragePath(AssetFileType assetFileType = AssetFileType.None)
        {
            string path = Path.Combine(GetAssetStoragePath(AssetFileType.None), AssetGlobalFolderName);
            switch (assetFileType)
            {
                case AssetFileType.Manifest:
                    path = Path.Combine(path, AssetGlobalManifestName);
                    break;
                case AssetFileType.Meta:
                    path = Path.Combine(path, AssetMetaName);
                    break;
            }
            return path;
        }

        /// <summary>
        /// Example: no suffix gives "manifest.txt", and suffix "ios" gives "manifest_ios.txt".
        /// </summary>
        public static string GetAssetEntityProjectManifestName(string suffix = null)
        {
            if (suffix == null)
            {
                return AssetEntityProjectManifestName + ".txt";
            }
            return AssetEntityProjectManifestName + "_" + suffix + ".txt";
        }

        /// <summary>
        /// The version is appended to the folder name without a separator: with AssetVersion "3"
        /// the subfolder is "Assets3". Path.Combine is used on a URL here, so on Windows the joins
        /// use backslashes.
        /// </summary>
        public static string GetAssetDownloadUrl(AssetFileType assetFileType = AssetFileType.None)
        {
            string path = Assets.I.AssetDownloadUrl;
            string subDir = AssetBundleFolderName + Assets.I.AssetVersion;
            path = Path.Combine(path, subDir);
            path = Path.Combine(path, GetFoldNameByPlatform(Application.platform));
            switch (assetFileType)
            {
                case AssetFileType.Manifest:
                    path = Path.Combine(path, AssetsManifestName);
                    break;
                case AssetFileType.Meta:
                    path = Path.Combine(path, AssetMetaName);
                    break;
            }
            return path;
        }

        public static string GetAssetEntityDownloadUrl(string entityName, AssetFileType assetFileType = AssetFileType.None)
        {
            // For Asset the URL ends in <entity>/<entity>.zip, the compressed archive of the whole
            // entity; Manifest and Meta point to the entity's manifest and meta files.
            string path = Path.Combine(GetAssetDownloadUrl(AssetFileType.None), entityName);
            switch (assetFileType)
            {
                case AssetFileType.Asset:
                    path = Path.Combine(path, entityName);
                    path = Path.ChangeExtension(path, AssetCompressExtension);
                    break;
                case AssetFileType.Manifest:
                    path = Path.Combine(path, AssetEntityManifestName);
                    break;
                case AssetFileType.Meta:
                    path = Path.Combine(path, AssetMetaName);
                    break;
            }
            return path;
        }

        public static string GetGlobalAssetsDownloadUrl(AssetFileType assetFileType = AssetFileType.None)
        {
            string path = Path.Combine(GetAssetDownloadUrl(AssetFileType.None), AssetGlobalFolderName);
            switch (assetFileType)
            {
                case AssetFileType.Asset:
                    path = Path.Combine(path, AssetGlobalFolderName);
                    // Like the entity case: for Asset the URL is Global/Global.zip.
                    path = Path.ChangeExtension(path, AssetCompressExtension);
                    break;
                case AssetFileType.Manifest:
                    path = Path.Combine(path, AssetGlobalManifestName);
                    break;
                case AssetFileType.Meta:
                    path = Path.Combine(path, AssetMetaName);
                    break;
            }
            return path;
        }


        public static string GetBuildInEntityPath(string entityName)
        {
            return Path.Combine(buildInRootPath, entityName);
        }

        public static string GetDownloadTemporaryFolder()
        {
            return Path.Combine(storageRootPath, TEMPLATE_DIRECTORY);
        }

        /// <summary>
        /// Returns null when there are no ranges. Otherwise it names the temp file after the URL's
        /// file name plus the hex MD5 of the range header, so the same URL and ranges always map to
        /// the same file and different ranges map to different files. It also creates the Temp
        /// folder if needed.
        /// </summary>
        public static string GetDownloadTemporaryPath(string url, List<AssetsRequestRange> ranges, bool isMeta = false)
        {
            if (ranges == null || ranges.Count == 0)
            {
                return null;
            }

            string path = GetDownloadTemporaryFolder();
            string fileName = Path.GetFileNameWithoutExtension(url);
            // Anything from the last '?' onward is cut off, such as a query string appended by
            // GetWebRequest.
            int index = fileName.LastIndexOf('?');
            if (index > 0)
            {
                fileName = fileName.Substring(0, index);
            }
            path = Path.Combine(path, fileName);

            string rangeStr = GetRangesHead(ranges);
            MD5 mD5 = MD5.Create();
            byte[] hash = mD5.ComputeHash(Encoding.UTF8.GetBytes(rangeStr));

            // Example: URL ".../Base.zip" with hash H gives Temp/BaseH.temp; with isMeta the
            // extension becomes "temp.meta". Backslashes are normalized to '/'.
            path = Path.ChangeExtension(path + AssetFileHashToString(hash), isMeta ? TEMPLATE_META_NAME : TEMPLATE_EXTENSION).Replace('\\', '/');

            string folder = Path.GetDirectoryName(path);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            return path;
        }

        /// <summary>
        /// Builds an HTTP Range header value from inclusive start and end pairs. Example: (0,99)
        /// and (200,299) give "bytes=0-99,200-299". Returns null for a null or empty list.
        /// </summary>
        public static string GetRangesHead(List<AssetsRequestRange> ranges)
        {
            if (ranges == null || ranges.Count == 0)
            {
                return null;
            }
            StringBuilder stringBuilder = new StringBuilder("bytes=");
            for (int j = 0; j < ranges.Count; j++)
            {
                AssetsRequestRange range = ranges[j];
                stringBuilder.Append(string.Format("{0}-{1},", range.s, range.e));
            }
            string rangeStr = stringBuilder.ToString();
            // Removes the trailing comma left by the loop.
            return rangeStr.Substring(0, rangeStr.Length - 1);
        }

        /// <summary>
        /// Uses 1024-based units and two decimals above bytes. Example: 1536 gives "1.50KB" and
        /// 1048576 gives "1.00M".
        /// </summary>
        public static string AssetsSizeToString(ulong size)
        {
            if (size < 1024)
            {
                return size + "B";
            }
            else if (size < 1024 * 1024)
            {
                return ((float)size / 1024.0f).ToString("F2") + "KB";
            }
            else if (size < 1024 * 1024 * 1024)
            {
                return ((float)size / 1024.0f / 1024.0f).ToString("F2") + "M";
            }
            else
            {
                return ((float)size / 1024.0f / 1024.0f / 1024.0f).ToString("F2") + "G";
            }
        }

        /// <summary>
        /// Upper-case hex without separators. Example: bytes 0x0A, 0xFF give "0AFF".
        /// </summary>
        public static string AssetFileHashToString(byte[] hash)
        {
            return System.BitConverter.ToString(hash).Replace("-", "");
        }

        public static void CreateIfNotExit(string path)
        {
            string folder = Path.GetDirectoryName(path);
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
        }
        /// <summary>
        /// One SHA-1 instance is created on first use and reused by every call to
        /// GetOutputScriptName.
        /// </summary>
        private static SHA1 m_Sha;
        private static SHA1 sha
        {
            get
            {
                if (m_Sha == null)
                {
                    m_Sha = new SHA1CryptoServiceProvider();
                }
                return m_Sha;
            }
        }
        /// <summary>
        /// Hashes the file name with SHA-1 and base32-encodes the 20-byte digest into 32
        /// characters, then lower-cases it. The same input always gives the same output name.
        /// </summary>
        public static string GetOutputScriptName(string fileName)
        {
            return ToBase32String(sha.ComputeHash(Encoding.UTF8.GetBytes(fileName))).ToLower();
        }

        /// <summary>
        /// Base32 alphabet: each 5-bit value from 0 to 31 indexes one of these 32 characters.
        /// </summary>
        public static string CryptChars = "FPXZBMO2KVDYIG7HECWLQR4NUJ5A36ST";
        /// <summary>
        /// Emits one character per 5 bits, taking each byte's lowest bits first. nextChar is the
        /// bit position, counted from the low end of the current byte, where the next digit ends.
        /// Trace: with nextChar 5 the low 5 bits of byte 0 are emitted, then 10. Above 8, the top 3
        /// bits of byte 0 are joined with the low 2 bits of byte 1, giving 7. Then bits 2 to 6 of
        /// byte 1 are emitted, giving 12. A digit ending exactly at 8 finishes the byte.
        /// </summary>
        static string ToBase32String(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder();
            byte b;
            int nextChar = 5;
            for (int i = 0; i < bytes.Length;)
            {
                // Is the current digit going to span a byte boundary?
                if (nextChar > 8)
                {
                    // This digit spans two bytes: the remaining high bits of this byte go into the
                    // low bits, and the next byte's low bits fill the top. On the last byte only
                    // the high part is used.
                    b = (byte)(bytes[i++] >> (nextChar - 5));
                    if (i != bytes.Length)
                        b = (byte)(((byte)(bytes[i] << (16 - nextChar)) >> 3) | b);
                    nextChar -= 3;
                }
                else if (nextChar == 8)
                {
                    b = (byte)(bytes[i++] >> 3);
                    nextChar -= 3;
                }
                else
                {
                    b = (byte)(((byte)(bytes[i] << (8 - nextChar)) >> 3));
                    nextChar += 5;
                }
                sb.Append(CryptChars[b]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Appends "?" and a random float so each request URL differs, and applies the download
        /// timeout in seconds. The request is returned unsent; the caller sends and disposes it.
        /// </summary>
        public static UnityWebRequest GetWebRequest(string url)
        {
            UnityWebRequest www = UnityWebRequest.Get(url + "?" + Random.value);
            www.timeout = AssetDownloadTimeOut;
            return www;
        }

        /// <summary>
        /// Copies files, and subfolders when asked, recursively. A missing source is logged and
        /// nothing is copied.
        /// </summary>
        public static void DirectoryCopy(string sourceDirName, string destDirName, bool copySubDirs)
        {
            DirectoryInfo dir = new DirectoryInfo(sourceDirName);
            if (!dir.Exists)
            {
                Debug.LogError("Source directory does not exist or could not be found: " + sourceDirName);
                return;
            }

            // The subfolder list is taken before the destination is created, so a destination
            // nested directly inside the source is not copied into itself.
            DirectoryInfo[] dirs = dir.GetDirectories();
            // If the destination directory doesn't exist, create it.
            if (!Directory.Exists(destDirName))
            {
                Directory.CreateDirectory(destDirName);
            }

            // Get the files in the directory and copy them to the new location.
            FileInfo[] files = dir.GetFiles();
            foreach (FileInfo file in files)
            {
                string temppath = Path.Combine(destDirName, file.Name);
                // With overwrite false, CopyTo throws IOException if the file already exists at
                // the destination, which ends the copy partway.
                file.CopyTo(temppath, false);
            }

            // If copying subdirectories, copy them and their contents to new location.
            if (copySubDirs)
            {
                foreach (DirectoryInfo subdir in dirs)
                {
                    string temppath = Path.Combine(destDirName, subdir.Name);
                    DirectoryCopy(subdir.FullName, temppath, copySubDirs);
                }
            }
        }
    }



}
