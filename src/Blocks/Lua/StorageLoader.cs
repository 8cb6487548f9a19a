/*
 * Loads Lua script bytes by module name through AssetsLoader.I.LoadScripts.
 */
using Blocks;
using UnityEngine;
using XLua;

namespace Blocks.Lua
{
    public class StorageLoader : ILuaLoader
    {
        public byte[] Load(ref string filepath)
        {
           return AssetsLoader.I.LoadScripts(filepath);
        }
    }
}
