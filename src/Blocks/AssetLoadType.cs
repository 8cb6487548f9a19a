namespace Blocks
{
    /// <summary>
    /// Where assets (and scripts) are loaded from. A serialized field of Assets, so the names and
    /// their order stay as they are.
    /// </summary>
    public enum AssetLoadType
    {
        Resources,      // Resources.Load，不使用Bundle
        StorageAssets,  // 存储目录中的Bundle
        Edior_Direct,   // 编辑器直接加载，跳过检查
    }
}
