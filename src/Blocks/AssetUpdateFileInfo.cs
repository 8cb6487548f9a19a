/*
 * Plain data record for one downloaded file: its name, path, size, and a start-to-end range.
 */
namespace Blocks
{
    /// <summary>
    /// 下载文件信息
    /// </summary>
    class AssetUpdateFileInfo
    {
        public string name;
        public string path;

        public long size;
        public long start;
        public long end;
    }
}
