using System;

namespace Blocks
{
    /// <summary>
    /// A named reference to an object of the scene or an asset, bound into a script by name.
    /// </summary>
    [Serializable]
    public class SerializableField
    {
        public string name;
        public UnityEngine.Object obj;
    }
}
