namespace Blocks
{
    // Members AssetsManifest.cs lacks; the rest of these classes (and [Serializable]) are there.
    public partial class AssetEntityElement
    {
        public string name;     // 资源名字，带Hash的
    }
    public partial class AssetGlobalElement
    {
        public int index;
        /// <summary>
        /// Compare with size: size is the original file length, sizeCompress the stored length in
        /// the split package.
        /// </summary>
        public long sizeCompress;   // 当拆包策略下，该资源在压缩包中的大小
    }
    public partial class AssetEntityMeta
    {
        public string path;
    }

    public partial class AssetEntityManifest
    {
        public string creationTime;
        public long totalSize;
        public int elementCount;
    }
}
