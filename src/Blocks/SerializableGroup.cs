using System;

namespace Blocks
{
    /// <summary>
    /// Child objects bound, in order, into the script array named groupName.
    /// </summary>
    [Serializable]
    public class SerializableGroup
    {
        public string groupName;
        public SerializableObject[] children = new SerializableObject[0];
    }
}
