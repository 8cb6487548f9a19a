namespace Blocks
{
    // The shape of IAssetsCheckListener's method that is assigned to it.
    public delegate void DecompressFilesFunc(string name, float progress);
}
