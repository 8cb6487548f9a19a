/*
 * Startup screen with app and asset version labels, a progress bar and three status texts.
 * GameEntry drives it through unpacking, server connection, asset download, repair and
 * decompression, and each call overwrites the bar value and wording.
 */
using Blocks.Lua;
using Blocks.UI;
using UnityEngine;
using UnityEngine.UI;

namespace Blocks
{
    /// <summary>
    /// 启动界面
    /// </summary>
    [DefaultExecutionOrder(-99)]
    public class UIGameEntryView : UIBaseView
    {
        /// <summary>
        /// 游戏版本号
        /// </summary>
        public Text R_VersionCodeTxt;

        /// <summary>
        /// 资源版本号
        /// </summary>
        public Text R_AssetVersionTxt;

        /// <summary>
        /// 进度
        /// </summary>
        public Slider R_ProgressSli;

        /// <summary>
        /// 下滑进度条话术
        /// </summary>
        public Text R_ProgressTxt;

        public Text R_DownloadedTxt;

        public Text R_SpeedTxt;
        private void Awake()
        {
            // Starts with a full bar and empty texts; the version label takes Application.version
            // and the asset label shows "0" until SetAssetsVersion is called.
            R_ProgressSli.value = 1;
            R_ProgressTxt.text = "";
            R_ProgressTxt.text = "";
            R_SpeedTxt.text = "";
            R_DownloadedTxt.text = "";
            R_VersionCodeTxt.text = Application.version;
            R_AssetVersionTxt.text = "0";
        }

        public void SetAssetsVersion(string assetsVersion)
        {
            R_AssetVersionTxt.SetText(assetsVersion);
        }

        /// <summary>
        /// 显示进度
        /// </summary>
        /// <param name="content"></param>
        /// <param name="progress"></param>
        public void ShowProgress(string content, float progress)
        {
            // Reactivates only the progress text; the downloaded and speed texts keep whatever
            // visibility DisplayProgressText last set.
            R_ProgressTxt.gameObject.SetActive(true);
            R_ProgressTxt.SetText(content);
            R_ProgressSli.value = progress;
        }

        /// <summary>
        /// 是否显示下载提示
        /// </summary>
        /// <param name="display"></param>
        public void DisplayProgressText(bool display)
        {
            // GameEntry.Entry calls this with false, hiding all three texts until ShowProgress
            // brings back the progress text.
            R_ProgressTxt.gameObject.SetActive(display);
            R_DownloadedTxt.gameObject.SetActive(display);
            R_SpeedTxt.gameObject.SetActive(display);
        }

        public void OnUpdateAssets(string filename, float progress, string downloaded, string total, string speed)
        {
            // These set the downloaded and speed texts without activating them, so after Entry's
            // DisplayProgressText(false) they stay hidden unless it is called with true; progress
            // is a 0..1 fraction.
            R_ProgressSli.value = progress;
            R_ProgressTxt.text = "正在为您下载更新资源..马上即可进入游戏";
            R_DownloadedTxt.text = downloaded + "/" + total;
            R_SpeedTxt.text = "下载速度" + speed;
        }

        public void OnRepairAssets(string filename, float progress, string downloaded, string total, string speed)
        {
            // Same layout as OnUpdateAssets with repair wording; GameEntry picks this one while
            // its repair flag is set.
            R_ProgressSli.value = progress;
            R_ProgressTxt.text = "正在为您修复资源...请稍等，马上即可进入游戏";
            R_DownloadedTxt.text = downloaded + "/" + total;
            R_SpeedTxt.text = "下载速度" + speed;
        }

        /// <summary>
        /// 正在解压中
        /// </summary>
        public void OnDecompressFiles(string fileName, float progress)
        {
            R_ProgressSli.value = progress;
            R_ProgressTxt.text = "正在解压资源，此过程不消耗流量..";
            // Downloaded and speed are cleared because unpacking involves no transfer.
            R_DownloadedTxt.text = "";
            R_SpeedTxt.text = "";
        }

        public void OnDownloadInstallPackage(float progress, string downloaded, string total, string speed)
        {
            // Same fields as OnUpdateAssets, with wording for the install-package download.
            R_ProgressSli.value = progress;
            R_ProgressTxt.text = "正在下载最新安装包，下载完成后，将自动安装...";
            R_DownloadedTxt.text = downloaded + "/" + total;
            R_SpeedTxt.text = "下载速度" + speed;
        }
    }
}
