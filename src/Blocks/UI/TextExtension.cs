using UnityEngine.UI;

namespace Blocks.UI
{
    public static class TextExtension
    {
        /// <summary>
        /// Sets the text (null gives an empty text).
        /// </summary>
        public static void SetText(this Text text, string value)
        {
            text.text = value;
        }
    }
}
