/*
 * Tracks AssetBundles loaded for global use, with a reference count per bundle, and registers each
 * bundle's sprite atlases and fonts in tables keyed by atlas tag and font name. A bundle is added
 * once through AddBundleInfo, and later users call TryLoad to share it. Each Unload call drops one
 * reference, and the last one unregisters the bundle's atlases and fonts and then unloads the
 * bundle. Sprite atlas requests made before an atlas exists are stored and answered when a bundle
 * carrying that tag is added.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.U2D;

namespace Blocks
{
    /// <summary>
    /// One loaded bundle, the atlases and fonts taken from it, and the number of users still
    /// holding it.
    /// </summary>
    internal class AssetBundleInfo
    {
        internal AssetBundle bundle;
        internal List<SpriteAtlas> atlas = new List<SpriteAtlas>();
        internal List<Font> fonts = new List<Font>();
        internal int count;
        internal bool keepInMemery;
        internal bool isGlobal;

        internal AssetBundleInfo()
        {
        }

        internal AssetBundleInfo(AssetBundle bundle, bool isGlobal = false, bool keep = false)
        {
            this.bundle = bundle;
            this.isGlobal = isGlobal;
            this.keepInMemery = keep;
            // The creator counts as the first reference.
            this.count = 1;
        }

        /// <summary>
        /// True when the next non-forced Unload would release the bundle, meaning it is not kept
        /// and at most one reference is left.
        /// </summary>
        internal bool WillUnload()
        {
            if (keepInMemery)
            {
                return false;
            }

            if (count <= 1)
            {
                return true;
            }

            return false;
        }

        internal bool Unload(bool force = false)
        {
            if (force)
            {
                // A forced unload ignores both the keep flag and the count, and sets the count to
                // 0. A bundle that failed to load has nothing to unload.
                if (bundle != null)
                {
                    bundle.Unload(force);
                }
                count = 0;
                return true;
            }

            // Kept bundles ignore normal unloads, and their count stays unchanged.
            if (keepInMemery)
            {
                return false;
            }

            // Example: a count of 2 drops to 1 and the call returns false; a second call drops it
            // to 0, unloads the bundle together with the objects loaded from it, and returns true.
            count--;
            if (count == 0)
            {
                bundle.Unload(true);
                return true;
            }

            return false;
        }
    }

    internal static class GlobalAssetsLoader
    {
        /// <summary>
        /// Registered bundles keyed by bundle name, read by HasLoad and TryLoad.
        /// </summary>
        static Dictionary<string, AssetBundleInfo> globalBundles = new Dictionary<string, AssetBundleInfo>();

        static Dictionary<string, SpriteAtlas> atlasDict = new Dictionary<string, SpriteAtlas>();

        static Dictionary<string, Font> fontDict = new Dictionary<string, Font>();

        /// <summary>
        /// Callbacks waiting for an atlas tag, combined into one multicast delegate per tag.
        /// </summary>
        static Dictionary<string, Action<SpriteAtlas>> spriteAtlasRequests = new Dictionary<string, Action<SpriteAtlas>>();

        /// <summary>
        /// Succeeds only for a registered, non-null entry. It then adds a reference that the caller
        /// must later release through Unload.
        /// </summary>
        internal static bool TryLoad(string bundleName)
        {
            AssetBundleInfo info = null;
            if (globalBundles.TryGetValue(bundleName, out info))
            {
                if (info != null)
                {
                    info.count++;
                    return true;
                }
            }
            return false;
        }

        internal static bool HasLoad(string bundleName)
        {
            return globalBundles.ContainsKey(bundleName);
        }

        internal static void AddBundleInfo(AssetBundleInfo info)
        {
            // A second bundle with the same name is ignored entirely: its atlases and fonts are
            // not registered and no reference is added.
            if (!globalBundles.ContainsKey(info.bundle.name))
            {
                globalBundles.Add(info.bundle.name, info);

                for (int i = 0; i < info.atlas.Count; i++)
                {
                    AddAtlas(info.atlas[i]);
                }
                for (int i = 0; i < info.fonts.Count; i++)
                {
                    AddFont(info.fonts[i]);
                }
            }
        }

        /// <summary>
        /// Names that are not registered are skipped. A kept bundle never passes WillUnload, so it
        /// stays registered through this method.
        /// </summary>
        internal static void Unload(params string[] bundleNames)
        {
            for (int i = 0; i < bundleNames.Length; i++)
            {
                string bundleName = bundleNames[i];
                AssetBundleInfo info;
                if (globalBundles.TryGetValue(bundleName, out info))
                {
                    if (info == null)
                    {
                        continue;
                    }
                    // While other references remain, nothing is unregistered and only this
                    // reference is dropped, so a shared package is released by its last Unload.
                    if (!info.WillUnload())
                    {
                        info.Unload();
                        continue;
                    }

                    for (int j = 0; j < info.atlas.Count; j++)
                    {
                        var tag = info.atlas[j].tag;
                        // Only this package's own atlas is unregistered, not another's of the same tag.
                        if (atlasDict.ContainsKey(tag) && atlasDict[tag] == info.atlas[j])
                        {
                            atlasDict.Remove(tag);
                        }
                    }

                    for (int j = 0; j < info.fonts.Count; j++)
                    {
                        var fontName = info.fonts[j].name;
                        if (fontDict.ContainsKey(fontName) && fontDict[fontName] == info.fonts[j])
                        {
                            fontDict.Remove(fontName);
                        }
                    }

                    // Removed from the table before the bundle unloads, so HasLoad reports false
                    // afterwards.
                    globalBundles.Remove(bundleName);
                    info.Unload();
                }
            }
        }

        internal static SpriteAtlas GetSpriteAtlas(string atlasTag)
        {
            SpriteAtlas atlas = null;
            atlasDict.TryGetValue(atlasTag, out atlas);
            return atlas;
        }

        internal static void RequestSpriteAtlas(string atlasTag, Action<SpriteAtlas> callback)
        {
            SpriteAtlas atlas = null;
            // An atlas that is already registered is delivered at once, and no request is stored.
            if (atlasDict.TryGetValue(atlasTag, out atlas))
            {
                if (atlas != null)
                {
                    callback(atlas);
                    return;
                }
            }

            // Every caller's callback is stored for the tag, each one once.
            Action<SpriteAtlas> pending = null;
            spriteAtlasRequests.TryGetValue(atlasTag, out pending);
            // Subtracting first removes an earlier copy of the same delegate. On a first request,
            // null minus the callback is null, so the entry becomes just the callback.
            spriteAtlasRequests[atlasTag] = pending - callback + callback;
        }

        /// <summary>
        /// The first atlas registered under a tag wins. A later atlas with the same tag is not
        /// stored and triggers no callbacks.
        /// </summary>
        static void AddAtlas(SpriteAtlas atlas)
        {
            if (atlas == null)
            {
                return;
            }

            SpriteAtlas existAtlas = null;
            if (atlasDict.TryGetValue(atlas.tag, out existAtlas))
            {
                if (existAtlas != null)
                {
                    return;
                }
            }

            atlasDict.Add(atlas.tag, atlas);

            Action<SpriteAtlas> action = null;
            // The pending requests are invoked but stay in the dictionary, so they are called again
            // if an atlas with that tag is registered after an unload.
            if (spriteAtlasRequests.TryGetValue(atlas.tag, out action))
            {
                if (action != null)
                {
                    action(atlas);
                }
            }
        }

        /// <summary>
        /// As with AddAtlas, the first font under a name is kept and later fonts with that name are
        /// ignored.
        /// </summary>
        static void AddFont(Font font)
        {
            if (font == null)
            {
                return;
            }

            Font existFont = null;
            if (fontDict.TryGetValue(font.name, out existFont))
            {
                if (existFont != null)
                {
                    return;
                }
            }

            fontDict.Add(font.name, font);
        }
    }
}
