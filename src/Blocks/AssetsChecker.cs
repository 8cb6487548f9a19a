/*
 * Runs asset update checks from one persistent MonoBehaviour: CheckAssetEntity and
 * CheckAssetEntities load the server asset manifest and the local global-file record once, then
 * hand each request to an AssetsCheckProcesser keyed by its first entity name. In queued mode
 * processors wait in queuedProcessors and Update starts them one at a time; otherwise each runs at
 * once inside its caller's coroutine. The two manifests, processersDict and globalAssetMutex are
 * shared with the processors. It also offers a synchronous status check, a remote existence probe,
 * and a full removal of stored assets.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Networking;
using System.IO;
using Unity.Jobs;
using System.Security.Cryptography;
using Ionic.Zip;

namespace Blocks
{
    public partial class AssetsChecker : MonoBehaviour
    {
        private static AssetsChecker m_Instance;
        /// <summary>
        /// The first access creates a GameObject carrying the component and keeps it across scene
        /// loads; processors reach the shared manifests and the mutex through this property.
        /// </summary>
        public static AssetsChecker I
        {
            get
            {
                if (m_Instance == null)
                {
                    GameObject go = new GameObject("AssetsChecker");
                    m_Instance = go.AddComponent<AssetsChecker>();
                    GameObject.DontDestroyOnLoad(m_Instance);
                }
                return m_Instance;
            }
        }
        /// <summary>
        /// Local record of stored global files: loaded or created empty in CheckGlobalAsset,
        /// updated and saved by processors after a successful decompress.
        /// </summary>
        public AssetGlobalManifest globalManifest;
        /// <summary>
        /// The server-side manifest holding entity metas and the server's global manifest; loaded
        /// by ICheckAssetsManifest.
        /// </summary>
        public AssetsManifest assetsManifest;
        
        /// <summary>
        /// Set only at the end of a successful ICheckAssetsManifest, so a failed load is retried on
        /// the next check; ResetAssetsCheck clears it.
        /// </summary>
        bool initialized = false;

        private AssetsCheckError error;
        private string errorMessage;
        void SetError(AssetsCheckError _error, string _errorMessage)
        {
            error = _error;
            errorMessage = _errorMessage;
            if (error != AssetsCheckError.Finished)
            {
                Debug.LogError("AssetCheckError:" + error.ToString() + " Msg:" + errorMessage);
            }
        }


        public void CheckAssetEntity(string entityName,IAssetsCheckListener listener)
        {
            // In editor direct load mode nothing is checked and the listener is told Finished at
            // once.
            if (Assets.I.assetLoadType == AssetLoadType.Edior_Direct)
            {
                listener.OnCheckFinished(AssetsCheckError.Finished,"");
                return;
            }
            StartCoroutine(ICheckAssetEntities(new string[] { entityName }, listener));
        }

        public void CheckAssetEntities(string[] entityNames, IAssetsCheckListener listener)
        {
            if (Assets.I.assetLoadType == AssetLoadType.Edior_Direct)
            {
                listener.OnCheckFinished(AssetsCheckError.Finished, "");
                return;
            }
            StartCoroutine(ICheckAssetEntities(entityNames, listener));
        }

        public void CheckRemoteAssetEntityExist(string entityName,System.Action<bool> existCallback)
        {
            StartCoroutine(ICheckRemoteAssetEntityExist(entityName,existCallback));
        }

        /// <summary>
        /// Reports true only when the entity's meta URL answers without a network or HTTP error and
        /// with non-empty text; any failure reports false.
        /// </summary>
        IEnumerator ICheckRemoteAssetEntityExist(string entityName, System.Action<bool> existCallback)
        {
            string assetMetaUrl = Path.Combine(AssetsConst.GetAssetEntityDownloadUrl(entityName), AssetsConst.AssetMetaName);
            using var request = UnityWebRequest.Get(assetMetaUrl);
            // UnityWebRequest.timeout is in seconds.
            request.timeout = 100;
            yield return request.SendWebRequest();
            if (request.isNetworkError || request.isHttpError || (!request.isDone))
            {
                existCallback(false);
                yield break;
            }
            if (string.IsNullOrEmpty(request.downloadHandler.text))
            {
                existCallback(false);
                yield break;
            }
            existCallback(true);
        }

        public void ResetAssetsCheck()
        {
            // Forces the next check to reload both manifests; until then CheckAssetEntityUpdate
            // returns None because assetsManifest is null.
            initialized = false;
            assetsManifest = null;
            globalManifest = null;
        }

        IEnumerator ICheckAssetEntities(string[] entityNames, IAssetsCheckListener listener)
        {
            if (!initialized)
            {
                yield return ICheckAssetsManifest();
                // The error field is checked only after a manifest load, since a failed load
                // leaves initialized false.
                if (error != AssetsCheckError.None)
                {
                    listener.OnCheckFinished(error, errorMessage);
                    yield break;
                }
            }
            // Empty input is reported to the listener as Finished, not as a failure, and only
            // logged.
            if (entityNames.Length < 1 || string.IsNullOrEmpty(entityNames[0]))
            {
                listener.OnCheckFinished(AssetsCheckError.Finished, "");
                Debug.LogError("Input AssetsEntityName is null or empty!");
                yield break;
            }
            string entityName = entityNames[0];
            AssetsCheckProcesser processer = null;
            // A check whose first name matches a running or queued processor starts no second run;
            // the new listener takes over that processor's callbacks.
            if (!processersDict.TryGetValue(entityName, out processer))
            {
                processer = new AssetsCheckProcesser(entityNames);
                processersDict.Add(processer.name, processer);
                processer.SetListener(listener);
                if (Assets.I.QueuedUpdate)
                {
                    // Queued processors start later from Update, one at a time; the other path
                    // runs the processor at once, beside any other running ones.
                    queuedProcessors.Enqueue(processer);
                }
                else
                {
                    yield return processer.ITryCheckAssetEntity();
                    // Removed before DoFinish so an OnFinished handler calling
                    // CheckAssetEntityUpdate no longer sees this entity as Updating.
                    processersDict.Remove(entityName);
                    processer.DoFinish();
                }
            }
            else
            {
                processer.SetListener(listener);
            }
        }
        /// <summary>
        /// Starts at most one queued processor at a time: nothing is dequeued while queueUpdating
        /// is true.
        /// </summary>
        void Update()
        {
            if (queuedProcessors.Count <= 0)
            {
                return;
            }
            if (queueUpdating)
            {
                return;
            }
            AssetsCheckProcesser processer = queuedProcessors.Dequeue();
            if(processer!=null)
            {
                // StartCoroutine runs the coroutine up to its first yield, so queueUpdating is
                // already true before the next Update.
                updatingCoroutine = StartCoroutine(IStartCheckNextEntity(processer));
            }
        }
        IEnumerator IStartCheckNextEntity(AssetsCheckProcesser processer)
        {
            queueUpdating = true;
            yield return processer.ITryCheckAssetEntity();
            processersDict.Remove(processer.name);
            processer.DoFinish();
            queueUpdating = false;
        }
        bool queueUpdating = false;
        Coroutine updatingCoroutine;
        public void UnRegisterCheckListener(string key, IAssetsCheckListener listener)
        {
            AssetsCheckProcesser processer = null;
            // Removal works only on the processor under this key and only for the same listener's
            // methods.
            if (processersDict.TryGetValue(key, out processer))
            {
                processer.OnUpdateAssets -= listener.OnUpdateAssets;
                processer.OnDecompressFiles -= listener.OnDecompressFiles;
                processer.OnFinished -= listener.OnCheckFinished;
            }
        }
        IEnumerator ICheckAssetsManifest()
        {
            // Cleared on each load, so an earlier failure does not fail later checks.
            error = AssetsCheckError.None;
            // Stale temp files and unknown global files are removed before the manifest is
            // fetched.
            CheckTempCache();
            CheckGlobalAsset();
            string metaUrl = AssetsConst.GetAssetDownloadUrl(AssetsConst.AssetFileType.Meta);
            var request = AssetsConst.GetWebRequest(metaUrl);
            yield return request.SendWebRequest();
            // The meta text is compared below with the MD5 hash string of the stored manifest
            // bytes.
            if (request.isNetworkError || request.isHttpError || (!request.isDone))
            {
                SetError(AssetsCheckError.DownloadNetError, request.url + " Error " + request.error);
                request.Dispose();
                yield break;
            }
            string text = request.downloadHandler.text;
            request.Dispose();
            string manifestPath = AssetsConst.GetAssetStoragePath(AssetsConst.AssetFileType.Manifest);
            var md5 = new MD5CryptoServiceProvider();
            bool needDownload = true;
            if (File.Exists(manifestPath))
            {
                byte[] fileBytes = File.ReadAllBytes(manifestPath);
                // The stored manifest is reused only when its hash matches and it parses;
                // otherwise it is downloaded.
                if (AssetsConst.AssetFileHashToString(md5.ComputeHash(fileBytes)).Equals(text))
                {
                    try
                    {
                        assetsManifest = AssetsManifest.FromBytes(fileBytes);
                    }
                    catch(AssetsCompressException)
                    {
                        // A local manifest that does not parse is downloaded again below.
                        assetsManifest = null;
                    }
                    if (assetsManifest != null)
                    {
                        needDownload = false;
                    }
                }
            }
            if (needDownload)
            {
                string manifestUrl = AssetsConst.GetAssetDownloadUrl(AssetsConst.AssetFileType.Manifest);
                request = AssetsConst.GetWebRequest(manifestUrl);
                yield return request.SendWebRequest();
                if (request.isNetworkError || request.isHttpError || (!request.isDone))
                {
                    SetError(AssetsCheckError.DownloadNetError, request.url + " Error " + request.error);
                    request.Dispose();
                    yield break;
                }
                byte[] fileBytes = request.downloadHandler.data;
                request.Dispose();
                try
                {
                    assetsManifest = AssetsManifest.FromBytes(fileBytes);
                }
                catch (AssetsCompressException e)
                {
                    SetError(AssetsCheckError.DecompressError, "Decompress AssetManifest failed,perhaps manifest format is wrong! Error:" + e.Message);
                    yield break;
                }
                if (assetsManifest == null)
                {
                    SetError(AssetsCheckError.DataException, "Download AssetManifest failed, maybe the format is wrong!Please try to repair!");
                    yield break;
                }
                string manifestDir = Path.GetDirectoryName(manifestPath);
                if (!Directory.Exists(manifestDir))
                {
                    Directory.CreateDirectory(manifestDir);
                }
                // The bytes are written only after they parsed, so a manifest that fails to load
                // is never stored.
                using (FileStream fs = File.Create(manifestPath))
                {
                    fs.Write(fileBytes, 0, fileBytes.Length);
                }
            }
            initialized = true;
        }
        void CheckTempCache()
        {
            string tempFolder = AssetsConst.GetDownloadTemporaryFolder();
            if (!Directory.Exists(tempFolder))
            {
                return;
            }
            // Deletes .temp files whose last write is at least 7 whole days old: a file 6 days 23
            // hours old has Days 6 and stays.
            string[] files = Directory.GetFiles(tempFolder, "*.temp", SearchOption.AllDirectories);
            for(int i =0 ;i < files.Length;i++)
            {
                FileInfo info = new FileInfo(files[i]);
                System.TimeSpan timeSpn = System.DateTime.UtcNow.Subtract(info.LastWriteTimeUtc);
                if (timeSpn.Days >= 7)
                {
                    File.Delete(files[i]);
                }
            }
        }
        /// <summary>
        /// Answers without downloading, using the loaded server manifest and local files: Updating
        /// for a running processor, NeedDownload when no meta is found, NeedUpdate for a hash
        /// change in the entity or its globals, else the first non-None status among its
        /// dependencies.
        /// </summary>
        public AssetEntityStatus CheckAssetEntityUpdate(string entityName)
        {
            if (Assets.I.assetLoadType == AssetLoadType.Edior_Direct)
            {
                return AssetEntityStatus.None;
            }
            if (assetsManifest == null)
            {
                Debug.Log("AssetManifest is null,please make sure has check manifest updated!");
                return AssetEntityStatus.None;
            }
            // Only keys of processors are checked, i.e. the first requested name; a dependency of
            // a running check is tested normally.
            if (processersDict.ContainsKey(entityName))
            {
                return AssetEntityStatus.Updating;
            }

            var assetMeta = assetsManifest.GetAssetEntityMeta(entityName);
            if (assetMeta == null)
            {
                Debug.LogFormat("AssetEntity{0} did’t find meta from assetManifest!", entityName);
                return AssetEntityStatus.NeedDownload;
            }
            string assetMetaPath = AssetsConst.GetAssetEntityStoragePath(entityName, AssetsConst.AssetFileType.Meta);
            if (!File.Exists(assetMetaPath))
            {
                Debug.LogFormat("AssetEntity {0} did’t find meta file by path{1}!", entityName, assetMetaPath);
                return AssetEntityStatus.NeedDownload;
            }
            var localMeta = AssetEntityMeta.FromBytes(File.ReadAllBytes(assetMetaPath));
            if (localMeta == null)
            {
                Debug.LogFormat("AssetEntity {0} read data from meta path {1} failed!", entityName, assetMetaPath);
                return AssetEntityStatus.NeedDownload;
            }
            if (!localMeta.hash.Equals(assetMeta.hash))
            {
                Debug.LogFormat("AssetEntity:{0} hash is difficent", entityName);
                return AssetEntityStatus.NeedUpdate;
            }
            string[] globalAssets = assetMeta.GetDependentAssets().ToArray();
            if (CheckAssetGlobalUpdate(globalAssets))
            {
                Debug.LogFormat("AssetEntity {0} Global Assets {1} is difficent", entityName, globalAssets);
                return AssetEntityStatus.NeedUpdate;
            }

            if (assetMeta.dependencies.Count > 0)
            {
                for (int i = 0; i < assetMeta.dependencies.Count; i++)
                {
                    string denpendentName = assetMeta.dependencies[i];
                    // Depth-first: the first dependency that is not None decides the result.
                    var status = CheckAssetEntityUpdate(denpendentName);
                    if (status != AssetEntityStatus.None)
                    {
                        return status;
                    }
                }
            }
            return AssetEntityStatus.None;
        }
        /// <summary>
        /// True as soon as a global has no server hash or a server hash that differs from the local
        /// one; a global missing from the local record has a null hash, which never equals the
        /// server hash.
        /// </summary>
        bool CheckAssetGlobalUpdate(string[] globalAssets)
        {
            for(int i =0;i < globalAssets.Length;i++)
            {
                string globalName = globalAssets[i];
                string serverHash = assetsManifest.globalManifest.GetHash(globalName);
                string localHash = globalManifest.GetHash(globalName);
                if (string.IsNullOrEmpty(serverHash))
                {
                    return true;
                }                    
                if (string.IsNullOrEmpty(serverHash))
                {
                    return true;
                }
                if (!serverHash.Equals(localHash))
                {
                    return true;
                }                    
            }
            return false;
        }
        /// <summary>
        /// Loads the local global record, or starts an empty one, then deletes every file under the
        /// global folder whose file name the record does not list, except the record itself;
        /// lookups use the bare file name, also for files in subfolders.
        /// </summary>
        void CheckGlobalAsset()
        {
            string baseDir = AssetsConst.GetAssetGlobalStoragePath(AssetsConst.AssetFileType.None);
            string globalManifestPath = AssetsConst.GetAssetGlobalStoragePath(AssetsConst.AssetFileType.Manifest);
            if (File.Exists(globalManifestPath))
            {
                byte[] textData = File.ReadAllBytes(globalManifestPath);
                globalManifest = AssetGlobalManifest.FromBytes(textData);
            }
            if (globalManifest == null)
            {
                globalManifest = new AssetGlobalManifest();
            }
            if(Directory.Exists(baseDir))
            {
                string[] files = Directory.GetFiles(baseDir, "*.*", SearchOption.AllDirectories);
                for (int i = 0; i < files.Length; i++)
                {
                    string filename = Path.GetFileName(files[i]);
                    if (!filename.Equals(AssetsConst.AssetGlobalManifestName))
                    {
                        var element = globalManifest.GetElement(filename);
                        if (element == null)
                        {
                            File.Delete(files[i]);
                        }
                    }
                }
            }
        }
        //移除全部下载好的文件
        public void RepairAll()
        {
            // A queued processor still running is stopped and its downloads released, so it writes
            // nothing more and the next queued processor does not run beside it.
            if (queueUpdating)
            {
                StopCoroutine(updatingCoroutine);
                foreach (var processer in processersDict.Values)
                {
                    processer.Abort();
                }
                globalAssetMutex.Clear();
            }
            // Storage and temp folders are deleted, but the in-memory manifests and initialized
            // are left as they are; ResetAssetsCheck is what forces them to reload.
            queuedProcessors.Clear();
            processersDict.Clear();
            queueUpdating = false;
            string baseDir = AssetsConst.GetAssetStoragePath();
            if (Directory.Exists(baseDir))
            {
                Directory.Delete(baseDir, true);
            }
            string tempDir = AssetsConst.GetDownloadTemporaryFolder();
            if (Directory.Exists(tempDir))
            {
                Directory.Delete(tempDir, true);
            }
            AssetsDownloader.I.CleanUpCache();
        }
        /// <summary>
        /// True while the claim is under 30 seconds old in Time.time: claimed at 100 s, it still
        /// blocks at 125 s and no longer at 131 s.
        /// </summary>
        public bool CheckGloablAssetsDownloading(string globalName)
        {
            float downloadTime = 0f;
            if (I.globalAssetMutex.TryGetValue(globalName,out downloadTime))
            {
                if(Time.time - downloadTime < 30)//超过30秒认为网络超时失效
                {
                    return true;
                }
            }
            return false;
        }
        /// <summary>
        /// Global file name to the Time.time when a processor claimed it for download; entries are
        /// removed by the claiming processor when its run ends.
        /// </summary>
        Dictionary<string, float> globalAssetMutex = new Dictionary<string, float>();
        /// <summary>
        /// Running or queued processors by their first entity name, used to merge repeat checks and
        /// to report Updating.
        /// </summary>
        Dictionary<string, AssetsCheckProcesser> processersDict = new Dictionary<string, AssetsCheckProcesser>();
        /// <summary>
        /// Processors waiting for Update when queued updating is on.
        /// </summary>
        Queue<AssetsCheckProcesser> queuedProcessors = new Queue<AssetsCheckProcesser>();
    }
}
