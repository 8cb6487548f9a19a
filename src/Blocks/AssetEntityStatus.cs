namespace Blocks
{
    /// <summary>
    /// State of an entity as reported by AssetsChecker.CheckAssetEntityUpdate.
    /// </summary>
    public enum AssetEntityStatus
    {
        None,           // 已是最新
        Updating,       // 正在更新
        NeedDownload,   // 本地没有，需要下载
        NeedUpdate,     // 本地有旧版本，需要更新
    }
}
