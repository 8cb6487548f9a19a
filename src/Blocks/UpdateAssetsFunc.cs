namespace Blocks
{
    // The shape of IAssetsCheckListener's method that is assigned to it.
    public delegate void UpdateAssetsFunc(string filename, float progress, string downloaded, string total, string speed);
}
