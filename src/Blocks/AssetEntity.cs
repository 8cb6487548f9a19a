/*
 * Loads a named package of Unity asset bundles from local storage, together with the packages it
 * depends on, and serves assets and Lua script paths from it. The constructor reads the package's
 * meta, entity manifest, mapping and bundle manifest files, builds dependency entities recursively
 * and counts holds on them. LoadEntity opens bundles at once. LoadEntityAsync gathers requests
 * across the whole dependency tree and polls them from a coroutine frame by frame, reporting
 * progress weighted by bytes. LoadAsset and LoadScript search this entity first and then its
 * dependencies depth first, and Release gives back holds and, with the last, unloads the bundles
 * and un-requires the scripts.
 */
using UnityEngine;
using System.Collections;
using System;
using System.IO;
using System.Collections.Generic;
using UnityEngine.U2D;
using Blocks;

namespace Blocks
{
    public class AssetEntity
    {
        internal enum LoadStep
        {
            UnLoad, Loading, Loaded
        }

        public string name { get; set; }

        public bool broken { get; set; }

        public bool keepInMemery { get; set; }

        private string assetPath { get; set; }

        /// <summary>
        /// Shared by every entity; it hosts the coroutines of asynchronous loads.
        /// </summary>
        private static MonoBehaviour m_MonoLoader = null;

        /// <summary>
        /// Built on first use and kept across scene loads by DontDestroyOnLoad. Unity's == null is
        /// also true after the object is destroyed, so a destroyed loader is rebuilt on the next
        /// access.
        /// </summary>
        private static MonoBehaviour monoLoader
        {
            get
            {
                if (m_MonoLoader == null)
                {
                    var go = new GameObject("AssetsLoader");
                    UnityEngine.Object.DontDestroyOnLoad(go);
                    m_MonoLoader = go.AddComponent<AssetsLoaderBehavior>();
                }
                return m_MonoLoader;
            }
        }

        /// <summary>
        /// Set through SetLoadStep, which pushes the same step down the whole dependency tree, so a
        /// dependency reads Loading or Loaded together with the entity that loads it.
        /// </summary>
        internal LoadStep loadStep;
        // Whoever holds this entity: the one that built it, plus each entity that took it already
        // built as a dependency. Release drops one hold and frees the entity with the last.
        private int holders;
        private AssetEntityMeta meta;
        private AssetBundleManifest bundleManifest;
        private AssetEntityManifest entityManifest;
        private AssetEntityMapping entityMapping;
        private bool manifestDirty;

        /// <summary>
        /// Filled in the constructor in meta order. LoadAsset, HasLoadBundle, HasProcessBundle,
        /// loadScript and GetAssetEntity check this entity and then walk this list depth first.
        /// </summary>
        public List<AssetEntity> dependencies = new List<AssetEntity>();
        private List<string> luaLoadedPackages = new List<string>();

        /// <summary>
        /// Callback of the asynchronous load. A second LoadEntityAsync while loading replaces it,
        /// so only the newest caller gets progress.
        /// </summary>
        private Action<bool, float> asyncLoadingReporter;
        /// <summary>
        /// Total bytes of the queued bundle files, taken from file sizes; together with the loaded
        /// count below it gives the progress fraction.
        /// </summary>
        private long asyncLoadingTotalSize;
        private long asyncLoadingLoadedSize;
        /// <summary>
        /// Bundles owned by this entity, by name. A key is present once a load of that bundle was
        /// made or tried, and HasLoadBundle treats any key as loaded.
        /// </summary>
        private Dictionary<string, AssetBundleInfo> assetBundles = new Dictionary<string, AssetBundleInfo>();
        /// <summary>
        /// Names queued for asynchronous loading in the current pass, so a bundle shared by this
        /// entity and its dependencies is requested once. It is cleared at the start of a pass and
        /// when this entity's coroutine ends.
        /// </summary>
        private List<string> processingBundles = new List<string>();
        /// <summary>
        /// Names of atlas and font bundles handled by GlobalAssetsLoader for this entity; they are
        /// handed to GlobalAssetsLoader.Unload on Release.
        /// </summary>
        private List<string> globalAssetBundles = new List<string>();

        /// <summary>
        /// Requests still pending; the coroutine removes each one as it completes.
        /// </summary>
        private List<AssetBundleRequestInfo> asyncLoadingRequests = new List<AssetBundleRequestInfo>();

        /// <summary>
        /// Once its files are read, subscribes to atlasRequested for the lifetime of the entity;
        /// Release must run to remove the handler, or the entity stays referenced by the static
        /// event. A broken entity does not subscribe. built lists the entities made for one load, so
        /// a dependency shared by two of them is made once.
        /// </summary>
        internal AssetEntity(string entityName, List<AssetEntity> built = null)
        {
            name = entityName;
            broken = false;
            // The loader holds what it builds; a dependency is held by the entities that take it.
            holders = built == null ? 1 : 0;
            built = built ?? new List<AssetEntity>();
            built.Add(this);
            SetLoadStep(LoadStep.UnLoad);
            assetPath = AssetsConst.GetAssetEntityStoragePath(entityName);
            Debug.Log("Load Entity:" + entityName + "from :" + assetPath);
            // A missing file, or one that does not parse, before the bundle manifest marks the
            // entity broken and stops the constructor. The entity is then left unsubscribed and
            // holds no dependencies.
            string metaPath = Path.Combine(assetPath, AssetsConst.AssetMetaName);
            if (!File.Exists(metaPath))
            {
                Debug.LogErrorFormat("Cannot find meta file by path {0}", metaPath);
                broken = true;
                return;
            }
            var bytes = File.ReadAllBytes(metaPath);
            meta = AssetEntityMeta.FromBytes(bytes);
            if (meta == null)
            {
                Debug.LogErrorFormat("Load EntityMeta of {0} Failed", entityName);
                broken = true;
                return;
            }

            for (int i = 0; i < meta.dependencies.Count; i++)
            {
                string ent = meta.dependencies[i];
                // An entity that AssetsLoader already knows is used in preference to one made
                // earlier in this same load.
                var entity = AssetsLoader.I.GetEntity(ent) ?? built.Find(e => e.name == ent);
                if (entity == null)
                {
                    // A dependency not yet known to AssetsLoader nor made for this load is built
                    // here recursively.
                    entity = new AssetEntity(ent, built);
                }
                // One broken dependency breaks this entity. Dependencies already added stay in the
                // list but are not held.
                if (entity == null || entity.broken == true)
                {
                    broken = true;
                    return;
                }
                dependencies.Add(entity);
            }
            
            string entityManifestPath = Path.Combine(assetPath, AssetsConst.AssetEntityManifestName);
            if (!File.Exists(entityManifestPath))
            {
                Debug.LogErrorFormat("Cannot find entityManifest file by path {0}", entityManifestPath);
                broken = true;
                return;
            }
            var entityManifestBytes = File.ReadAllBytes(entityManifestPath);
            this.entityManifest = AssetEntityManifest.FromBytes(entityManifestBytes);
            if (this.entityManifest == null)
            {
                Debug.LogErrorFormat("Load EntityManifest of {0} Failed", entityName);
                broken = true;
                return;
            }
            string entityMappingPath = Path.Combine(assetPath, AssetsConst.AssetEntityMappingName);
            if (!File.Exists(entityMappingPath))
            {
                Debug.LogErrorFormat("Cannot find entityMapping file by path {0}", entityMappingPath);
                broken = true;
                return;
            }
            var entityMappingBytes = File.ReadAllBytes(entityMappingPath);
            this.entityMapping = AssetEntityMapping.FromBytes(entityMappingBytes);

            if (this.entityMapping == null)
            {
                Debug.LogErrorFormat("Load EntityMapping of {0} Failed", entityName);
                broken = true;
                return;
            }
            SpriteAtlasManager.atlasRequested += AtlasRequested;
            // Only an entity that is not broken holds its dependencies.
            for (int i = 0; i < dependencies.Count; i++)
            {
                // Worked example of holds: A, built by the loader, needs C and D, and D needs C. A
                // starts at 1, and C and D each start at 0. D finds C in built and takes it, so C
                // is at 1. A then takes C and D, so C is at 2 and D at 1. Releasing A drops C to 1
                // and D to 0, and D's own release then drops C to 0.
                dependencies[i].holders++;
            }

            // The bundle manifest sits in a bundle named after the entity. If that file is missing
            // or fails to load, bundleManifest stays null and the entity is not marked broken.
            // Bundles are then opened without their manifest dependencies, and async requests wait
            // on none.
            string bundlePath = Path.Combine(assetPath, entityName);
            if (!File.Exists(bundlePath))
            {
                Debug.LogWarningFormat("Load BundleManifest of {0} Failed,Can not find file by path {1}", entityName, bundlePath);
                return;
            }
            var bundle = AssetBundle.LoadFromFile(bundlePath);
            if (bundle == null)
            {
                Debug.LogErrorFormat("Load AssetBundle from path :{0} failed", bundlePath);
                return;
            }
            bundleManifest = bundle.LoadAsset<AssetBundleManifest>("AssetBundleManifest");
            // Unload(false) frees the bundle file but keeps the loaded manifest object usable.
            bundle.Unload(false);
            if (bundleManifest == null)
            {
                Debug.LogErrorFormat("Load AssetBundleManifest of entity {0} failed !", entityName);
                return;
            }
        }

        /// <summary>
        /// Answers Unity's request for a late-bound atlas by tag. In Resources mode it loads
        /// Atlas/&lt;tag&gt; from Resources and calls back only when the atlas is found; otherwise
        /// GlobalAssetsLoader serves the request.
        /// </summary>
        private void AtlasRequested(string tag , Action<SpriteAtlas> action )
        {
            Debug.Log("SpriteAtlas Requested:" + tag); 
            if (Assets.I.assetLoadType == AssetLoadType.Resources)
            {
                var atlas = Resources.Load<SpriteAtlas>(Path.Combine("Atlas", tag));
                if(atlas != null)
                {
                    action(atlas);
                }else
                {
                    Debug.LogError("Can not find atlas " + tag);
                }
            }else
            {
                GlobalAssetsLoader.RequestSpriteAtlas(tag, action);
            }
        }

        /// <summary>
        /// Opens everything at once: dependencies first, then atlas and font bundles from the
        /// global storage path, the resources bundle when its file exists, each scene bundle, and
        /// each prefab bundle only with preloadAll. Resources and scene bundles are opened with
        /// keep set, prefab bundles without it. It does nothing unless the step is UnLoad.
        /// </summary>
        internal void LoadEntity( bool preloadAll = false)
        {
            if (this.loadStep != LoadStep.UnLoad)
            {
                return;
            }
            //load dependency entity
            for (int i = 0; i < dependencies.Count; i++)
            {
                // A dependency returns at once if an earlier caller has already moved it past
                // UnLoad.
                dependencies[i].LoadEntity( preloadAll );
            }
            //load atlas
            var path = AssetsConst.GetAssetGlobalStoragePath();
            for (int i = 0; i < meta.atlas.Count; i++)
            {
                var altasName = meta.atlas[i];
                // An atlas that GlobalAssetsLoader can supply is only recorded for release.
                // Otherwise the bundle file is opened and all its atlases are collected, and a
                // file that fails to open is skipped with no record.
                if (GlobalAssetsLoader.TryLoad(altasName))
                {
                    globalAssetBundles.Add(altasName);
                    continue;
                }
                var fullFile = Path.Combine(path, altasName);
                var atlasBundle = AssetBundle.LoadFromFile(fullFile);
                if (atlasBundle != null)
                {
                    var info = new AssetBundleInfo(atlasBundle, true);
                    var atlas = atlasBundle.LoadAllAssets<SpriteAtlas>();
                    for (int j = 0; j < atlas.Length; j++)
                    {
                        info.atlas.Add(atlas[j]);
                    }
                    AddBundleInfo(info);
                }
            }
            //load fonts
            var fontPath = AssetsConst.GetAssetGlobalStoragePath();
            for (int i = 0; i < meta.fonts.Count; i++)
            {
                var fontAltname = meta.fonts[i];
                // Same handling as the atlas loop, applied to font bundles.
                if (GlobalAssetsLoader.TryLoad(fontAltname))
                {
                    globalAssetBundles.Add(fontAltname);
                    continue;
                }
                var fullFile = Path.Combine(fontPath, fontAltname);
                var fontBundle = AssetBundle.LoadFromFile(fullFile);
                if (fontBundle != null)
                {
                    var info = new AssetBundleInfo(fontBundle, true);
                    var fonts = fontBundle.LoadAllAssets<Font>();
                    for (int j = 0; j < fonts.Length; j++)
                    {
                        info.fonts.Add(fonts[j]);
                    }
                    AddBundleInfo(info);
                }
            }
            //load resources
            var bundleName = AssetsConst.GetReourcesBundleName(name);
            if (File.Exists(Path.Combine(assetPath, bundleName)))
            {
                LoadBundle(bundleName, true);
            }
            //load scenes
            for (int i = 0; i < entityMapping.elements.Length; i++)
            {
                var fileData = entityMapping.elements[i];
                var packType = AssetsConst.GetAssetPackTypeByBundleName(fileData.name);
                if (packType == AssetsConst.AssetPackType.Scene)
                {
                    LoadBundle(fileData.name, true);
                }
            }
            if (preloadAll)
            {
                //load prefab
                for (int i = 0; i < entityMapping.elements.Length; i++)
                {
                    var fileData = entityMapping.elements[i];
                    var packType = AssetsConst.GetAssetPackTypeByBundleName(fileData.name);
                    if (packType == AssetsConst.AssetPackType.Prefab)
                    {
                        LoadBundle(fileData.name, false);
                    }
                }
            }

            SetLoadStep(LoadStep.Loaded);
        }

        /// <summary>
        /// When Loaded, it calls back at once with (true, 1). When Loading, it takes over the
        /// reporter and recounts the total from the requests still pending, restarting the loaded
        /// count at zero, so progress from then on covers only the rest. When UnLoad, it gathers
        /// requests for the whole tree and starts the coroutine; with no requests the coroutine
        /// ends before its first yield, so the callback fires inside this call.
        /// </summary>
        internal void LoadEntityAsync(Action<bool, float> callback, bool preloadAll = false)
        {
            if(loadStep== LoadStep.Loaded)
            {
                callback(true, 1.0f);
                return;
            }
            else if(loadStep == LoadStep.Loading)
            {
                asyncLoadingReporter = callback;
                CalculateAsyncSize();
                return;
            }

            asyncLoadingReporter = callback;
            asyncLoadingRequests = GetAllAssetBundleRequests(preloadAll);
            monoLoader.StartCoroutine(ILoadEntityAsync());
        }

        /// <summary>
        /// Builds the request list for this entity and its dependencies, dependencies first, and an
        /// entity past UnLoad adds nothing. A bundle already queued by this entity or any
        /// dependency, as HasProcessBundle sees it, is not queued again. Resources, scene and
        /// prefab bundles that HasLoadBundle already finds are skipped; each of the others is
        /// queued together with its non-global manifest dependencies.
        /// </summary>
        private List<AssetBundleRequestInfo> GetAllAssetBundleRequests(bool preloadAll = false)
        {
            if (this.loadStep != LoadStep.UnLoad)
            {
                return new List<AssetBundleRequestInfo>();
            }
            // This clears only this entity's own list; each dependency clears its own list in its
            // recursive call before it queues anything.
            processingBundles.Clear();
            List<AssetBundleRequestInfo> allRequests = new List<AssetBundleRequestInfo>();
            for (int i = 0; i < dependencies.Count; i++)
            {
                var dep = dependencies[i];
                if (dep != null)
                {
                    allRequests.AddRange(dep.GetAllAssetBundleRequests( preloadAll));
                }
            }
            //load atlas
            var path = AssetsConst.GetAssetGlobalStoragePath();
            if (meta.atlas != null)
            {
                for (int i = 0; i < meta.atlas.Count; i++)
                {
                    var altasName = meta.atlas[i];
                    if (GlobalAssetsLoader.TryLoad(altasName))
                    {
                        globalAssetBundles.Add(altasName);
                        continue;
                    }
                    if (HasProcessBundle( altasName))
                    {
                        continue;
                    }
                    var fullFile = Path.Combine(path, altasName);
                    AddRequest(ref allRequests,altasName, fullFile, AssetsConst.AssetPackType.Altas);
                }
            }
            //load fonts
            var fontPath = AssetsConst.GetAssetGlobalStoragePath();
            if (meta.fonts != null)
            {
                for (int i = 0; i < meta.fonts.Count; i++)
                {
                    var fontAltname = meta.fonts[i];
                    if (GlobalAssetsLoader.TryLoad(fontAltname))
                    {
                        globalAssetBundles.Add(fontAltname);
                        continue;
                    }
                    if (HasProcessBundle(fontAltname))
                    {
                        continue;
                    }
                    var fullFile = Path.Combine(fontPath, fontAltname);
                    AddRequest(ref allRequests,fontAltname, fullFile, AssetsConst.AssetPackType.Font);
                }
            }
            //load resources
            var bundleName = AssetsConst.GetReourcesBundleName(this.name);
            if (!HasLoadBundle(bundleName))
            {
                // Example: for a resources bundle whose manifest lists one local and one global
                // dependency, PreloadBunle returns the resources bundle and the local one. The
                // global one is not queued, and the request waits until GlobalAssetsLoader has it.
                string[] depFiles = PreloadBunle(bundleName);
                for (int i = 0; i < depFiles.Length; i++)
                {
                    var fileName = depFiles[i];
                    var fullFile = Path.Combine(assetPath, fileName);
                    if (HasProcessBundle(fileName))
                    {
                        continue;
                    }
                    AddRequest(ref allRequests,fileName, fullFile, AssetsConst.AssetPackType.None);
                }
            }
            //load scenes
            for (int i = 0; i < entityMapping.elements.Length; i++)
            {
                var fileData = entityMapping.elements[i];
                var packType = AssetsConst.GetAssetPackTypeByBundleName(fileData.name);
                if (packType == AssetsConst.AssetPackType.Scene && !HasLoadBundle(fileData.name))
                {
                    string[] depFiles = PreloadBunle(fileData.name);
                    for (int j = 0; j < depFiles.Length; j++)
                    {
                        var fileName = depFiles[j];
                        var fullFile = Path.Combine(assetPath, fileName);
                        if (HasProcessBundle(fileName))
                        {
                            continue;
                        }
                        AddRequest(ref allRequests, fileName, fullFile, AssetsConst.AssetPackType.None);
                    }
                }
            }

            if (preloadAll)
            {
                //load prefab
                for (int i = 0; i < entityMapping.elements.Length; i++)
                {
                    var fileData = entityMapping.elements[i];
                    var packType = AssetsConst.GetAssetPackTypeByBundleName(fileData.name);
                    if (packType == AssetsConst.AssetPackType.Prefab && !HasLoadBundle(fileData.name))
                    {
                        string[] depFiles = PreloadBunle(fileData.name);
                        for (int j = 0; j < depFiles.Length; j++)
                        {
                            var fileName = depFiles[j];
                            var fullFile = Path.Combine(assetPath, fileName);
                            if (HasProcessBundle(fileName))
                            {
                                continue;
                            }
                            AddRequest(ref allRequests, fileName, fullFile, AssetsConst.AssetPackType.None);
                        }
                    }
                }
            }

            return allRequests;
        }

        /// <summary>
        /// Queues one bundle file and skips a missing file without error. The file's byte length
        /// becomes the request's weight in the progress fraction, and the name goes into
        /// processingBundles so later lookups in this pass skip it. A pack type of None is resolved
        /// from the bundle name.
        /// </summary>
        private void AddRequest(ref List<AssetBundleRequestInfo> requests ,string bundleName, string bundlePath , AssetsConst.AssetPackType assetPackType )
        {
            if (!File.Exists(bundlePath))
            {
                return;
            }
            var fileInfo = new FileInfo(bundlePath);
            long size = fileInfo.Length;
            processingBundles.Add(bundleName);
            if(assetPackType == AssetsConst.AssetPackType.None)
            {
                assetPackType = AssetsConst.GetAssetPackTypeByBundleName(bundleName);
            }
            requests.Add(new AssetBundleRequestInfo(this, bundleName, bundlePath, size, assetPackType));
        }

        /// <summary>
        /// One bundle loaded over several frames. The coroutine polls IsDone each frame and, once
        /// it returns true, calls Load to record the result on the owning entity.
        /// </summary>
        class AssetBundleRequestInfo
        {
            public string bundleName;
            public AssetsConst.AssetPackType assetPackType;
            public UnityEngine.Object[] allAsset = new UnityEngine.Object[0];
            public AssetBundle bundle;
            public long size;
            /// <summary>
            /// Bytes counted as loaded so far: a 1000-byte file at progress 0.4 gives 400. progress
            /// moves only while the file load runs, so loading the atlas and font assets adds
            /// nothing.
            /// </summary>
            public long loaded {
                get
                {
                    return (long)(size * progress);
                }
            }
            private AssetEntity entity;
            private string bundlePath;
            private float progress;
            private AssetBundleRequest assetRequest;
            private AssetBundleCreateRequest bundleRequest;
            private bool isDone;
            private int step;
            private bool assetLoaded;
            private string[] dependencies;
            private bool isGlobal;

            internal AssetBundleRequestInfo(AssetEntity entity ,string bundleName, string bundlePath ,long size, AssetsConst.AssetPackType assetPackType)
            {
                this.entity = entity;
                this.bundleName = bundleName;
                this.bundlePath = bundlePath;
                this.assetPackType = assetPackType;
                this.size = size;
                // Passed to every AssetBundleInfo that Load builds; a global bundle whose load
                // failed is not recorded at all.
                isGlobal = AssetsConst.IsGlobalAssets(bundleName);
                // Only resource and prefab bundles wait on manifest dependencies, and without a
                // bundle manifest they wait on none.
                if (assetPackType == AssetsConst.AssetPackType.Resource || assetPackType == AssetsConst.AssetPackType.Prefab )
                {
                    if (entity.bundleManifest != null)
                    {
                        dependencies = entity.bundleManifest.GetAllDependencies(bundleName);
                    }
                }
            }

            internal bool IsDone()
            {
                if (isDone)
                {
                    return true;
                }
                switch( step)
                {
                    // Step 0: wait until every manifest dependency is present, global ones in
                    // GlobalAssetsLoader and local ones in the entity's tree, then start the
                    // asynchronous file load.
                    case 0:
                        //check dependecies
                        if(dependencies!= null && dependencies.Length > 0 )
                        {
                            for (int i = 0; i < dependencies.Length; i++)
                            {
                                var dep = dependencies[i];
                                if (AssetsConst.IsGlobalAssets(dep))
                                {
                                    if (!GlobalAssetsLoader.HasLoad(dep))
                                    {
                                        return false;
                                    }
                                }
                                else
                                {
                                    if (!entity.HasLoadBundle(dep))
                                    {
                                        return false;
                                    }
                                }
                            }
                        }
                        try
                        {
                            bundleRequest = AssetBundle.LoadFromFileAsync(bundlePath);
                            step++;
                        }
                        catch(Exception error)
                        {
                            // On an exception the request ends as done without a bundle, and Load
                            // still runs for it and records it by its name alone.
                            isDone = true;
                            Debug.LogErrorFormat("LoadAssetBundle {0} form file error : {1} ",bundleName,error.Message);
                        }
                        return false;
                    // Step 1: report file progress until the file load ends. Atlas and font
                    // bundles then start loading all assets of their type, and other bundles
                    // finish here.
                    case 1:
                        if (!bundleRequest.isDone)
                        {
                            progress = bundleRequest.progress;
                            return false;
                        }
                        if( bundleRequest.assetBundle != null)
                        {
                            bundle = bundleRequest.assetBundle;
                            Type requestType = null;
                            if (assetPackType == AssetsConst.AssetPackType.Altas)
                            {
                                requestType = typeof(SpriteAtlas);
                            }
                            else if (assetPackType == AssetsConst.AssetPackType.Font)
                            {
                                requestType = typeof(Font);
                            }
                            if (requestType != null)
                            {
                                try
                                {
                                    assetRequest = bundleRequest.assetBundle.LoadAllAssetsAsync(requestType);
                                    step++;
                                }
                                catch (Exception error)
                                {
                                    isDone = true;
                                    Debug.LogErrorFormat("LoadAssets form AssetBundle {0} error : {1} ", bundleName, error.Message);
                                }
                                return false;
                            }
                        }
                        // A bundle with no asset load to do, or a null bundle, finishes here with
                        // isDone still false; this is fine because the caller removes it at once.
                        // Load then records a failed bundle by its name alone.
                        return true;
                    // Step 2: keep the loaded assets so that Load can sort them into atlases or
                    // fonts.
                    case 2:
                        if (!assetRequest.isDone)
                        {
                            return false;
                        }
                        allAsset = assetRequest.allAssets;
                        isDone = true;
                        step++;
                        return true;
                    default:
                        return true;
                }
            }

            /// <summary>
            /// Records the finished bundle through AddBundleInfo. Atlas and font bundles carry the
            /// assets of their type taken from allAsset, and the other bundles carry none.
            /// </summary>
            internal void Load()
            {
                if (bundle == null)
                {
                    // Recorded without a bundle, as the synchronous load records a failed one, so
                    // bundles that depend on it stop waiting.
                    if (!isGlobal)
                    {
                        entity.assetBundles[bundleName] = new AssetBundleInfo();
                    }
                    return;
                }
                if(assetPackType == AssetsConst.AssetPackType.Altas)
                {
                    var info = new AssetBundleInfo( bundle, isGlobal , false);
                    for (int j = 0; j < allAsset.Length; j++)
                    {
                        // allAsset is still empty when the asset load threw, so such a bundle is
                        // recorded without atlases.
                        var altas = allAsset[j] as SpriteAtlas;
                        if (altas != null)
                        {
                            info.atlas.Add(altas);
                            Debug.LogFormat("AssetEntity {0} Load Atlas {1}.", entity.name, altas.tag);
                        }
                    }
                    entity.AddBundleInfo(info);
                }else if(assetPackType == AssetsConst.AssetPackType.Font)
                {
                    var info = new AssetBundleInfo(bundle, isGlobal, false);
                    for (int j = 0; j < allAsset.Length; j++)
                    {
                        var font = allAsset[j] as Font;
                        if (font != null)
                        {
                            info.fonts.Add(font);
                            Debug.LogFormat("AssetEntity {0} Load Font {1}.", entity.name, font.name);
                        }
                    }
                    entity.AddBundleInfo(info);
                }else if( assetPackType == AssetsConst.AssetPackType.Resource || assetPackType == AssetsConst.AssetPackType.Scene)
                {
                    var info = new AssetBundleInfo(bundle, isGlobal, true);
                    entity.AddBundleInfo(info);
                }else
                {
                    var info = new AssetBundleInfo(bundle ,isGlobal , false);
                    entity.AddBundleInfo(info);
                }
            }
        }

        /// <summary>
        /// Totals the sizes of the pending requests and restarts the loaded count at zero. Example:
        /// pending files of 100, 200 and 300 bytes give a total of 600.
        /// </summary>
        private void CalculateAsyncSize()
        {
            asyncLoadingTotalSize = 0;
            asyncLoadingLoadedSize = 0;
            for (int i = asyncLoadingRequests.Count - 1; i >= 0; --i)
            {
                asyncLoadingTotalSize += asyncLoadingRequests[i].size;
            }
        }

        /// <summary>
        /// Polls every pending request once per frame until none is left, walking from the end of
        /// the list so that RemoveAt keeps the indices valid. A done request is loaded, its full
        /// size is added to the loaded count, and it is removed; a request still running adds its
        /// partial bytes. Example: with a total of 600, a finished 300-byte file plus 100- and
        /// 200-byte files at 0.5 and 0.25 gives (300 + 50 + 50) / 600, about 0.67.
        /// </summary>
        private IEnumerator ILoadEntityAsync()
        {
            //calculate total byte
            CalculateAsyncSize();

            if (asyncLoadingRequests != null && asyncLoadingRequests.Count > 0)
            {
                SetLoadStep(LoadStep.Loading);
                while (asyncLoadingRequests.Count > 0)
                {
                    long asyncLoadingProcessingSize = 0;
                    for (var i = asyncLoadingRequests.Count - 1; i >= 0; --i)
                    {
                        AssetBundleRequestInfo request = asyncLoadingRequests[i];
                        if (request.IsDone())
                        {
                            request.Load();
                            asyncLoadingLoadedSize += request.size;
                            asyncLoadingRequests.RemoveAt(i);
                        }
                        else
                        {
                            asyncLoadingProcessingSize += request.loaded;
                        }
                    }
                    float progress = (float)(asyncLoadingLoadedSize + asyncLoadingProcessingSize) / asyncLoadingTotalSize;
                    SetAsyncLoadingProgress(false, progress);
                    yield return null;
                }
            }
            // Only this entity's processing names are cleared here; each dependency keeps the
            // names it queued.
            processingBundles.Clear();
            SetAsyncLoadingProgress(true, 1.0f);
            Debug.LogFormat("AssetEntity {0} LoadAsync Completed", name);
            // Marks this entity and all its dependencies Loaded.
            SetLoadStep(LoadStep.Loaded);
        }

        private void SetAsyncLoadingProgress(bool isDone,float progress)
        {
            if (asyncLoadingReporter != null)
            {
                asyncLoadingReporter(isDone, progress);
            }
        }

        /// <summary>
        /// Recurses without a visited set, so a dependency shared by two branches is set once for
        /// each path that reaches it.
        /// </summary>
        private void SetLoadStep( LoadStep step)
        {
            loadStep = step;
            for (int i = 0; i < dependencies.Count; i++)
            {
                if (dependencies[i] != null)
                {
                    dependencies[i].SetLoadStep(step);
                }
            }
        }

        /// <summary>
        /// Returns the bundle name first, then those of its manifest dependencies that are not
        /// global. Without a bundle manifest it returns only the name itself.
        /// </summary>
        private string[] PreloadBunle(string bundleName)
        {
            List<string> depFileList = new List<string>();
            depFileList.Add(bundleName);
            if (bundleManifest != null)
            {
                var depends = bundleManifest.GetAllDependencies(bundleName);
                for (int j = 0; j < depends.Length; j++)
                {
                    if (!AssetsConst.IsGlobalAssets(depends[j]))
                    {
                        depFileList.Add(depends[j]);
                    }
                }
            }
            return depFileList.ToArray();
        }

        /// <summary>
        /// Global bundles go to GlobalAssetsLoader and are listed for release. Local ones are keyed
        /// by the bundle's own name, and a second bundle under a name already present is not added
        /// to the map.
        /// </summary>
        private void AddBundleInfo(AssetBundleInfo info)
        {
            if (info == null)
            {
                return;
            }
            if (info.isGlobal)
            {
                globalAssetBundles.Add(info.bundle.name);
                GlobalAssetsLoader.AddBundleInfo(info);
            }
            else
            {
                if (!assetBundles.ContainsKey(info.bundle.name))
                {
                    assetBundles.Add(info.bundle.name, info);
                }
            }

        }

        /// <summary>
        /// Depth-first search for the named entity in this tree; it returns null when none matches.
        /// </summary>
        internal AssetEntity GetAssetEntity(string entityName)
        {
            if (this.name == entityName)
            {
                return this;
            }
            for (int i = 0; i < dependencies.Count; i++)
            {
                var entity = dependencies[i];
                var rt = entity.GetAssetEntity(entityName);
                if (rt != null)
                {
                    return rt;
                }
            }
            return null;
        }

        /// <summary>
        /// The first non-null result wins, with this entity searched before its dependencies. A
        /// path missing from this entity's mapping still logs a warning here before the
        /// dependencies are searched.
        /// </summary>
        public T LoadAsset<T>(string path) where T : UnityEngine.Object
        {
            T rt = this.loadAsset<T>(path);
            if (rt != null)
            {
                return rt;
            }
            for (int i = 0; i < dependencies.Count; i++)
            {
                rt = dependencies[i].LoadAsset<T>(path);
                if (rt != null)
                {
                    return rt;
                }
            }
            return rt;
        }

        /// <summary>
        /// Maps the path to a bundle name and opens that bundle with its dependencies, without
        /// keep. It then loads the asset by file name, and failing that scans the bundle's asset
        /// names for the lowercased, trimmed path. Example: for UI/Main.prefab it tries Main.prefab
        /// first, then any asset name containing ui/main.prefab.
        /// </summary>
        private T loadAsset<T>(string path) where T : UnityEngine.Object
        {
            if (entityMapping == null)
            {
                Debug.LogWarningFormat("entityMapping is null ,please check the asset entity pack!");
                return null;
            }
            string assetbundleName = entityMapping.GetAssetBundleName(path);
            if (string.IsNullOrEmpty(assetbundleName))
            {
                Debug.LogWarningFormat("Entity {0} get asset path {1} is null or empty", this.name, path);
                return null;
            }
            // Each call raises the use counts of the bundle and of its local dependencies by one.
            var bundle = LoadBundle(assetbundleName, false);
            if (bundle == null || bundle.bundle == null)
            {
                Debug.LogErrorFormat("Load AssetBundle From File {0} Failed!", assetbundleName);
                return null;
            }
            var name = System.IO.Path.GetFileName(path);
            T asset = bundle.bundle.LoadAsset<T>(name);
            if (asset == null)
            {
                var allAsset = bundle.bundle.GetAllAssetNames();
                string lowerPath = path.ToLower().Trim();
                foreach (var n in allAsset)
                {

                    if (n.Contains(lowerPath))
                    {
                        asset = bundle.bundle.LoadAsset<T>(n);
                        if (asset != null)
                        {
                            break;
                        }
                    }
                }
            }
            if (asset == null)
            {
                Debug.LogErrorFormat("Cannot Find Asset Named:{0} in bundle :{1}", path, assetbundleName);
            }
            return asset;
        }

        /// <summary>
        /// Opens the local manifest dependencies before the bundle itself, so that references into
        /// them can resolve when the bundle's assets load.
        /// </summary>
        private AssetBundleInfo LoadBundle( string bundleName, bool keep)
        {
            if (bundleManifest != null)
            {
                var deps = bundleManifest.GetAllDependencies(bundleName);
                for (int i = 0; i < deps.Length; i++)
                {
                    this.LoadDependency(deps[i], keep);
                }
            }
            return this.LoadAssetBundle(bundleName, keep);
        }

        /// <summary>
        /// Counts uses per bundle. The file is opened only when the count is zero or less, and keep
        /// is stored only when the entry is first made. A failed open leaves bundle null while the
        /// count still rises, so later calls return the same entry without reopening the file.
        /// </summary>
        private AssetBundleInfo LoadAssetBundle(string bundleName, bool keep)
        {
            AssetBundleInfo info = null;
            if (!this.assetBundles.TryGetValue(bundleName, out info))
            {
                info = new AssetBundleInfo();
                info.keepInMemery = keep;
                assetBundles.Add(bundleName, info);
            }
            if (info.count <= 0)
            {
                string bundlePath = System.IO.Path.Combine(assetPath, bundleName);
                info.bundle = UnityEngine.AssetBundle.LoadFromFile(bundlePath);
                Debug.Log("Load AssetBundle :" + bundleName);
            }
            info.count++;
            return info;
        }

        /// <summary>
        /// Uses the same counting as LoadAssetBundle for one dependency. Global names are skipped,
        /// and files are opened only from this entity's storage path.
        /// </summary>
        private void LoadDependency(string dependentName, bool keep)
        {
            if (AssetsConst.IsGlobalAssets(dependentName))
            {
                return;
            }
            AssetBundleInfo info = null;
            if (!assetBundles.TryGetValue(dependentName, out info))
            {
                info = new AssetBundleInfo();
                info.keepInMemery = keep;
                assetBundles.Add(dependentName, info);
            }
            if (info.count <= 0)
            {
                string bundlePath = System.IO.Path.Combine(assetPath, dependentName);
                info.bundle = UnityEngine.AssetBundle.LoadFromFile(bundlePath);
                Debug.Log("Load Dependency :" + dependentName);
            }
            info.count++;
        }

        /// <summary>
        /// True when the name is a key in the bundle map of this entity or of any dependency, even
        /// if that bundle's file failed to open.
        /// </summary>
        internal bool HasLoadBundle(string bundleName)
        {
            if (assetBundles.ContainsKey(bundleName))
            {
                return true;
            }
            for (int i = 0; i < dependencies.Count; i++)
            {
                if (dependencies[i].HasLoadBundle(bundleName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// True when the name has been queued in the current pass by this entity or by any
        /// dependency.
        /// </summary>
        internal bool HasProcessBundle(string bundleName )
        {
            if( processingBundles.Contains(bundleName))
            {
                return true;
            }
            for(int i = 0; i < dependencies.Count; i++)
            {
                if( dependencies[i].HasProcessBundle(bundleName))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Resolves the script's output file name under the script folder. It returns the full path
        /// from the first entity in the tree that has the file, or null when none has it.
        /// </summary>
        public string LoadScript(string scriptPath)
        {
            string scriptName = AssetsConst.GetOutputScriptName(scriptPath);
            string assetScriptPath = Path.Combine(AssetsConst.AssetScriptFolderName, scriptName);
            return this.loadScript( scriptPath ,assetScriptPath);
        }

        private string loadScript(string scriptPath ,string filePath)
        {
            string scriptFile = Path.Combine( assetPath, filePath);
            if (File.Exists(scriptFile))
            {
                // The script path is recorded on the entity whose folder holds the file, so that
                // entity's Release un-requires it; a repeated call records it again.
                luaLoadedPackages.Add(scriptPath);
                return scriptFile;
            }
            for (int i = 0; i < dependencies.Count; i++)
            {
                var script = dependencies[i].loadScript(scriptPath ,filePath);
                if (script != null)
                {
                    return script;
                }
            }
            return null;
        }

        /// <summary>
        /// Drops one hold; only the last one releases, once: dependencies first, then the atlas
        /// callback is unhooked, then global and local bundles go with Unload(true), which also
        /// destroys assets loaded from them, and finally the Lua modules are un-required.
        /// </summary>
        public void Release()
        {
            if (--holders != 0)
            {
                return;
            }
            for (int i = 0; i < dependencies.Count; i++)
            {
                dependencies[i].Release();
            }
            SpriteAtlasManager.atlasRequested -= AtlasRequested;
            GlobalAssetsLoader.Unload( globalAssetBundles.ToArray());
            globalAssetBundles.Clear();
            foreach (var item in assetBundles)
            {
                item.Value.Unload(true);
            }
            assetBundles.Clear();
            for (int i = 0; i < luaLoadedPackages.Count; i++)
            {
                Blocks.Lua.LuaMain.I.UnRequire(this.luaLoadedPackages[i]);
            }
            luaLoadedPackages.Clear();
            Debug.Log("Release AssetEntity :" + name);
        }
    }
}
