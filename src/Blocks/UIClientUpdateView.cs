/*
 * Client update dialog: shows a title, text and two actions, then switches to a progress bar once
 * the in-app download starts. GameEntry opens it, feeds download progress into it and closes it
 * before installing.
 */
using Blocks.UI;
using Telromex;
using Telromex.App;
using System;
using UnityEngine.UI;

namespace Blocks
{
    public class UIClientUpdateView : UIBaseView
    {
        public Text R_TitleTxt;
        public Text R_ContentTxt;
        public Text R_UpdateBtnTxt;
        public Button R_OpenUrlBtn;
        public Button R_UpdateBtn;
        private Action updateCallBack;
        private Action openUrlCallBack;

        public Slider R_ProgressSli;
        public Text R_DownloadedTxt;

        public bool isShown;

        void Start()
        {

            R_UpdateBtn.onClick.AddListener(OnClickUpdateButton);
            R_OpenUrlBtn.onClick.AddListener(OnClickOpenUrlButton);
        }

        /// <summary>
        /// The callback runs first, then the view switches to progress mode and hides the update
        /// button, so the download can be started only once per showing.
        /// </summary>
        private void OnClickUpdateButton()
        {
            if (updateCallBack != null)
                updateCallBack.Invoke();

            R_ProgressSli.gameObject.SetActive(true);
            R_DownloadedTxt.gameObject.SetActive(true);
            R_DownloadedTxt.text = "0/0";
            R_ProgressSli.value = 0;
            R_ContentTxt.text = "正在下载更新，请勿关闭...";
            R_UpdateBtn.gameObject.SetActive(false);
        }

        private void OnClickOpenUrlButton()
        {
            if (openUrlCallBack != null)
                openUrlCallBack.Invoke();
        }

        /// <summary>
        /// Only the first call per showing applies text and callbacks; isShown is cleared in
        /// OnDisable and OnDestroy, so a hidden or destroyed view accepts new content. The banner
        /// ad is hidden on every call.
        /// </summary>
        public void Show(string title, string content, string button, Action updateFunc = null, Action openUrlFunc = null)
        {
            TelromexAd.HideBanner();
            
            if (!isShown)
            {
                isShown = true;

                R_TitleTxt.text = title;
                R_ContentTxt.text = content;
                R_UpdateBtnTxt.text = button;

                updateCallBack = updateFunc;
                openUrlCallBack = openUrlFunc;

                R_ProgressSli.gameObject.SetActive(false);
                R_DownloadedTxt.gameObject.SetActive(false);
                R_UpdateBtn.gameObject.SetActive(true);
            }

        }

        public void OnDownloadInstallPackage(float progress, string downloaded, string total, string speed)
        {
            R_ProgressSli.value = progress;
            // Shows "downloaded/total" exactly as formatted by the caller.
            R_DownloadedTxt.text = downloaded + "/" + total;
        }

        void OnDisable()
        {
            isShown = false;
        }

        void OnDestroy()
        {
            isShown = false;
            updateCallBack = null;
            openUrlCallBack = null;
            R_UpdateBtn.onClick.RemoveListener(OnClickUpdateButton);
            R_OpenUrlBtn.onClick.RemoveListener(OnClickOpenUrlButton);
        }
    }
}
