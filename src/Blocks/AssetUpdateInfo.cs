/*
 * Collects what one entity needs to update: its meta, its manifest, the entity and global elements
 * to fetch, and temporary download paths. Available checks that the required fields are present.
 * NeedUpdate reports whether anything is queued. GetUpdateSize sums the bytes to download.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Blocks
{
    /// <summary>
    /// 资源更新简要信息
    /// </summary>
    class AssetUpdateInfo
    {
        public string entityName;
        public bool fullPack;
        public AssetEntityMeta meta;
        public AssetEntityManifest manifest;
        public List<AssetEntityElement> elements = new List<AssetEntityElement>();
        public List<AssetGlobalElement> globalElements = new List<AssetGlobalElement>();

        public string downloadTempPath;
        public string downloadTempMetaPath;

        /// <summary>
        /// Checks meta, then manifest, then entityName, and stops at the first one missing with a
        /// warning.
        /// </summary>
        public bool Available()
        {
            if(meta == null)
            {
                Debug.LogWarning("AssetUpdateInfo meta is missing!");
                return false;
            }
            if(manifest == null)
            {
                Debug.LogWarning("AssetUpdateInfo manifest is missing!");
                return false;
            }
            if (string.IsNullOrEmpty(entityName))
            {
                Debug.LogWarning("AssetUpdateInfo entityName is null or empty!");
                return false;
            }
            return true;
        }

        public bool NeedUpdate()
        {
            // A full pack counts as an update even when both element lists are empty.
            return fullPack || elements.Count > 0 || globalElements.Count > 0;
        }

        public void CleanUp()
        {
            entityName = null;
            fullPack = false;
            meta = null;
            manifest = null;
            elements.Clear();
        }

        /// <summary>
        /// 浅拷贝一份创建副本
        /// </summary>
        /// <returns></returns>
        public AssetUpdateInfo Copy()
        {
            var ret = new AssetUpdateInfo();
            ret.entityName = entityName;
            ret.fullPack = fullPack;
            ret.meta = meta;
            ret.manifest = manifest;
            // The copy gets a new list, but it holds the same element objects, so a change to an
            // element shows in both copies.
            ret.elements.AddRange(elements);
            return ret;
        }

        /// <summary>
        /// 获得需要更新的大小
        /// </summary>
        /// <returns></returns>
        public long GetUpdateSize()
        {
            long size = 0;
            if (fullPack)
            {
                // Reads meta.size, so meta must be set when fullPack is true. For example, a full
                // pack with meta.size 500 plus elements of 100 and 50 gives 650. Global elements
                // are not counted.
                size += meta.size;
            }
            for(int i = 0; i < elements.Count; i++)
            {
                size += elements[i].size;
            }
            return size;
        }
    }
}
