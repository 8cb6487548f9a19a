/*
 * Static helpers exposed to Lua that load assets by path through AssetsLoader.I: the raw bytes of
 * a TextAsset, the TextAsset itself, or a ScriptableAssets object.
 */
using Blocks;
using UnityEngine;
using XLua;

namespace Blocks.Lua
{
    [LuaCallCSharp(GenFlag.No)]
    public static class LuaAssets
    {
        public static byte[] LoadBinary(string path)
        {
            var textAsset = AssetsLoader.I.LoadAsset<TextAsset>(path);
            // A missing asset gives null here rather than an exception.
            if (textAsset == null)
                return null;
            return textAsset.bytes;
        }

        public static TextAsset LoadTextAssets(string path)
        {
            return AssetsLoader.I.LoadAsset<TextAsset>(path);
        }

        public static ScriptableAssets LoadCustomAssets(string path)
        {
            return AssetsLoader.I.LoadAsset<ScriptableAssets>(path);
        }
    }
}
