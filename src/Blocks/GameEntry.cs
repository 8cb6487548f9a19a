/*
 * Drives startup from launch to the Lua lobby in order: unpack built-in assets, ping a login
 * server for a JSON reply, check whether the installed client is outdated, then check, download or
 * repair the "Lobby" assets and launch the Lua entry. Each stage ends by starting the next one or
 * by showing a dialog whose buttons retry, repair or quit, so control moves through coroutines and
 * dialog callbacks rather than one linear method. Pong.I, filled by Pong.FromJson from the ping
 * reply or the "update" config, is the shared state every update decision reads. As
 * IAssetsCheckListener it receives AssetsChecker progress and results and forwards them to the
 * entry view.
 */
using Blocks.Lua;
using Blocks.UI;
using Telromex;
using Telromex.App;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Networking;
using UnityEngine.UI;

namespace Blocks
{
    /// <summary>
    /// The -100 order runs this Awake before default-order scripts and before UIGameEntryView
    /// (-99), so GameEntry.I is set before they start.
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class GameEntry : MonoBehaviour, IAssetsCheckListener
    {
        /// <summary>
        /// 全局
        /// </summary>
        public static GameEntry I;

        /// <summary>
        /// 跳过登陆
        /// </summary>
        public bool skipPing;

        /// <summary>
        /// 调试日志
        /// </summary>
        public bool openReporter;

        /// <summary>
        /// 登陆服务器ip
        /// </summary>
        public string loginIp;

        /// <summary>
        /// 登陆服务器端口
        /// </summary>
        public int loginPort;

        /// <summary>
        /// 官网ip
        /// </summary>
        public string officalPing;

        /// <summary>
        /// 原生游戏用的ip
        /// </summary>
        public string nativePing;

        /// <summary>
        /// 默认ip列表
        /// </summary>
        public string[] pingList;

        /// <summary>
        /// 备用的ip列表
        /// </summary>
        public string[] pingListSever;

        [Serializable]
        class SavedPing
        {
            public string[] pingList;
        }

        /// <summary>
        /// True from CheckAssets until OnCheckFinished; while it is set, OnRepairAssets refuses to
        /// start a repair.
        /// </summary>
        private bool assetsChecking;
        /// <summary>
        /// Once RepairAssets sets it, OnUpdateAssets routes every later progress report to the
        /// repair wording.
        /// </summary>
        private bool assetsRepairing;

        /// <summary>
        /// Body of the first successful ping reply; Connect clears it before pinging and treats
        /// null or empty after PingServer as failure.
        /// </summary>
        private string pongJson;
        /// <summary>
        /// Per-request timeout in seconds, also each host's share of the progress bar's time budget
        /// in PingServer.
        /// </summary>
        private const int PingTimeOut = 5;

        /// <summary>
        /// PlayerPrefs key for the last base URL that answered a ping; Connect adds it to the hosts
        /// tried on the next run.
        /// </summary>
        private const string PingCache = "SERVER_PING_CACHE";
        private const string PingSaved = "SERVER_PING_SVAED";

        private const string ServiceWeChat = "SERVICE_WECHAT_NO";

        /// <summary>
        /// Startup progress view, found or opened in Entry and used by every progress and asset
        /// callback afterwards.
        /// </summary>
        private UIGameEntryView view;

        /// <summary>
        /// 通用热更的界面
        /// </summary>
        public UIClientUpdateView updateView;

        /// <summary>
        /// The object survives scene loads, so coroutines and callbacks started here keep running
        /// after the lobby loads.
        /// </summary>
        private void Awake()
        {
            I = this;
            GameObject.DontDestroyOnLoad(this);
            Telromex.Telromex.Init();
        }

        /// <summary>
        /// Parses the cached "update" config without acting on it; at startup the version check
        /// happens later on the Connect path, while config pushed afterwards goes through
        /// OnConfigChange, which does check.
        /// </summary>
        private void Start()
        {
            TelromexConfig.Start("update");
            TelromexConfigEvent.OnConfigChangedEvent += OnConfigChange;
            GetConfig(true);
            StartCoroutine(Entry());
        }

        /// <summary>
        /// Only on resume (pause false) does it re-read the config, after a half-second delay, and
        /// re-run the version check, so an update published while the app was in the background can
        /// be picked up.
        /// </summary>
        private void OnApplicationPause(bool pause)
        {
            if (!pause)
                StartCoroutine(CheckVersionDelay());
        }

        private IEnumerator CheckVersionDelay()
        {
            yield return new WaitForSeconds(0.5f);
            GetConfig(false);
        }

        /// <summary>
        /// 获取Config
        /// </summary>
        /// <param name="noCheck"></param>
        public void GetConfig(bool noCheck = false)
        {
            string config = TelromexConfig.Get("update");
            // A null or empty config leaves Pong.I as it was.
            if (config != null && config.Length > 0)
            {
                Pong.FromJson(config);
                if(!noCheck)
                    CheckVersionUpdate();
            }
        }

        /// <summary>
        /// A pushed config replaces Pong.I and always re-checks the version, which may open the
        /// update dialog or view in the middle of play.
        /// </summary>
        private void OnConfigChange(string module, string config)
        {
            if (config != null)
            {
                Pong.FromJson(config);
                CheckVersionUpdate();
            }
        }

        /// <summary>
        /// 入口点
        /// </summary>
        /// <returns></returns>
        public IEnumerator Entry()
        {
            // Reuses a view already in the scene; after GameManager.Restart has cleared the canvas
            // none is found and a fresh one opens.
            view = FindObjectOfType<UIGameEntryView>();
            if (view == null)
                view = UIManager.OpenView<UIGameEntryView>();

            // Hides the progress, downloaded and speed texts; the ShowProgress calls below
            // reactivate only the progress text.
            view.DisplayProgressText(false);

            string savedWeChat = PlayerPrefs.GetString(ServiceWeChat,"");
            // Waits for the built-in asset unpacking; p is a 0..1 fraction, so p = 0.37 shows 37%.
            yield return AssetsBuildInProcessor.CheckBuildIn((string f, float p) =>
            {
                view.ShowProgress(string.Format("正在解压资源，此过程不消耗流量...{0}%", (int)(p * 100)), p);
            });

            // skipPing bypasses the server and the client version check and loads the local Lobby
            // assets directly.
            if (skipPing)
                LoadAssets();
            else
                StartCoroutine(Connect(new Dictionary<string, string>()));
        }

        /// <summary>
        /// Builds the query string, pings the default and cached hosts, falls back to host lists
        /// fetched from pingListSever, then parses the reply and hands over to the update checks;
        /// every failure ends in a dialog rather than continuing.
        /// </summary>
        private IEnumerator Connect(Dictionary<string, string> referrerInfo)
        {
            view.ShowProgress("正在尝试连接服务器...", 1);
            // The query carries the app version, identifier and platform, "&sign=1" when
            // PackageInfo.signInfo is set, each referrer pair, and a random r so every request URL
            // differs.
            string urlValues = "?version=" + Application.version;
            urlValues += "&identifier=" + Application.identifier;
            urlValues += "&plat=" + Application.platform;
            if (PackageInfo.signInfo != null)
                urlValues += "&sign=1";
            foreach (var pair in referrerInfo)
                urlValues += "&" + pair.Key + "=" + pair.Value;
            urlValues += "&r=" + UnityEngine.Random.value;
            Debug.Log("Ping Url :" + urlValues);
            // Copies pingList without duplicates, keeping its order; the cached host is appended
            // after them, so it is tried last and may repeat a default entry.
            List<string> pings = new List<string>();
            for(int i=0; i< pingList.Length; i++)
            {
                if (!pings.Contains(pingList[i]))
                {
                    pings.Add(pingList[i]);
                }
            }
            
            string cache = PlayerPrefs.GetString(PingCache, "");
            if (!string.IsNullOrEmpty(cache))
                pings.Add(cache);

            // When offline the coroutine ends after showing the dialog; Retry starts a fresh
            // Connect with the same referrer data.
            if (Application.internetReachability == NetworkReachability.NotReachable)
            {
                ShowDialog("无法访问网络,请检查您的网络链接是否可用", () =>
                {
                    StartCoroutine(Connect(referrerInfo));
                }, () =>
                {
                    Application.Quit();
                }, "重试", "退出");
                
            }
            else
            {
                // Reset so a reply left from an earlier Connect run cannot count as success.
                pongJson = null;
                yield return PingServer(pings.ToArray(), urlValues);

                if (string.IsNullOrEmpty(pongJson))
                {
                    view.ShowProgress("正在重新尝试连接服务器...", 1);
                    // Backup pass: each pingListSever URL returns a text list of hosts, one per
                    // line, and the first list that produces a reply stops the loop; blank lines
                    // are skipped by PingServer.
                    for (int i = 0; i < pingListSever.Length; i++)
                    {
                        string url = pingListSever[i];
                        using (UnityWebRequest req = UnityWebRequest.Get(url))
                        {
                            req.timeout = 3;
                            yield return req.SendWebRequest();
                            if (req.isDone && !req.isHttpError && !req.isNetworkError)
                            {
                                string text = req.downloadHandler.text;
                                if (!string.IsNullOrEmpty(text))
                                {
                                    // The list may end its lines with "\r\n" or "\n", whatever the device's platform.
                                    string[] result = text.Split(new string[] { "\r\n", "\n" }, StringSplitOptions.None);
                                    yield return PingServer(result, urlValues);
                                    if(!string.IsNullOrEmpty(pongJson))
                                        break;
                                }
                            }
                        }
                    }
                }

                // Both passes failed; the dialog has only a confirm button, which quits.
                if (string.IsNullOrEmpty(pongJson))
                {
                    ShowDialog("连接服务器失败，请检查网络或联系客服人员！", () =>
                    {
                        Application.Quit();
                    }, null, null,null);
                }
                else
                {
                    Debug.Log("Server Pong:" + pongJson);
                    Pong.FromJson(pongJson);
                    // Pong.I still null after parsing means the reply was unusable, and the only
                    // way on is to quit.
                    if (Pong.I == null)
                    {
                        ShowDialog("数据获取失败，请尝试更新客户端！", () =>
                        {
                            Application.Quit();
                        }, null, null,null);
                    }
                    else
                    {
                        CheckAssetsUpdate(); 
                    }
                }
            }
        }

        /// <summary>
        /// Ping服务器
        /// </summary>
        /// <param name="pings"></param>
        /// <param name="values"></param>
        /// <returns></returns>
        private IEnumerator PingServer(string[] pings, string values)
        {
            // Tries hosts in order, one request at a time, and stops at the first that answers
            // without an HTTP or network error, storing its body in pongJson and its base URL in
            // PlayerPrefs. The bar runs on a shared budget of PingTimeOut seconds per host: with 3
            // hosts the budget is 15 s, so 6 s after the start it shows 0.4, and the clock keeps
            // running across failed hosts.
            float begin = Time.realtimeSinceStartup;
            int totalTime = PingTimeOut * pings.Length;
            for (int i = 0; i < pings.Length; i++)
            {
                string ping = pings[i];
                // Blank entries, such as trailing lines of a fetched list, are skipped but still
                // count toward the time budget.
                if (string.IsNullOrEmpty(ping))
                    continue;
                ping += values;
                UnityWebRequest request = UnityWebRequest.Get(ping);
                request.timeout = PingTimeOut;
                Debug.Log("Try Ping Server:" + ping);
                // Not yielded; the loop below polls every frame so the bar can move while the
                // request is pending.
                request.SendWebRequest();
                //观察进度条
                while (!request.isDone)
                {
                    float deltaTime = Time.realtimeSinceStartup - begin;
                    view.ShowProgress("正在尝试连接服务器...", deltaTime / totalTime);
                    yield return null;
                }
                if (!request.isDone || request.isHttpError || request.isNetworkError)
                {
                    Debug.LogError("Ping Server Failed:" + request.error);
                    request.Dispose();
                    continue;
                }
                else
                {
                    pongJson = request.downloadHandler.text;
                    request.Dispose();
                    // Stores the base URL without the query, because pings[i] is read rather than
                    // the local copy that had values appended.
                    PlayerPrefs.SetString(PingCache, pings[i]);
                    break;
                }
            }
        }

        /// <summary>
        /// The asset check starts only when no client update has taken over the screen.
        /// </summary>
        private void CheckAssetsUpdate()
        {
            if (!CheckVersionUpdate())
                CheckAssets();
        }

        /// <summary>
        /// 检查应用更新
        /// </summary>
        /// <returns></returns>
        public bool CheckVersionUpdate()
        {
            // Short-circuits: UpdateClient runs only when a reply exists, downloadurl is non-empty
            // and CheckVersion returns -1. In the editors UpdateClient returns false, so the
            // result is false and the asset check goes ahead there.
            return Pong.I != null && Pong.I.downloadurl.Length > 0 && Pong.I.CheckVersion() == -1 && UpdateClient();
        }

        /// <summary>
        /// 更新客户端
        /// </summary>
        /// <returns></returns>
        private bool UpdateClient()
        {
            // Returns true when an update flow has taken over; the default branch covers other
            // player platforms with a quit-only dialog.
            switch (Application.platform)
            {
                case RuntimePlatform.Android:
                    CheckAndroidUpdate();
                    return true;
                case RuntimePlatform.IPhonePlayer:
                    CheckIOSUpdate();
                    return true;
                case RuntimePlatform.OSXEditor:
                case RuntimePlatform.WindowsEditor:
                case RuntimePlatform.LinuxEditor:
                    return false;
                default:
                    TelromexAd.HideBanner();
                    ShowDialog("您的版本过低，请更新版本", Application.Quit);
                    return true;
            }
        }

        /// <summary>
        /// IOS更新，引导到AppStore
        /// </summary>
        private void CheckIOSUpdate()
        {
            TelromexAd.HideBanner();
            ShowDialog("新版本已经发布，点击确定为您更新到最新版本！", () =>
            {
                // With signInfo present, downloadurl is used as a format string whose {0} receives
                // team_id.
                string downloadUrl = Pong.I.downloadurl;
                if (PackageInfo.signInfo != null)
                    downloadUrl = string.Format(downloadUrl, PackageInfo.signInfo.team_id);
                Application.OpenURL(downloadUrl);
                Application.Quit();
            });
        }

        /// <summary>
        /// 安卓更新
        /// </summary>
        private void CheckAndroidUpdate()
        {
            // filePath is filled by CheckPackageFileExist in both cases and is also the download
            // target when the package is missing.
            string filePath;
            if (Pong.I == null) return;
            if (Pong.I.downloadurl == null || Pong.I.downloadurl.Length <= 0) return;
            string url = Pong.I.downloadurl;
            // A package already downloaded for Pong.I.versioncode is offered for install instead
            // of being downloaded again.
            if (ApkInstaller.CheckPackageFileExist(Pong.I.versioncode.ToString(), out filePath))
            {
                TelromexAd.HideBanner();
                ShowDialog("您已下载最新安装包。", () =>
                {
                    AndroidTools.I.InstallApk(filePath, ret =>
                    {
                        InstallApkRet(url, ret);
                    });
                }, null, "安装");
            }
            else
            {
                TelromexAd.HideBanner();
                // The view's update button downloads in-app to filePath; its other button opens
                // url in the browser.
                ShowUpdateView(Pong.I.title, Pong.I.content, Pong.I.button, () => { StartCoroutine(IDownloadAndroid(url, filePath)); }, () => { Application.OpenURL(url); });
            }

        }

        /// <summary>
        /// 安卓下载
        /// </summary>
        /// <param name="url"></param>
        /// <returns></returns>
        private IEnumerator IDownloadAndroid(string url, string downloadPath)
        {
            using UnityWebRequest request = UnityWebRequest.Get(url);
            // The handler writes to downloadPath and exposes downloaded, contentLength and speed,
            // which the loop below reads each frame.
            ContinuableDownloadHandler handler = new ContinuableDownloadHandler(request, downloadPath);
            request.downloadHandler = handler;
            request.SendWebRequest();
            // Yielding 0 waits one frame per refresh; byte counts are formatted by
            // AssetsConst.AssetsSizeToString before reaching the update view.
            while (!request.isDone)
            {
                string downloaded = AssetsConst.AssetsSizeToString((ulong)handler.downloaded);
                string total = AssetsConst.AssetsSizeToString((ulong)handler.contentLength);
                string speed = AssetsConst.AssetsSizeToString((ulong)handler.speed) + "/S";
                DownloadInstallPackageProgress(request.downloadProgress, downloaded, total, speed);
                yield return 0;
            }

            //下载完成后判断是否成功，不成功就弹框引导到浏览器下载
            if (request.isHttpError || request.isNetworkError)
            {
                TelromexAd.HideBanner();
                ShowDialog("下载失败，点击确定将使用浏览器下载。", () => { AndroidBrowserDownload(url); });
            }
            else
            {
                // The update view is closed before installing; the install result comes back
                // asynchronously through InstallApkRet.
                if (updateView != null)
                    UIManager.CloseView(updateView);
                AndroidTools.I.InstallApk(downloadPath, ret =>
                {
                    InstallApkRet(url, ret);
                });
            }
        }

        /// <summary>
        /// Cancel re-enters CheckAndroidUpdate, which offers installing again if the package file
        /// is found; OK shows a toast and quits; any other result offers a browser download.
        /// </summary>
        private void InstallApkRet(string url, AndroidTools.InstallResult ret)
        {
            if (ret == AndroidTools.InstallResult.Cancel)
            {
                CheckAndroidUpdate();
            }
            else if (ret == AndroidTools.InstallResult.OK)
            {
                AndroidTools.I.ShowShortToast("安装成功");
                Application.Quit();
            }
            else
            {
                TelromexAd.HideBanner();
                ShowDialog("自动安装失败，点击确定将使用浏览器下载。",
                            () => { AndroidBrowserDownload(url); });
            }
        }

        private void AndroidBrowserDownload(string url)
        {
            Application.Quit();
            Application.OpenURL(url);
        }

        public void OnWaittingUpdate()
        {
        }

        /// <summary>
        /// Progress reports from AssetsChecker are routed to the repair wording once RepairAssets
        /// has set assetsRepairing.
        /// </summary>
        public void OnUpdateAssets(string filename, float progress, string downloaded, string total, string speed)
        {
            if (assetsRepairing)
                view.OnRepairAssets(filename, progress, downloaded, total, speed);
            else
                view.OnUpdateAssets(filename, progress, downloaded, total, speed);
        }

        public void OnDecompressFiles(string fileName, float progress)
        {
            view.OnDecompressFiles(fileName, progress);
        }

        /// <summary>
        /// 检查完成
        /// </summary>
        /// <param name="error"></param>
        /// <param name="errorMsg"></param>
        public void OnCheckFinished(AssetsCheckError error, string errorMsg)
        {
            // Cleared first, so the repair prompt becomes available whatever the outcome.
            assetsChecking = false;
            if (error == AssetsCheckError.Finished)
            {
                LoadAssets();
            }
            else if (error == AssetsCheckError.DownloadIOSAppLoseFocus)
            {
                // Losing focus during an iOS download is retried at once, without a dialog.
                Debug.LogError("ios Lose Focus,自动重试");
                CheckAssets();
            }
            else if (error == AssetsCheckError.DecompressError)
            {
                // Confirming runs RepairAssets, which wipes via RepairAll and checks again.
                ShowDialog("资源格式错误，点击确定按钮尝试修复！", () =>
                {
                    RepairAssets();
                });
            }
            else
            {
                string tips = "资源检查失败：" + error;
                view.ShowProgress(tips, 0);
                Debug.LogError(error + " Message:" + errorMsg);
                string content =
                    "资源下载失败，请检查网络后重试，或者退出再次打开程序。如果仍然无法进入游戏，可点击右上角【修复】按钮尝试进行修复操作。";
                // Cancel only closes the dialog, so startup stays on the error text shown above.
                ShowDialog(content, () => { CheckAssets(); }, () => { }, "重试", "取消");
            }
        }

        /// <summary>
        /// Starts an asynchronous check of the "Lobby" entity; results arrive through the
        /// IAssetsCheckListener callbacks and end in OnCheckFinished.
        /// </summary>
        private void CheckAssets()
        {
            assetsChecking = true;
            AssetsChecker.I.CheckAssetEntity("Lobby", this);
        }

        private void LoadAssets()
        {
            // On failure LoadAssetsEnd(false) shows a dialog that quits.
            if (AssetsLoader.I.LoadEntity("Lobby",true))
            {
                view.ShowProgress("资源检查完成，正在启动游戏...", 1);
                LaunchGame();
            }
            else
                LoadAssetsEnd(false);
        }

        /// <summary>
        /// Refuses while a check is running; otherwise asks for confirmation, passing a do-nothing
        /// cancel so the cancel button is shown.
        /// </summary>
        private void OnRepairAssets()
        {
            if (assetsChecking)
                ShowDialog("正在检查资源中，不能使用修复功能！");
            else
                ShowDialog("修复功能将为您删除现有数据，并重新下载，确认开始修复吗？", RepairAssets, () => { });
        }

        /// <summary>
        /// 修复资源
        /// </summary>
        private void RepairAssets()
        {
            // Order matters: the flag is set before checking so progress shows repair wording, and
            // RepairAll runs before CheckAssets so the check starts from the wiped state.
            assetsRepairing = true;
            AssetsChecker.I.RepairAll();
            CheckAssets();
        }

        /// <summary>
        /// 尝试启动
        /// </summary>
        /// <param name="succ"></param>
        private void LoadAssetsEnd(bool succ)
        {
            if (succ)
            {
                LaunchGame();
            }
            else
            {
                ShowDialog("加载资源失败，点击确定退出游戏！", Application.Quit);
            }
        }

        /// <summary>
        /// 从Lua启动游戏
        /// </summary>
        private void LaunchGame()
        {
            // The Lua entry passed to LuaMain is "LobbyMain".
            string path = "Lobby";
            if (!string.IsNullOrEmpty(path))
                path += "Main";
            LuaMain.I.Launch(path);
        }

        /// <summary>
        /// 显示对话框
        /// </summary>
        /// <param name="content"></param>
        /// <param name="confirmFunc"></param>
        /// <param name="cancelFunc"></param>
        private void ShowDialog(string content, Action confirmFunc = null, Action cancelFunc = null,string confirmTxt = null,string cancelTxt = null)
        {
            // Reuses an alert already in the scene, so a new dialog replaces the text and
            // callbacks of one still open instead of stacking.
            var alertView = FindObjectOfType<UIGameAlertView>();

            if (alertView == null)
                alertView = UIManager.OpenView<UIGameAlertView>();

            // The title argument is null, so the alert shows its default title; a null cancelFunc
            // hides the cancel button.
            alertView.ShowDialog(content, confirmFunc, cancelFunc ,null,confirmTxt,cancelTxt);
        }

        private void ShowUpdateView(string title, string content, string button, Action updateFunc, Action openUrlFunc)
        {
            // updateView is kept and reused; UIClientUpdateView.Show ignores calls while it is
            // already shown, so a repeated version check does not reset a running download's view.
            if (updateView == null)
                updateView = UIManager.OpenView<UIClientUpdateView>();

            updateView.Show(title, content, button, updateFunc, openUrlFunc);
        }

        private void DownloadInstallPackageProgress(float progress, string downloaded, string total, string speed)
        {
            // Progress is dropped when no update view exists.
            if (updateView == null)
                return;

            updateView.OnDownloadInstallPackage(progress, downloaded, total, speed);
        }
    }
}
