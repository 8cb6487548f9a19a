/*
 * Brings one or more asset entities, and each entity they depend on, up to date with the server,
 * driven as Unity coroutines. ITryCheckAssetEntity first walks the names and their dependencies,
 * compares each server meta with the stored meta, manifest and files, and builds one
 * AssetUpdateInfo per entity together with the shared global files it needs. IUpdateAssetEntity
 * then fetches the changed byte ranges, with one request per entity and one for all globals,
 * decompresses them, and only then saves the new manifests. Global files are claimed in the
 * owner's globalAssetMutex before download, and the owner calls DoFinish after
 * ITryCheckAssetEntity.
 */
namespace Blocks
{
    using System.Collections;
    using System.Collections.Generic;
    using UnityEngine.Events;
    using UnityEngine;
    using System.IO;
    using System.Security.Cryptography;
    using UnityEngine.Networking;

    public partial class AssetsChecker
    {
        /// <summary>
        /// One instance serves one check run: updateEntitiesName is never cleared and updateInfos
        /// is cleared only by DoFinish, so the owner drops the processor from its dictionary after
        /// finishing and builds a fresh one for the next check.
        /// </summary>
        class AssetsCheckProcesser
        {
            /// <summary>
            /// The names exactly as requested; the first also becomes the processor's name, which
            /// the owner uses as its dictionary key.
            /// </summary>
            private string[] entitiesName;
            /// <summary>
            /// One entry per collected entity, in depth-first order with each entity ahead of its
            /// dependencies; read by IUpdateAssetEntity and emptied by DoFinish.
            /// </summary>
            private List<AssetUpdateInfo> updateInfos = new List<AssetUpdateInfo>();
            /// <summary>
            /// Names already collected in this run, checked before collecting so an entity reached
            /// twice through shared or circular dependencies is collected once.
            /// </summary>
            private List<string> updateEntitiesName = new List<string>();
            public AssetsCheckProcesser(string[] entitiesName)
            {
                this.entitiesName = entitiesName;
                // Indexing [0] throws on an empty array; ICheckAssetEntities rejects empty input
                // before constructing a processor.
                this.name = entitiesName[0];
            }

            public void SetListener(IAssetsCheckListener listener)
            {
                // The listener is told it is waiting before any work starts, which also happens
                // when it attaches to a processor that is already running.
                listener.OnWaittingUpdate();
                // Plain assignment, not +=, so a second SetListener replaces the earlier
                // listener's callbacks; UnRegisterCheckListener removes them again with -=.
                this.OnUpdateAssets = listener.OnUpdateAssets;
                this.OnDecompressFiles = listener.OnDecompressFiles;
                this.OnFinished = listener.OnCheckFinished;
            }

            public string name;
            /// <summary>
            /// None while a run is going, Finished after a run that raised no error, otherwise the
            /// last failure code set; DoFinish passes it and errorMessage to OnFinished.
            /// </summary>
            public AssetsCheckError error;
            public string errorMessage;
            /// <summary>
            /// All three callbacks may be null, so every call site uses ?.Invoke; OnUpdateAssets
            /// and OnDecompressFiles report progress from IUpdateAssetEntity, OnFinished fires from
            /// DoFinish.
            /// </summary>
            public AssetsCheckCallBack OnFinished;
            public UpdateAssetsFunc OnUpdateAssets;
            public DecompressFilesFunc OnDecompressFiles;

            /// <summary>
            /// For a processor whose coroutine was stopped: disposing the download step leaves the
            /// using block it waits in, which disposes the request in progress (the others were
            /// disposed when their blocks ended), and the temp paths are freed, so a later check
            /// can request the same ranges again.
            /// </summary>
            public void Abort()
            {
                (updating as System.IDisposable)?.Dispose();
                for(int i =0;i < requests.Count;i++)
                {
                    requests[i].CleanUpCache();
                }
            }
            /// <summary>
            /// Holds the IUpdateAssetEntity enumerator once ITryCheckAssetEntity reaches the update
            /// step, so Abort can dispose it; it stays null while dependencies are still being
            /// collected.
            /// </summary>
            IEnumerator updating;
            /// <summary>
            /// Each call overwrites the previous code and message, so the listener sees only the
            /// last one; Finished is stored without logging.
            /// </summary>
            void SetError(AssetsCheckError _error, string _errorMessage)
            {
                error = _error;
                errorMessage = _errorMessage;
                if (error != AssetsCheckError.Finished)
                {
                    Debug.LogError("AssetCheckError:" + error.ToString() + " Msg:" + errorMessage);
                }
            }
            /// <summary>
            /// Global files this processor claimed in globalAssetMutex and asked for, kept so the
            /// claims can be released at the end and the global manifest updated with exactly these
            /// elements.
            /// </summary>
            List<AssetGlobalElement> globalDownloads = new List<AssetGlobalElement>();
            /// <summary>
            /// Byte ranges for globalDownloads, added in the same order, which is ascending start
            /// offset after the sort in IUpdateAssetEntity.
            /// </summary>
            List<AssetsRequestRange> globalRanges = new List<AssetsRequestRange>();

            /// <summary>
            /// Every download request this processor started, so their caches can be cleaned when
            /// the run ends or when Abort is called.
            /// </summary>
            List<AssetsDownloadAsync> requests = new List<AssetsDownloadAsync>();
            /// <summary>
            ///  收集指定 AssetEntity 文件差异
            /// </summary>
            public IEnumerator ITryCheckAssetEntity()
            {
                // Reset so the None test after the update step reflects only this run.
                error = AssetsCheckError.None;
                requests.Clear();
                for (int i = 0; i < entitiesName.Length; i++)
                {
                    // An error here does not end the loop: later names are still fetched, but
                    // ICollectEntitiesUpdateInfo sees the error and does not add their infos.
                    yield return ICollectEntitiesUpdateInfo(entitiesName[i]);
                }
                // Yielding an IEnumerator runs it as a nested coroutine; assigning it first is
                // what lets Abort dispose the step while it is in progress.
                yield return updating = IUpdateAssetEntity();
                bool finished = false;
                // Only a run with no error code becomes Finished, the value DoFinish reports as
                // success.
                if (error == AssetsCheckError.None)
                {
                    finished = true;
                    error = AssetsCheckError.Finished;
                }
                // Claims are released on success and failure alike, so another processor waiting
                // in CheckGloablAssetsDownloading can go on at once instead of waiting out the 30
                // second window.
                for(int i =0;i < globalDownloads.Count;i++)
                {
                    var element = globalDownloads[i];
                    if (AssetsChecker.I.globalAssetMutex.ContainsKey(element.name))
                    {
                        AssetsChecker.I.globalAssetMutex.Remove(element.name);
                    }
                }
                for(int i = 0;i < requests.Count;i++)
                {
                    // Each request is told whether the whole run finished without error.
                    requests[i].CleanUpCache(finished);
                }
                requests.Clear();
            }
            IEnumerator ICollectEntitiesUpdateInfo(string entityName)
            {
                // Stops recursion for an entity already collected, e.g. A depends on B and B on A:
                // A is added first, so B's call for A returns here.
                if (updateEntitiesName.Contains(entityName))
                {
                    yield break;
                }
                AssetUpdateInfo updateInfo = new AssetUpdateInfo();
                yield return ICollectAssetUpdateInfo(entityName, updateInfo);
                // An info that fails its own completeness test becomes VerifyFailed even when
                // collection raised no error.
                if (!updateInfo.Available())
                {
                    SetError(AssetsCheckError.VerifyFailed, "Verify completement failed!");
                }
                if (error != AssetsCheckError.None)
                {
                    yield break;
                }
                // Recorded before the dependency recursion below, which is what makes the Contains
                // check above end cycles.
                updateEntitiesName.Add(entityName);
                updateInfos.Add(updateInfo);
                if (updateInfo.meta != null)
                {
                    for (int i = 0; i < updateInfo.meta.dependencies.Count; i++)
                    {
                        entityName = updateInfo.meta.dependencies[i];
                        yield return ICollectEntitiesUpdateInfo(entityName);
                    }
                }
            }
            public void DoFinish()
            {
                updateInfos.Clear();
                OnFinished?.Invoke(error, errorMessage);
            }
            /// <summary>
            /// Fills updateInfo for one entity in one of three ways: with no usable local meta and
            /// manifest it marks a full pack and takes the server manifest; when the meta hashes
            /// differ it lists the changed elements and deletes files the server no longer has;
            /// when they match it keeps the local manifest and, only if the folder hash disagrees,
            /// rescans the files. Global files for the entity are added at the end.
            /// </summary>
            IEnumerator ICollectAssetUpdateInfo(string entityName, AssetUpdateInfo updateInfo)
            {
                // The info may hold data from an earlier call, so it is emptied before anything is
                // filled.
                updateInfo.CleanUp();
                updateInfo.entityName = entityName;
                string storagePath = AssetsConst.GetAssetEntityStoragePath(entityName, AssetsConst.AssetFileType.None);
                string metaPath = Path.Combine(storagePath, AssetsConst.AssetMetaName);
                string manifestPath = Path.Combine(storagePath, AssetsConst.AssetEntityManifestName);
                string downloadEntityUrl = AssetsConst.GetAssetEntityDownloadUrl(entityName);
                string metaUrl = Path.Combine(downloadEntityUrl, AssetsConst.AssetMetaName);
                string manifestUrl = Path.Combine(downloadEntityUrl, AssetsConst.AssetEntityManifestName);
                // The server meta is fetched first because its hash alone decides whether the
                // manifest must be downloaded too.
                UnityWebRequest request = AssetsConst.GetWebRequest(metaUrl);
                yield return request.SendWebRequest();
                if (!request.isDone || request.isNetworkError || request.isHttpError)
                {
                    SetError(AssetsCheckError.DownloadNetError, request.url + " Error " + request.error);
                    request.Dispose();
                    yield break;
                }
                byte[] metaBytes = request.downloadHandler.data;
                request.Dispose();
                AssetEntityMeta serverMeta = AssetEntityMeta.FromBytes(metaBytes);
                // Stored on the info so IUpdateAssetEntity can save it as the new local meta once
                // the update succeeds.
                updateInfo.meta = serverMeta;

                AssetEntityManifest serverManifest = null;
                List<AssetEntityElement> updates = new List<AssetEntityElement>();

                AssetEntityMeta nativeMeta = null;
                AssetEntityManifest nativeManifest = null;
                bool fullPack = false;
                // A missing folder, or a folder lacking either the meta or the manifest, leaves
                // nothing to compare against.
                if (!Directory.Exists(storagePath))
                {
                    fullPack = true;
                }
                else
                {
                    if (File.Exists(metaPath))
                    {
                        nativeMeta = AssetEntityMeta.FromBytes(File.ReadAllBytes(metaPath));
                    }
                    if (File.Exists(manifestPath))
                    {
                        byte[] bytes = File.ReadAllBytes(manifestPath);
                        nativeManifest = AssetEntityManifest.FromBytes(bytes);
                    }
                }
                if (nativeMeta == null || nativeManifest == null)
                {
                    fullPack = true;
                }
                // A full pack needs no per-element comparison: elements stays empty and
                // IUpdateAssetEntity requests the whole asset file, bytes 0 to meta.size - 1.
                if (fullPack)
                {
                    updateInfo.fullPack = true;
                    request = AssetsConst.GetWebRequest(manifestUrl);
                    yield return request.SendWebRequest();
                    if (!request.isDone || request.isNetworkError || request.isHttpError)
                    {
                        SetError(AssetsCheckError.DownloadNetError, request.url + " Error:" + request.error);
                        request.Dispose();
                        yield break;
                    }
                    serverManifest = AssetEntityManifest.FromBytes(request.downloadHandler.data);
                    request.Dispose();
                }
                else
                {
                    Debug.Log("Server: " + serverMeta.hash + " MetaUrl:" + metaUrl + "\nNative:" + nativeMeta.hash + " MetaPath:" + metaPath);
                    // The meta hash stands for the whole entity, so a mismatch means the server
                    // manifest must be fetched and compared element by element.
                    if (!nativeMeta.hash.Equals(serverMeta.hash))
                    {
                        Debug.Log("Hash Different!Need Update");
                        request = AssetsConst.GetWebRequest(manifestUrl);
                        yield return request.SendWebRequest();
                        if (!request.isDone || request.isNetworkError || request.isHttpError)
                        {
                            SetError(AssetsCheckError.DownloadNetError, request.url + " Error:" + request.error);
                            request.Dispose();
                            yield break;
                        }
                        serverManifest = AssetEntityManifest.FromBytes(request.downloadHandler.data);
                        request.Dispose();
                        if (!serverManifest.Avaliable())
                        {
                            SetError(AssetsCheckError.DataException, "Manifest init Failed!");
                            Debug.LogWarningFormat("AssetEntity {0} manifest init failed", entityName);
                            yield break;
                        }
                        // A server element is listed when the local manifest lacks its path or
                        // holds a different hash for it; e.g. a.png with local hash h1 and server
                        // hash h2 is listed, and a new b.png is listed too.
                        for (int i = 0; i < serverManifest.elements.Length; i++)
                        {
                            var serverElement = serverManifest.elements[i];
                            var nativeElement = nativeManifest.GetAssetByPath(serverElement.path);
                            if (nativeElement == null)
                            {
                                updates.Add(serverElement);
                            }
                            else
                            {
                                if (!serverElement.hash.Equals(nativeElement.hash))
                                {
                                    updates.Add(serverElement);
                                }
                            }
                        }
                        // Local files whose path is gone from the server manifest are deleted;
                        // IsInsideFolder keeps a manifest path such as "../other/x" from deleting
                        // a file outside storagePath.
                        for (int i = 0; i < nativeManifest.elements.Length; i++)
                        {
                            var nativeElement = nativeManifest.elements[i];
                            if (serverManifest.GetAssetByPath(nativeElement.path) == null)
                            {
                                string nativeElementPath = Path.Combine(storagePath, nativeElement.path);
                                if (IsInsideFolder(storagePath, nativeElementPath) && File.Exists(nativeElementPath))
                                {
                                    File.Delete(nativeElementPath);
                                }
                            }
                        }

                    }
                    else
                    {
                        // With equal meta hashes the local manifest is taken as current, and the
                        // whole-folder hash is a quick check; the per-file MD5 scan runs only when
                        // that check disagrees.
                        Debug.Log("Same hash !No need Update");
                        serverManifest = AssetEntityManifest.FromBytes(File.ReadAllBytes(manifestPath));
                        string fileshash = AssetEntityManifest.GetDirectoryFilesHash(storagePath);
                        if (!serverManifest.fileshash.Equals(fileshash))
                        {
                            var md5Provider = new MD5CryptoServiceProvider();
                            string[] files = Directory.GetFiles(storagePath, "*.*", SearchOption.AllDirectories);
                            for (int i = 0; i < files.Length; i++)
                            {
                                string filename = Path.GetFileName(files[i]);
                                // The meta and manifest files live in the same folder but are not
                                // manifest elements, so they are neither deleted nor hashed.
                                if (filename == AssetsConst.AssetMetaName || filename == AssetsConst.AssetEntityManifestName)
                                {
                                    continue;
                                }
                                // Strips the folder prefix and the separator after it: with
                                // storagePath "/s/ent", "/s/ent/tex/a.png" becomes "tex/a.png",
                                // the form manifest paths are looked up by.
                                string relativePath = files[i].Replace(storagePath, "").Substring(1);
                                var serverElement = serverManifest.GetAssetByPath(relativePath);
                                // A file the manifest does not know is removed rather than kept.
                                if (serverElement == null)
                                {
                                    if (File.Exists(files[i]))
                                    {
                                        File.Delete(files[i]);
                                    }
                                }
                                else
                                {
                                    byte[] fileBytes = File.ReadAllBytes(files[i]);
                                    string fileHash = AssetsConst.AssetFileHashToString(md5Provider.ComputeHash(fileBytes));
                                    if (!serverElement.hash.Equals(fileHash))
                                    {
                                        updates.Add(serverElement);
                                    }
                                }
                            }

                            // The scan above sees only files that exist, so this pass adds the
                            // elements whose files are missing, and no element is added by both
                            // loops.
                            for (int i = 0; i < serverManifest.elements.Length; i++)
                            {
                                var element = serverManifest.elements[i];
                                if (!File.Exists(Path.Combine(storagePath, element.path)))
                                {
                                    updates.Add(element);
                                }
                            }
                        }
                    }
                }

                // A fetched manifest that did not parse, or a branch that set none, ends
                // collection here before anything is stored.
                if (serverManifest == null)
                {
                    SetError(AssetsCheckError.VerifyFailed, "Did't find available manifest!");
                    yield break;
                }
                updateInfo.manifest = serverManifest;
                updateInfo.elements.AddRange(updates);
                // Runs after the deletions above so folders they emptied are removed too.
                DeleteEmptySubDir(storagePath);
                yield return ICollectGlobalUpdateAssets(serverMeta.GetDependentAssets().ToArray(), updateInfo);
            }
            private static bool IsInsideFolder(string baseDir, string path)
            {
                // Both paths are made absolute and the base gets exactly one trailing separator,
                // so "/s/ent" does not count as containing "/s/entity/x"; the ordinal comparison
                // is case-sensitive.
                string fullBase = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
                string fullPath = Path.GetFullPath(path);
                return fullPath.StartsWith(fullBase, System.StringComparison.Ordinal);
            }
            /// <summary>
            /// Post-order: children are handled before their parent is tested, so for empty
            /// ent/a/b, b is deleted and then a in the same pass; the starting folder itself is
            /// never deleted.
            /// </summary>
            void DeleteEmptySubDir(string path)
            {
                if (!Directory.Exists(path))
                {
                    return;
                }
                string[] subdirs = Directory.GetDirectories(path);
                for (int i = 0; i < subdirs.Length; i++)
                {
                    DeleteEmptySubDir(subdirs[i]);
                    string[] files = Directory.GetFiles(subdirs[i]);
                    string[] dirs = Directory.GetDirectories(subdirs[i]);
                    if (files.Length == 0 && dirs.Length == 0)
                    {
                        Directory.Delete(subdirs[i], false);
                    }
                }
            }
            /// <summary>
            /// Completes in a single step; each dependent global is looked up in the server's
            /// global manifest and in the local record, and a server element is listed when the
            /// local record lacks it, its file is missing, or the hashes differ. Names the server
            /// does not know are logged and skipped.
            /// </summary>
            IEnumerator ICollectGlobalUpdateAssets(string[] globalAssetsName, AssetUpdateInfo updateInfo)
            {
                string baseGlobalPath = AssetsConst.GetAssetGlobalStoragePath(AssetsConst.AssetFileType.None);

                for (int i = 0; i < globalAssetsName.Length; i++)
                {
                    string globalName = globalAssetsName[i];
                    string globalPath = Path.Combine(baseGlobalPath, globalName);
                    var serverElement = AssetsChecker.I.assetsManifest.globalManifest.GetElement(globalName);
                    var clientElement = AssetsChecker.I.globalManifest.GetElement(globalName);
                    if (serverElement == null)
                    {
                        Debug.LogError("Server global element is null,please check the meta file is correct?");
                        continue;
                    }                       
                    if (clientElement == null)
                    {
                        updateInfo.globalElements.Add(serverElement);
                    }
                    else if (!File.Exists(globalPath))
                    {
                        updateInfo.globalElements.Add(serverElement);
                    }
                    else if (!clientElement.hash.Equals(serverElement.hash))
                    {
                        updateInfo.globalElements.Add(serverElement);
                    }
                }
                yield break;
            }
            /// <summary>
            /// Downloads everything the collected infos list, entity packs first, one at a time,
            /// then all globals in one ranged request, reporting combined progress; it decompresses
            /// only when all downloads succeeded and saves manifests only after decompression
            /// raised no error.
            /// </summary>
            IEnumerator IUpdateAssetEntity()
            {
                if (updateInfos == null)
                {
                    Debug.LogWarning("Update Asset Entity UpdateInfos is null");
                    yield break;
                }
                if (updateInfos.Count <= 0)
                {
                    Debug.LogWarning("Update Asset Entity UpdateInfos is empty");
                    yield break;
                }
                List<AssetGlobalElement> globalFiles = new List<AssetGlobalElement>();
                ulong totalSize = 0;
                bool needUpdate = false;
                for (int i = 0; i < updateInfos.Count; i++)
                {
                    var info = updateInfos[i];
                    // Only the infos' own NeedUpdate decides whether anything is downloaded.
                    if (info.NeedUpdate())
                    {
                        needUpdate = true;
                    }
                    totalSize += (ulong)info.GetUpdateSize();
                    for (int j = 0; j < info.globalElements.Count; j++)
                    {
                        AssetGlobalElement ele = info.globalElements[j];
                        // Several entities may depend on the same global; it is kept once so its
                        // bytes are fetched and counted once.
                        if (!globalFiles.Contains(ele))
                        {
                            globalFiles.Add(ele);
                        }
                    }
                }
                if (!needUpdate)
                {
                    // With nothing to download, the server metas and manifests are still saved, so
                    // the stored copies match the server for the next check.
                    for (int i = 0; i < updateInfos.Count; i++)
                    {
                        updateInfos[i]?.meta?.SaveToFile();
                        updateInfos[i]?.manifest?.SaveToFile();
                    }
                    Debug.LogWarning("Update Asset Entity No Need Update");
                    yield break;
                }
                // Ordering by start offset makes the ranges of the single global request ascend
                // through the file.
                globalFiles.Sort((AssetGlobalElement a, AssetGlobalElement b) =>
                {
                    return a.start.CompareTo(b.start);
                });
                for (int i = 0; i < globalFiles.Count; i++)
                {
                    // totalSize covers entity updates plus globals, so progress below runs from 0
                    // to 1 across all downloads of this run.
                    totalSize += (ulong)globalFiles[i].size;
                }

                List<AssetsDecompressInfo> decompressInfos = new List<AssetsDecompressInfo>();
                ulong downloaded = 0;
                ulong lastDownloaded = 0;
                float beginTime = Time.unscaledTime;
                string totalStr = AssetsConst.AssetsSizeToString(totalSize);
                string speedStr = "0B/s";
                //开始下载非全局 资源
                for (int j = 0; j < updateInfos.Count; j++)
                {
                    var updateInfo = updateInfos[j];
                    // Entities with no changed elements and no full pack are skipped without a
                    // request.
                    if (updateInfo.fullPack || updateInfo.elements.Count > 0)
                    {
                        string assetUrl = AssetsConst.GetAssetEntityDownloadUrl(updateInfo.entityName, AssetsConst.AssetFileType.Asset);
                        List<AssetsRequestRange> ranges = new List<AssetsRequestRange>();
                        if (!updateInfo.fullPack)
                        {
                            for (int i = 0; i < updateInfo.elements.Count; i++)
                            {
                                AssetEntityElement ele = updateInfo.elements[i];
                                ranges.Add(new AssetsRequestRange(ele.start, ele.end));
                            }
                        }
                        else
                        {
                            // The end offset is inclusive: a pack of meta.size 1000 is requested
                            // as bytes 0 to 999.
                            ranges.Add(new AssetsRequestRange(0, updateInfo.meta.size - 1));
                        }

                        // The using block disposes the request when the block ends, including when
                        // the enumerator is disposed by Abort.
                        using (AssetsDownloadAsync request = AssetsDownloader.I.GetRequest(assetUrl, ranges))
                        {
                            if (request != null)
                            {
                                requests.Add(request);
                                updateInfo.downloadTempPath = request.tempPath;
                                updateInfo.downloadTempMetaPath = request.tempMetaPath;
                                // Starting from the request's current count makes the first speed
                                // sample measure only bytes received from this point on.
                                lastDownloaded = request.downloadedBytes;
                                bool first = true;
                                float sampleTime = AssetsConst.AssetDownloadSpeedSampleInterval;
                                float pause = 0;
                                while (!request.isDone && pause < AssetsConst.AssetDownloadMaxPauseTime)
                                {
                                    float timeDelta = Time.unscaledTime - beginTime;
                                    // The first sample comes after a tenth of the interval so
                                    // speed shows early, later ones after each full interval; with
                                    // an interval of 1 second, samples fall at about 0.1 s, 1.1 s,
                                    // 2.1 s.
                                    if ((first && timeDelta > 0.1f * sampleTime) || (!first && timeDelta > sampleTime))
                                    {
                                        first = false;
                                        beginTime = Time.unscaledTime;
                                        ulong dwDelta = request.downloadedBytes - lastDownloaded;
                                        // Time with no new bytes adds up across samples and any
                                        // progress resets it; the loop gives up once it reaches
                                        // AssetDownloadMaxPauseTime.
                                        if (dwDelta == 0)
                                        {
                                            pause += timeDelta;
                                        }
                                        else
                                        {
                                            pause = 0;
                                        }
                                        lastDownloaded = request.downloadedBytes;
                                        // Bytes per second from the last sample, e.g. 524288 bytes
                                        // over 0.5 s gives 1048576.
                                        ulong speed = (ulong)(dwDelta / timeDelta);
                                        speedStr = AssetsConst.AssetsSizeToString(speed) + "/s";
                                    }
                                    // downloaded holds the sizes of parts already finished, so
                                    // progress counts those plus this request's bytes.
                                    ulong curDownloaded = downloaded + request.downloadedBytes;
                                    float progress = curDownloaded / (float)totalSize;
                                    string curStr = AssetsConst.AssetsSizeToString(curDownloaded);
                                    OnUpdateAssets?.Invoke(updateInfo.entityName, progress, curStr, totalStr, speedStr);
                                    yield return 0;
                                }
                                if (pause >= AssetsConst.AssetDownloadMaxPauseTime)
                                {
                                    Debug.LogError("Assets download aborted");
                                    SetError(AssetsCheckError.DownloadAborted, "Download Aborted");
                                    yield break;
                                }
                                if (request.isError)
                                {
                                    Debug.LogError("Unity Web Request Error:" + request.error + "   " + request.request?.responseCode);
                                    // A failure flagged as caused by the iOS app losing focus gets
                                    // its own code so the listener can tell it from a network
                                    // error.
                                    var err = request.iosLoseFocus ? AssetsCheckError.DownloadIOSAppLoseFocus : AssetsCheckError.DownloadNetError;
                                    SetError(err, request.url + " Error " + request.error);
                                    yield break;
                                }
                                else if(request.data == null)
                                {
                                    Debug.LogErrorFormat("Unity Web Request {0} Error, Data is null", request.url);
                                    SetError(AssetsCheckError.DownloadNetError, "Download Failed");
                                    yield break;
                                }
                                else
                                {
                                    // The expected update size is added rather than the bytes
                                    // received, keeping the base for later progress in step with
                                    // totalSize.
                                    downloaded += (ulong)updateInfo.GetUpdateSize();
                                    var decompressinfo = new AssetsDecompressInfo();
                                    decompressinfo.fileName = updateInfo.entityName;
                                    decompressinfo.data = request.data;
                                    decompressinfo.outPath = AssetsConst.GetAssetEntityStoragePath(updateInfo.entityName, AssetsConst.AssetFileType.None);
                                    decompressInfos.Add(decompressinfo);
                                }
                            }
                            else
                            {
                                // Without a request object these ranges are being fetched
                                // elsewhere; the loop waits while the downloader reports that temp
                                // path busy, then counts the size as downloaded, and no decompress
                                // info is added for this entity here.
                                string tempPath = AssetsConst.GetDownloadTemporaryPath(assetUrl, ranges, false);
                                while (AssetsDownloader.I.CheckAssetsDownloading(tempPath))
                                {
                                    yield return 0;
                                }
                                downloaded += (ulong)updateInfo.GetUpdateSize();
                            }
                        }
                    }
                }
                //下载全局资源
                globalRanges.Clear();
                globalDownloads.Clear();
                string globalStoragePath = AssetsConst.GetAssetGlobalStoragePath();
                for (int i = 0; i < globalFiles.Count; i++)
                {
                    var ele = globalFiles[i];
                    // Waits while another processor holds a claim on this global younger than 30
                    // seconds.
                    while (AssetsChecker.I.CheckGloablAssetsDownloading(ele.name))
                    {
                        yield return 0;
                    }
                    var clientElement = AssetsChecker.I.globalManifest.GetElement(ele.name);
                    string path = Path.Combine(globalStoragePath, ele.name);
                    // Checked after the wait because another processor may have finished the file
                    // meanwhile; a saved file with a matching hash needs no download.
                    if (clientElement != null && clientElement.hash == ele.hash && File.Exists(path))
                    {
                        //完整的保存了此文件，无需下载
                        downloaded += (ulong)ele.size;
                    }
                    else
                    {
                        globalDownloads.Add(ele);
                        // An existing claim is left as it is and keeps its original time.
                        if (!AssetsChecker.I.globalAssetMutex.ContainsKey(ele.name))
                        {
                            AssetsChecker.I.globalAssetMutex.Add(ele.name, Time.time);
                        }
                        globalRanges.Add(new AssetsRequestRange(ele.start, ele.end));
                    }
                }
                string globalAssetUrl = AssetsConst.GetGlobalAssetsDownloadUrl(AssetsConst.AssetFileType.Asset);
                if (globalDownloads.Count > 0)
                {
                    // All needed globals share one request, whose ranges follow the sorted start
                    // offsets.
                    using (AssetsDownloadAsync request = AssetsDownloader.I.GetRequest(globalAssetUrl,globalRanges))
                    {
                        if (request != null)
                        {
                            requests.Add(request);

                            lastDownloaded = request.downloadedBytes;
                            beginTime = Time.unscaledTime;
                            bool first = true;
                            float sampleTime = AssetsConst.AssetDownloadSpeedSampleInterval;
                            float pauseTime = 0;
                            while (!request.isDone && pauseTime < AssetsConst.AssetDownloadMaxPauseTime)
                            {
                                float timeDelta = Time.unscaledTime - beginTime;
                                if ((first && timeDelta > 0.1f * sampleTime) || (!first && timeDelta > sampleTime))
                                {
                                    first = false;
                                    beginTime = Time.unscaledTime;
                                    ulong dwDelta = request.downloadedBytes - lastDownloaded;
                                    if (dwDelta == 0)
                                    {
                                        pauseTime += timeDelta;
                                    }
                                    else
                                    {
                                        pauseTime = 0;
                                    }
                                    lastDownloaded = request.downloadedBytes;
                                    ulong speed = (ulong)(dwDelta / timeDelta);
                                    speedStr = AssetsConst.AssetsSizeToString(speed) + "/s";
                                }
                                ulong curDownloaded = downloaded + request.downloadedBytes;
                                float progress = curDownloaded / (float)totalSize;
                                string curStr = AssetsConst.AssetsSizeToString(curDownloaded);

                                OnUpdateAssets?.Invoke("Global", progress, curStr, totalStr, speedStr);
                                yield return 0;
                            }
                            if (pauseTime >= AssetsConst.AssetDownloadMaxPauseTime)
                            {
                                Debug.LogError("Assets download aborted");
                                SetError(AssetsCheckError.DownloadAborted, "Download Aborted");
                                yield break;
                            }

                            // Covers both a request that reports an error and one that left the
                            // loop without finishing.
                            if (!request.isDone || request.isError)
                            {
                                AssetsCheckError err = request.iosLoseFocus ? AssetsCheckError.DownloadIOSAppLoseFocus : AssetsCheckError.DownloadNetError;
                                SetError(err, request.url + " Error " + request.error);
                                yield break;
                            }
                            else if (request.data == null)
                            {
                                Debug.LogErrorFormat("Unity Web Request {0} Error, Data is null", request.url);
                                SetError(AssetsCheckError.DownloadNetError, "Download Failed");
                                yield break;
                            }
                            var decompressinfo = new AssetsDecompressInfo();
                            decompressinfo.fileName = "Global";
                            decompressinfo.data = request.data;
                            decompressinfo.outPath = AssetsConst.GetAssetGlobalStoragePath(AssetsConst.AssetFileType.None);
                            decompressInfos.Add(decompressinfo);
                        }
                        else
                        {
                            // Without a request these globals are not fetched, so the run fails
                            // here and the global manifest below does not record them.
                            SetError(AssetsCheckError.DownloadNetError, "Global Request is null:" + globalAssetUrl);
                            yield break;
                        }                       
                    }
                }
                else
                {
                    string currentSizeStr = AssetsConst.AssetsSizeToString(downloaded);
                    // With no globals to fetch, global progress is reported as complete at once.
                    OnUpdateAssets?.Invoke("Global", 1, currentSizeStr, totalStr, speedStr);
                }

                // Runs as a nested coroutine over every collected part, entity packs and globals
                // together, forwarding per-file progress to OnDecompressFiles.
                yield return AssetsCompress.IDecompressInfos(100, (string f,float p) =>
                {
                    OnDecompressFiles?.Invoke(f, p);
                }, decompressInfos.ToArray());
                for (int i = 0; i < decompressInfos.Count; i++)
                {
                    // The first failed part ends the run before any manifest is written, so the
                    // next check still sees the old stored state.
                    if (decompressInfos[i].error != null)
                    {
                        SetError(AssetsCheckError.DecompressError, "解压失败:" + decompressInfos[i].error);
                        yield break;
                    }
                }
                for (int j = 0; j < globalDownloads.Count; j++)
                {
                    // Only globals actually downloaded by this processor are recorded; ones found
                    // complete on disk were already in the record.
                    AssetsChecker.I.globalManifest.UpdateElement(globalDownloads[j]);
                }
                string globalManifestDir = Path.GetDirectoryName(AssetsConst.GetAssetGlobalStoragePath(AssetsConst.AssetFileType.Manifest));
                if (!Directory.Exists(globalManifestDir))
                {
                    Directory.CreateDirectory(globalManifestDir);
                }
                AssetsChecker.I.globalManifest?.SaveToFile();
                // Saved last because the next check compares against these stored metas and
                // manifests; saving them before a failed step would hide the differences that
                // still need fetching.
                for (int j = 0; j < updateInfos.Count; j++)
                {
                    updateInfos[j]?.meta?.SaveToFile();
                    updateInfos[j]?.manifest?.SaveToFile();
                }
            } 
        }
    }
}
