/*
 * Loads named asset packages ("entities") on demand and serves assets and signed scripts from them
 * through a lazily created singleton. Loaded entities sit on a stack, and a new load replaces the
 * top entity unless that one was loaded with keep set. A replaced entity moves into a bounded
 * pool, where a later request for the same name can pick it up again without building it anew.
 * Asset, script and entity lookups walk the stack from the most recent push down, while in
 * Resources mode most calls go straight to Unity's Resources instead. Flush releases the pool, and
 * CleanUp releases both the pool and the stack.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace Blocks
{
    public class AssetsLoader
    {
        /// <summary>
        /// Entities in use. Enumeration starts at the most recently pushed one, so the newest
        /// entity wins every name lookup.
        /// </summary>
        private Stack<AssetEntity> entities = new Stack<AssetEntity>();
        /// <summary>
        /// Entities taken off the stack, with the oldest at index 0. They stay loaded until
        /// PopEntityStack pushes them out or Flush releases them.
        /// </summary>
        private List<AssetEntity> entitiesPool = new List<AssetEntity>();
        /// <summary>
        /// Pool limit. With a value of 0 the pool still holds one entity; see PopEntityStack.
        /// </summary>
        private int m_EntitiesPoolSize = 5;

        public int entitiesPoolSize
        {
            get { return m_EntitiesPoolSize; }
            set { m_EntitiesPoolSize = value; }
        }

        /// <summary>
        /// Null unless a non-empty public key was present when the instance was built. LoadScripts
        /// refuses to run without it.
        /// </summary>
        public Signature signature;

        static AssetsLoader m_Instance;

        /// <summary>
        /// Created on first access, and the constructor reads Assets.I, so Assets.I must be usable
        /// by then.
        /// </summary>
        public static AssetsLoader I
        {
            get
            {
                if (m_Instance == null)
                {
                    m_Instance = new AssetsLoader();
                }
                return m_Instance;
            }
        }

        public AssetsLoader()
        {
            string publicKey = Assets.I.publicKey == null ? null : Assets.I.publicKey.text;
            if (!string.IsNullOrEmpty(publicKey))
            {
                signature = new Signature(publicKey);
            }
        }

        /// 请求加载游戏实体，同步。
        public bool LoadEntity(string entityName, bool keep = false, bool preloadAll = false)
        {
            // In Resources mode there are no entities to load, so the request counts as done.
            if (Assets.I.assetLoadType == AssetLoadType.Resources)
            {
                return true;
            }

            if (string.IsNullOrEmpty(entityName))
            {
                return false;
            }

            // Returns the cached, pooled or newly created entity, already pushed onto the stack.
            AssetEntity entity = loadEntity(entityName, keep);
            if (entity == null)
            {
                return false;
            }
            if (entity.broken)
            {
                return false;
            }
            entity.LoadEntity(preloadAll);
            return true;
        }

        /// 请求加载游戏实体，异步，分加载和反序列化
        public bool LoadEntityAsync(string entityName, Action<bool, float> callback, bool keep = false, bool preloadAll = false)
        {
            // Every early exit still calls the callback with (true, 1.0f), so a caller waiting on
            // it is released; only the return value shows a failure.
            if (Assets.I.assetLoadType == AssetLoadType.Resources)
            {
                callback(true, 1.0f);
                return true;
            }

            if (string.IsNullOrEmpty(entityName))
            {
                callback(true, 1.0f);
                return false;
            }

            AssetEntity entity = loadEntity(entityName, keep);
            if (entity == null)
            {
                callback(true, 1.0f);
                return false;
            }
            if (entity.broken)
            {
                callback(true, 1.0f);
                return false;
            }

            // From here on, the entity reports progress through the callback itself.
            entity.LoadEntityAsync(callback, preloadAll);
            return true;
        }

        /// <summary>
        /// Resolves a name to an entity by checking the stack first, then the pool, then creating a
        /// new AssetEntity. A hit on the stack returns at once without changing its keep flag or
        /// the stack order.
        /// </summary>
        private AssetEntity loadEntity(string entityName, bool keep = false)
        {
            //查找缓存，如果已经加载，直接返回该实体
            foreach (var e in entities)
            {
                if (e.name == entityName)
                {
                    return e;
                }
            }

            AssetEntity entity = null;
            //查找实体池，如果存在，直接使用该实体，并从实体池移除
            for (int i = entitiesPool.Count - 1; i >= 0; i--)
            {
                var e = entitiesPool[i];
                if (e.name == entityName)
                {
                    entity = e;
                    entitiesPool.RemoveAt(i);
                }
            }

            //池中不存在实体，新建该实体
            if (entity == null)
            {
                entity = new AssetEntity(entityName);
            }

            if (entity == null)
            {
                return null;
            }

            if (entity.broken)
            {
                return null;
            }

            // Set before the push because this flag decides whether the next load may pop this
            // entity.
            entity.keepInMemery = keep;
            // Only the top is checked, so at most one entity leaves the stack per load. A kept top
            // stays, and the new entity lands above it.
            if (entities.Count > 0)
            {
                if (!entities.Peek().keepInMemery)
                {
                    PopEntityStack();
                }
            }
            entities.Push(entity);
            Debug.Log("Entities Stack Push Entity:" + entityName + " Stack Size:" + entities.Count);

            return entity;
        }

        /// <summary>
        /// 清理entities,并放到实体池中
        /// </summary>
        private void PopEntityStack()
        {
            // Example with entitiesPoolSize 5 and five pooled entities: pool[0] is released and
            // removed, then the popped entity is appended, leaving five. With size 0, the first
            // pop is simply added, and each later pop replaces the single entry.
            if (entitiesPool.Count >= entitiesPoolSize && entitiesPool.Count > 0)
            {
                var oldEntity = entitiesPool[0];
                if (oldEntity != null)
                {
                    oldEntity.Release();
                }
                entitiesPool.RemoveAt(0);
            }

            entitiesPool.Add(entities.Pop());
        }

        /// 请求加载资源，同步
        public T LoadAsset<T>(string path) where T : UnityEngine.Object
        {
            //转换路径名
            path = path.Replace('\\', '/');

            if (Assets.I.assetLoadType == AssetLoadType.Resources)
            {
                return Resources.Load<T>(path);
            }

            // The first entity to return a non-null asset wins, newest first.
            foreach (var entity in entities)
            {
                T t = entity.LoadAsset<T>(path);
                if (t != null)
                {
                    return t;
                }
            }

            Debug.LogWarningFormat("Cannot find resources {0}, please check the name is correct. or did you load the entity!", path);
            // Fallback to Resources, taken only after every entity missed.
            if (Assets.I.FromResIfLoadFailed)
            {
                return Resources.Load<T>(path);
            }

            return null;
        }

        public byte[] LoadScripts(string scriptName)
        {

            if (Assets.I.assetLoadType == AssetLoadType.Resources)
            {
                Debug.LogError("Cannot Load Scripts from AssetsLoader by Resources Type.");
                return null;
            }

            if (signature == null)
            {
                Debug.LogError("Has no signature");
                return null;
            }

            string scriptPath = null;
            // Each entity tries to resolve the name to a file path, and the first non-null path is
            // used.
            foreach (var entity in entities)
            {
                scriptPath = entity.LoadScript(scriptName);
                if (scriptPath != null)
                {
                    break;
                }
            }

            if (scriptPath == null)
            {
                Debug.LogWarning("Can't load script :" + scriptName);
                return null;
            }

            var buffer = File.ReadAllBytes(scriptPath);
            // The file bytes must pass signature verification before decryption; a null result
            // aborts the load.
            var verifyBytes = signature.LoadAndVerify(buffer, false);
            if (verifyBytes == null)
            {
                Debug.LogErrorFormat("Load Script {0} ,Verify Failed", scriptName);
                return null;
            }

            // The file name without its extension is passed to the decryption together with the
            // verified bytes.
            return AssetsCrypto.Decrypt(Path.GetFileNameWithoutExtension(scriptPath), verifyBytes);
        }

        public AssetEntity GetEntity(string entityName)
        {
            // Stack entities are asked first, then pooled ones, so a match on the stack shadows
            // one in the pool.
            foreach (var e in entities)
            {
                var entity = e.GetAssetEntity(entityName);
                if (entity != null)
                    return entity;
            }
            foreach (var e in entitiesPool)
            {
                var entity = e.GetAssetEntity(entityName);
                if (entity != null)
                    return entity;
            }
            return null;
        }

        /// <summary>
        /// Releases only the pooled entities; those on the stack stay loaded.
        /// </summary>
        public void Flush()
        {
            for (int i = 0; i < entitiesPool.Count; i++)
            {
                entitiesPool[i].Release();
            }
            entitiesPool.Clear();
        }

        /// <summary>
        /// Runs Flush first, then releases every stack entity, leaving both collections empty.
        /// </summary>
        public void CleanUp()
        {
            Flush();

            var itr = entities.GetEnumerator();
            while (itr.MoveNext())
            {
                itr.Current.Release();
            }
            entities.Clear();
        }

        public AssetEntity[] GetActiveEntities()
        {
            List<AssetEntity> activeEntities = new List<AssetEntity>();
            foreach (var entity in entities)
            {
                activeEntities.Add(entity);
                // Direct dependencies are appended unless already collected, but the stack
                // entities themselves are added without that check.
                for (int i = 0; i < entity.dependencies.Count; i++)
                {
                    AssetEntity item = entity.dependencies[i];
                    if (!activeEntities.Contains(item))
                    {
                        activeEntities.Add(item);
                    }
                }
            }
            return activeEntities.ToArray();
        }
    }
}
