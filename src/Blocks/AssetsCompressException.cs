/*
 * Exception type deriving from AssetsException that only passes its message to the base
 * constructor.
 */
namespace Blocks
{
    public class AssetsCompressException : AssetsException
    {
        public AssetsCompressException(string message) : base(message)
        {
        }
    }
}
