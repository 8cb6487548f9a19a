/*
 * Deletes, with all their contents, the subdirectories of the asset storage folder that belong to
 * no active entity. After AssetsLoader.I.Flush, the folder path of each active entity is built as
 * the storage path plus the entity name and kept.
 */
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;
using Blocks;

namespace Blocks
{
    public class AssetsRepairer : MonoBehaviour
    {
        public static void RepairDisactive()
        {
            string assetPath = AssetsConst.GetAssetStoragePath();
            AssetsLoader.I.Flush();
            var entities = AssetsLoader.I.GetActiveEntities();
            List<String> whiteList = new List<string>();
            for( int i = 0; i < entities.Length; i++)
            {
                string entPath = Path.Combine(assetPath, entities[i].name);
                whiteList.Add(entPath);
            }
            if (!Directory.Exists(assetPath))
            {
                return;
            }
            var dirs = Directory.GetDirectories(assetPath, "*.*");
            foreach (var dir in dirs)
            {
                // Directory paths are compared as exact strings against the built paths, so a
                // matching folder whose path is written differently is still deleted.
                if (!whiteList.Contains(dir))
                {
                    Directory.Delete(dir,true);
                }
            }
        }
        
    }
}
