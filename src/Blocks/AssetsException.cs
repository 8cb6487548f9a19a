using System;

namespace Blocks
{
    /// <summary>
    /// Base of the asset system's own exceptions.
    /// </summary>
    public class AssetsException : Exception
    {
        public AssetsException(string message) : base(message)
        {
        }
    }
}
