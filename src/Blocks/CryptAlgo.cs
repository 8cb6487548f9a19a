/*
 * Lists the encryption algorithms a caller can pick, and XXTea is the only one listed.
 */
namespace Blocks
{
    public enum CryptAlgo
    {
        XXTea,
    }
}
