using System.Collections.Generic;
using UnityEngine;

namespace Blocks.Core
{
    /// <summary>
    /// Copies of template objects, kept per template so they can be dropped together.
    /// </summary>
    public static class Caching
    {
        private static Dictionary<GameObject, List<GameObject>> pools = new Dictionary<GameObject, List<GameObject>>();

        /// <summary>
        /// A new copy of template, under the template's parent and as active as the template.
        /// </summary>
        public static GameObject Get(GameObject template)
        {
            List<GameObject> copies;
            if (!pools.TryGetValue(template, out copies))
            {
                copies = new List<GameObject>();
                pools.Add(template, copies);
            }
            copies.RemoveAll(c => c == null);
            var copy = Object.Instantiate(template, template.transform.parent);
            copies.Add(copy);
            return copy;
        }

        /// <summary>
        /// Forgets the copies of template; with destroy, the copies still alive and the template
        /// itself are destroyed too.
        /// </summary>
        public static void Clean(GameObject template, bool destroy)
        {
            List<GameObject> copies;
            if (pools.TryGetValue(template, out copies))
            {
                pools.Remove(template);
                if (destroy)
                {
                    foreach (var copy in copies)
                    {
                        if (copy != null) Object.Destroy(copy);
                    }
                }
            }
            if (destroy && template != null) Object.Destroy(template);
        }
    }
}
