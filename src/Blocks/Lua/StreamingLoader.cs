/*
 * Reads a Lua module from StreamingAssets, so "ui.main" becomes
 * "<streamingAssetsPath>/ui/main.lua". The caller's ref string is left holding "ui/main".
 */
using Blocks;
using UnityEngine;
using System.IO;
using XLua;
using UnityEngine.Networking;

namespace Blocks.Lua
{
    public class StreamingLoader : ILuaLoader
    {
        const string DEFAULT_SEARCH_EXTENSION = "lua";

        public byte[] Load(ref string filepath)
        {
            filepath = filepath.Replace('.', '/');
            string path = Path.Combine(Application.streamingAssetsPath, filepath);
            path = Path.ChangeExtension(path, DEFAULT_SEARCH_EXTENSION);
            // On Android, StreamingAssets lie inside the package and cannot be read with File, so
            // a web request is sent and polled until it is done.
            if (Application.platform == RuntimePlatform.Android)
            {
                using UnityWebRequest www = UnityWebRequest.Get(path);
                www.downloadHandler = new DownloadHandlerBuffer();
                www.Send();
                while (!www.isDone)
                {
                }
                return www.downloadHandler.data;
            }
            return File.ReadAllBytes(path);
        }
    }
}
