/*
 * Serializable record of a version string plus named fields, each field with a code string and a
 * size. ToMap indexes the fields by name, skipping null names and keeping the first of duplicate
 * names; a null array yields an empty map.
 */
using System;
using System.Collections.Generic;

namespace Blocks
{
    [Serializable]
    public class MarshalData
    {
        public string version;
        public MarshalField[] fields;

        public Dictionary<string, MarshalField> ToMap()
        {
            Dictionary<string, MarshalField> map = new Dictionary<string, MarshalField>();
            if (fields == null)
            {
                return map;
            }
            for (int i = 0; i < fields.Length; i++)
            {
                if (fields[i].name != null && !map.ContainsKey(fields[i].name))
                {
                    map.Add(fields[i].name, fields[i]);
                }
            }
            return map;
        }
    }

    [Serializable]
    public class MarshalField
    {
        public string name;
        public string code;
        public int size;
    }
}
