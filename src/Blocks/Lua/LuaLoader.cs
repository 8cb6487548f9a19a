/*
 * Picks the script loader for the configured Assets.I.scriptLoadType: StorageLoader for
 * StorageAssets, and DevelopLoader for Resources and any other type. It then hands that loader to
 * xLua as a custom loader, and Load only forwards to it.
 */
using Blocks;
using UnityEngine;
using XLua;

namespace Blocks.Lua
{
    public class LuaLoader
    {
        public Signature signature;
        ILuaLoader loader;
        ILuaLoader defaultLoader;

        public LuaLoader()
        {
            switch (Assets.I.scriptLoadType)
            {
                case AssetLoadType.Resources:
                    loader = new DevelopLoader();
                    break;
                case AssetLoadType.StorageAssets:
                    loader = new StorageLoader();
                    break;
                default:
                    loader = new DevelopLoader();
                    break;
            }
            defaultLoader = new StreamingLoader();
        }

        public byte[] Load(ref string filepath)
        {
            return loader.Load(ref filepath);
        }

        /// <summary>
        /// Lets a LuaLoader be passed wherever a LuaEnv.CustomLoader delegate is expected.
        /// </summary>
        public static implicit operator LuaEnv.CustomLoader(LuaLoader loader)
        {
            return new LuaEnv.CustomLoader(loader.Load);
        }
    }
}
