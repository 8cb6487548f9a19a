using System;
using System.Collections;
using UnityEngine;
namespace Blocks
{
    [DefaultExecutionOrder(-1000)]
    public class Assets : MonoBehaviour
    {
        public static Assets I;
        private bool initialized;
        private Configuartion config;
        public TextAsset publicKey;
        public AssetLoadType assetLoadType;
        public AssetLoadType scriptLoadType;
        public bool QueuedUpdate;
        public string AssetDownloadUrl;
        public bool SupportMultipartRange=false;
        public string AssetVersion;
        public string ConfigVersion;
        public string AssetEntryName = null;
        public string AssetPreDownload = null;
        public bool FromResIfLoadFailed = true;
        private void Awake()
        {
            // DontDestroyOnLoad keeps the instance and its running coroutines alive across scene
            // loads.
            I = this; DontDestroyOnLoad(this);
            config = new Configuartion(); Debug.Log("LoadAssetType:" + assetLoadType.ToString() + "  LoadScriptType" + scriptLoadType.ToString());

        }

        public void SetAssetUrl(string url,string version,string cfgVersion,string entryName,bool multiRanges)
        {
            AssetDownloadUrl = url;
            AssetVersion = version;
            ConfigVersion = cfgVersion;
            AssetEntryName = entryName;
            SupportMultipartRange = multiRanges;
        }

        public static void InitAsync(bool approve, bool test, Action<bool> result, Action<string, float> progressDelegate)
        {
            // Calls result(false) without starting the check if no instance exists or the check
            // has already succeeded once.
            if(I==null || I.initialized)
            {

                Debug.LogWarning("Instance is null or did not initialized!");
                result(false);
                return;
            }
            I.StartCoroutine(I.CheckAssets(result, progressDelegate));
        }

        
        IEnumerator CheckAssets(Action<bool> result, Action<string,float> progressDelegate)
        {
            var beginTime = Time.realtimeSinceStartup;
            var ret = false;
            Debug.Log("检查游戏资源：" + AssetDownloadUrl);
            // Waits for the configuration coroutine; its callback writes the outcome into ret
            // before the check below.
            yield return config.Initialize(AssetDownloadUrl,ConfigVersion, (succ) => { ret = succ;  } ,progressDelegate);
            Debug.LogFormat("Check Config Use {0} s", Time.realtimeSinceStartup - beginTime);

            if (!ret)
            {
                result(ret); yield break;
            }

            initialized = true;
            result(true);
        }

    }
}
