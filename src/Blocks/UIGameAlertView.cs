/*
 * Generic confirm and cancel dialog used by GameEntry.ShowDialog; each button closes the view and
 * then runs its callback, and every ShowDialog call replaces the content, callbacks and button
 * texts.
 */
using Blocks.UI;
using System;
using UnityEngine.UI;

namespace Blocks
{
    public class UIGameAlertView : UIBaseView
    {
        public Text R_TitleTxt;
        public Text R_ContentTxt;
        public Text R_CancelTxt;
        public Text R_ConfirmTxt;
        public Button R_CancelBtn;
        public Button R_ConfirmBtn;
        private Action confirmCallBack;
        private Action cancleCallBack;
        void Start()
        {
            R_ConfirmBtn.onClick.AddListener(OnClickConfirmButton);
            R_CancelBtn.onClick.AddListener(OnClickCancelButton);
        }

        private void OnClickConfirmButton()
        {
            // Closed first, so a dialog the callback opens again stays shown.
            UIManager.CloseView(this);
            if (confirmCallBack != null)
                confirmCallBack();
        }

        private void OnClickCancelButton()
        {
            // Closed first, so a dialog the callback opens again stays shown.
            UIManager.CloseView(this);
            if (cancleCallBack != null)
                cancleCallBack();
        }

        /// <summary>
        /// The cancel button appears only when a cancel callback is given, so callers pass an empty
        /// lambda to get a cancel that just closes; null texts fall back to the default title,
        /// confirm and cancel labels.
        /// </summary>
        public void ShowDialog(string content, Action confirmFunc = null, Action cancelFunc = null,string titleTxt = null,string confirmTxt = null,string cancelTxt = null)
        {
            R_ContentTxt.text = content;
            confirmCallBack = confirmFunc;
            cancleCallBack = cancelFunc;
            R_CancelBtn.gameObject.SetActive(cancelFunc != null);

            R_TitleTxt.text = titleTxt == null ? "提示" : titleTxt;
            R_ConfirmTxt.text = confirmTxt == null ? "确认" : confirmTxt;
            R_CancelTxt.text = cancelTxt == null ? "取消" : cancelTxt;
        }

        void OnDestroy()
        {
            // Callbacks are dropped and listeners removed, so a destroyed view keeps no references
            // to the caller's closures.
            confirmCallBack = null;
            cancleCallBack = null;
            R_ConfirmBtn.onClick.RemoveListener(OnClickConfirmButton);
            R_CancelBtn.onClick.RemoveListener(OnClickCancelButton);
        }
    }
}
