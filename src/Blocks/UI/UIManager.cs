using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Blocks.UI
{
    /// <summary>
    /// Opens and closes views. A view's prefab is found by its type name in Resources/View
    /// (UILoader.LoadResources), so the boot views work before any entity is loaded. An opened
    /// view is kept and opened again on the next OpenView of its type.
    /// </summary>
    public static class UIManager
    {
        private static readonly List<UIBaseView> views = new List<UIBaseView>();

        public static T OpenView<T>() where T : UIBaseView
        {
            T view = null;
            foreach (var kept in views)
            {
                if (kept != null && kept is T)
                {
                    view = (T)kept;
                    break;
                }
            }
            if (view == null)
            {
                string viewName = typeof(T).Name;
                GameObject prefab = UILoader.LoadResources(viewName);
                if (prefab == null)
                {
                    Debug.LogError("UIManager: no view prefab " + viewName);
                    return null;
                }
                GameObject go = Object.Instantiate(prefab, RootCanvas(), false);
                go.name = viewName;
                view = go.GetComponent<T>();
                views.Add(view);
                view.OnCreate();
            }
            view.gameObject.SetActive(true);
            view.transform.SetAsLastSibling();
            view.OnOpen();
            UIFader fader = view.GetComponent<UIFader>();
            if (fader != null)
                fader.In();
            return view;
        }

        public static void CloseView(UIBaseView view)
        {
            if (view == null)
                return;
            view.OnClose();
            // A view with a UIFader hides when its out transition ends.
            UIFader fader = view.GetComponent<UIFader>();
            if (fader != null)
                fader.Out(() => view.gameObject.SetActive(false));
            else
                view.gameObject.SetActive(false);
        }

        /// <summary>
        /// Forgets every view; their objects stay (GameManager.Restart destroys them).
        /// </summary>
        public static void CleanUp()
        {
            views.Clear();
        }

        /// <summary>
        /// The first root canvas, else a new one made as GameManager makes it (with an
        /// EventSystem when there is none).
        /// </summary>
        private static Transform RootCanvas()
        {
            foreach (var canvas in Object.FindObjectsOfType<Canvas>())
            {
                if (canvas.isRootCanvas)
                    return canvas.transform;
            }
            GameObject uiRoot = new GameObject("Canvas");
            uiRoot.layer = LayerMask.NameToLayer("UI");
            uiRoot.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
            uiRoot.AddComponent<CanvasScaler>();
            uiRoot.AddComponent<GraphicRaycaster>();
            if (Object.FindObjectOfType<EventSystem>() == null)
            {
                GameObject eventSystem = new GameObject("EventSystem");
                eventSystem.AddComponent<EventSystem>();
                eventSystem.AddComponent<StandaloneInputModule>();
                eventSystem.AddComponent<TouchInputModule>();
            }
            return uiRoot.transform;
        }
    }
}
