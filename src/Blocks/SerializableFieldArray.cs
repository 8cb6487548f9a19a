using System;
using System.Collections.Generic;

namespace Blocks
{
    /// <summary>
    /// Fields bound, in order, into the entries of one script array named name.
    /// </summary>
    [Serializable]
    public class SerializableFieldArray
    {
        public string name;
        public List<SerializableField> fields = new List<SerializableField>();
    }
}
