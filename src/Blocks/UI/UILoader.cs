/*
 * Loads view prefabs by name from a "View" folder, either through AssetsLoader or through Unity's
 * Resources.
 */
using UnityEngine;
using System.IO;
namespace Blocks.UI
{
    /// <summary>
    /// 通常的view加载接口
    /// </summary>
    public class UILoader
    {
        private static UILoader m_instance;

        /// <summary>
        /// Created lazily on first use and then shared by the static Load and LoadResources.
        /// </summary>
        private static UILoader loader
        {
            get
            {
                if (m_instance == null) m_instance = new UILoader();
                return m_instance;
            }
        }

        /// <summary>
        /// 加载指定的view
        /// </summary>
        /// <param name="viewName">view的名字</param>
        protected virtual GameObject load(string viewName)
        {
            string viewPath = Path.Combine("View", viewName);
            // The combined path goes to AssetsLoader.I unchanged, and that loader decides where it
            // is looked up.
            return AssetsLoader.I.LoadAsset<GameObject>(viewPath);
        }

        protected virtual GameObject loadResources(string viewName)
        {
            // Resources.Load returns null when no prefab exists at the path.
            return Resources.Load<GameObject>(Path.Combine("View", viewName));
        }

        /// <summary>
        /// 加载指定的view
        /// </summary>
        /// <param name="viewName">view文件的名字</param>
        public static GameObject Load(string viewName)
        {
            return loader.load(viewName);
        }

        public static GameObject LoadResources(string viewName)
        {
            return loader.loadResources(viewName);
        }
    }
}
