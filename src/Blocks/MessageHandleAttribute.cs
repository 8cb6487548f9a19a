using System;

namespace Blocks
{
    /// <summary>
    /// Marks a non-public static method with the parameters of Net.NetResponseHandler that handles
    /// the messages of one opcode not matched to a request.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class MessageHandleAttribute : Attribute
    {
        public uint opcode;

        public MessageHandleAttribute(uint opcode)
        {
            this.opcode = opcode;
        }
    }
}
