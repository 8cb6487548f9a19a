/*
 * Defines the callbacks a caller receives during an asset check: download progress, decompression
 * progress, completion with an error, and waiting for an update. It also gives a default
 * implementation that only logs each event.
 */
using UnityEngine;

namespace Blocks
{
    public interface IAssetsCheckListener
    {
        void OnUpdateAssets(string filename, float progress, string downloaded, string total,string speed);
        void OnDecompressFiles(string name, float progress);
        void OnCheckFinished(AssetsCheckError error, string errorMsg);
        void OnWaittingUpdate();
    }

    public class DefaultAssetsCheckBehavior : IAssetsCheckListener
    {
        /// <summary>
        /// Only the two progress handlers are virtual, so subclasses can override them but not the
        /// finish or waiting handlers.
        /// </summary>
        public virtual void OnUpdateAssets(string filename, float progress, string downloaded, string total, string speed)
        {
            Debug.Log("检查更新：" + filename + "   " + progress + "  已下载" + downloaded + " 大小" + total +" 速度" + speed);
        }

        public virtual void OnDecompressFiles(string fileName, float progress)
        {
            Debug.Log("正在解压" + fileName + " 进度：" + progress);
        }

        public void OnCheckFinished(AssetsCheckError error, string errorMsg)
        {
            Debug.Log("检查完成");
        }

        public void OnWaittingUpdate()
        {
            Debug.Log("等待更新");
        }
    }
}
