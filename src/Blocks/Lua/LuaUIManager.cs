using UnityEngine;
using UnityEngine.SceneManagement;

namespace Blocks.Lua
{
    /// <summary>
    /// The root canvas Lua views are drawn on. LuaMain tells it of every scene load, before the
    /// Lua hook, so the canvas is looked up again in the new scene.
    /// </summary>
    public static class LuaUIManager
    {
        private static Canvas canvas;

        public static void SceneLoaded(Scene scene)
        {
            canvas = null;
        }

        /// <summary>
        /// The first active root canvas, kept until the next scene load or until it is destroyed;
        /// null when the scene has none.
        /// </summary>
        public static Canvas GetCanvas()
        {
            if (canvas == null)
            {
                foreach (var c in Object.FindObjectsOfType<Canvas>())
                {
                    if (c.isRootCanvas)
                    {
                        canvas = c;
                        break;
                    }
                }
            }
            return canvas;
        }
    }
}
