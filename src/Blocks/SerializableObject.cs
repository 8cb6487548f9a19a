using System;
using System.Collections.Generic;
using UnityEngine;

namespace Blocks
{
    /// <summary>
    /// A MonoBehaviour whose serialized lists name what a script binds: single fields, arrays of
    /// fields, child objects and named groups of children.
    /// </summary>
    public abstract class SerializableObject : MonoBehaviour
    {
        public SerializableField[] fields = new SerializableField[0];
        public SerializableFieldArray[] fieldArrays = new SerializableFieldArray[0];
        public SerializableObject[] children = new SerializableObject[0];
        public SerializableGroup[] groups = new SerializableGroup[0];

        /// <summary>
        /// Calls action on each child, then on each group member; an object listed more than once
        /// is visited once, and empty entries are skipped. Destroyed children are still visited,
        /// so their OnDestroy can run from their parent's.
        /// </summary>
        public void ForeachChildren(Action<SerializableObject> action)
        {
            var visited = new HashSet<SerializableObject>();
            var all = new List<SerializableObject>();
            if (children != null) all.AddRange(children);
            if (groups != null)
            {
                foreach (var group in groups)
                {
                    if (group != null && group.children != null) all.AddRange(group.children);
                }
            }
            foreach (var child in all)
            {
                if (!ReferenceEquals(child, null) && visited.Add(child)) action(child);
            }
        }
    }
}
