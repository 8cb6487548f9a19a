/*
 * Resolves Lua module names to files during development. The constructor collects every folder
 * named LuaScripts below Assets/ once. Each load turns the dotted module name into a relative path
 * and returns the bytes of the first matching .lua file in those folders, or null after logging
 * the searched folders.
 */
using Blocks;
using UnityEngine;
using System.IO;
using XLua;

namespace Blocks.Lua
{
    public class DevelopLoader : ILuaLoader
    {
        const string DEFAULT_SEARCH_FOLDER = "LuaScripts";
        const string DEFAULT_SEARCH_EXTENSION = "lua";

        string[] customSearchFolders; //自定义搜索路径
        string searchFoldersStr = "";

        public DevelopLoader()
        {
            System.DateTime now = System.DateTime.Now;
            // The search is recursive, so nested LuaScripts folders are included too; when two
            // folders hold the same module, the one earlier in this array wins.
            customSearchFolders = Directory.GetDirectories("Assets/", DEFAULT_SEARCH_FOLDER, SearchOption.AllDirectories);
            if (customSearchFolders != null)
            {
                for (int idx = 0; idx < customSearchFolders.Length; idx++)
                {
                    searchFoldersStr += customSearchFolders[idx] + "\n";
                }

            }
            Debug.Log("Load spectify lua load folder finished! use " + (System.DateTime.Now - now).TotalMilliseconds + " ms");
        }

        public byte[] Load(ref string filepath)
        {
            return SearchFile(filepath);
        }

        byte[] SearchFile(string filepath)
        {
            // For example "ui.main" becomes "ui/main" and is looked for as "<folder>/ui/main.lua";
            // the rewrite stays local, so the caller's ref string is unchanged.
            filepath = filepath.Replace('.', '/');
            if (customSearchFolders == null || customSearchFolders.Length == 0)
            {
                return null;
            }
            string tempPath = filepath + ".lua";
            for (int idx = 0; idx < customSearchFolders.Length; idx++)
            {
                string path = Path.Combine(customSearchFolders[idx], tempPath);
                if (File.Exists(path))
                {
                    return File.ReadAllBytes(path);
                }
            }
            Debug.LogErrorFormat("Not Found filePath {0} in search folders \n {1}", filepath, searchFoldersStr);
            return null;
        }
    }
}
