using System;
using UnityEngine;

namespace Blocks.UI
{
    /// <summary>
    /// The content of a scroll list. Its elements are copies of a sample; OnInstanceElement makes
    /// one (a Lua view sets it so each copy gets its own bound table) and returns it.
    /// </summary>
    public class ScrollContent : MonoBehaviour
    {
        public Func<RectTransform, RectTransform> OnInstanceElement;
    }
}
