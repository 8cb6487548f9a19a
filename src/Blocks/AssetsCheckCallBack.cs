namespace Blocks
{
    // The shape of IAssetsCheckListener's method that is assigned to it.
    public delegate void AssetsCheckCallBack(AssetsCheckError error, string errorMsg);
}
