namespace Blocks
{
    // The shapes of IAssetsCheckListener's methods, which are assigned to these delegates.
    public delegate void AssetsCheckCallBack(AssetsCheckError error, string errorMsg);
    public delegate void UpdateAssetsFunc(string filename, float progress, string downloaded, string total, string speed);
    public delegate void DecompressFilesFunc(string name, float progress);
}
