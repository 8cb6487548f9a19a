namespace Blocks
{
    /// <summary>
    /// Outcome of an asset check, passed to OnCheckFinished. None (0) is the default: no error
    /// recorded yet.
    /// </summary>
    public enum AssetsCheckError
    {
        None = 0,
        Finished,
        DownloadNetError,
        DecompressError,
        DataException,
        VerifyFailed,
        DownloadAborted,
        DownloadIOSAppLoseFocus,
    }
}
