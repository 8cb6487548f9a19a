using System;

namespace Blocks
{
    /// <summary>
    /// Marks a class whose non-public static [MessageHandle] methods Reflection.Inject registers.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class MessageReceiverAttribute : Attribute
    {
    }
}
