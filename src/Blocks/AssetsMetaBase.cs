namespace Blocks
{
    public class AssetEntityElement
    {
        public string name;     // 资源名字，带Hash的
        public long size;       // 资源在施加zip压缩后在包体中的大小
        /// <summary>
        /// start and end mark the byte span of this entry inside the pack, used for range
        /// downloads.
        /// </summary>
        public long start;      // 资源在包体中的起点
        public long end;        // 资源在包体中的终点
    }
    public class AssetGlobalElement
    {
        public int index;
        public string name;
        public string hash;
        public long size;           // 资源原始大小（就是你导入资源目录下直接拿到的文件大小）
        /// <summary>
        /// Compare with size: size is the original file length, sizeCompress the stored length in
        /// the split package.
        /// </summary>
        public long sizeCompress;   // 当拆包策略下，该资源在压缩包中的大小
    }
    [System.Serializable]
    public class AssetEntityMeta
    {
        public string hash;
        public long size;
        public string path;
    }

    [System.Serializable]
    public class AssetEntityManifest
    {
        public string creationTime;
        public long totalSize;
        public int elementCount;
    }
}
