/*
 * Keeps the app awake and restarts the startup flow on demand: Restart clears the UI under the
 * first root canvas, or builds a new canvas and EventSystem when none exists, resets the asset
 * checker and loader, and re-runs GameEntry.Entry.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using Blocks.UI;

namespace Blocks
{
    public class GameManager : MonoBehaviour
    {
        public static GameManager I;

        void Awake()
        {
            I = this;
            GameObject.DontDestroyOnLoad(this);
            // The screen never dims while the game runs, and background asset loading runs at
            // lowered priority.
            Screen.sleepTimeout = SleepTimeout.NeverSleep;
            Application.backgroundLoadingPriority = ThreadPriority.BelowNormal;
        }

        public void Restart()
        {
            // Only the first root canvas found is cleared; nested canvases are skipped by the
            // isRootCanvas test.
            var canvases = GameObject.FindObjectsOfType<Canvas>();
            Canvas rootCanvas = null;
            for (int i = 0; i < canvases.Length; i++)
            {
                var item = canvases[i];
                if (item.isRootCanvas)
                {
                    rootCanvas = item;
                    break;
                }
            }

            if (rootCanvas != null)
            {
                // UIManager's bookkeeping is cleaned before the view objects under the canvas are
                // destroyed.
                UIManager.CleanUp();
                foreach (Transform t in rootCanvas.transform)
                {
                    Destroy(t.gameObject);
                }
            }
            else
            {
                CreateNewUI();
            }

            StartCoroutine(IRestart());
        }

        private IEnumerator IRestart()
        {
            // Destroy takes effect at the end of the frame, so waiting here lets the old views
            // disappear before Entry looks for a UIGameEntryView.
            yield return new WaitForEndOfFrame();
            AssetsChecker.I.ResetAssetsCheck();
            AssetsLoader.I.CleanUp();
            yield return GameEntry.I.Entry();
        }

        private static GameObject CreateNewUI()
        {
            GameObject uiRoot = new GameObject("Canvas");
            uiRoot.layer = LayerMask.NameToLayer("UI");

            Canvas uiCanvas = uiRoot.AddComponent<Canvas>();
            uiCanvas.renderMode = RenderMode.ScreenSpaceOverlay;

            uiRoot.AddComponent<CanvasScaler>();
            uiRoot.AddComponent<GraphicRaycaster>();

            EventSystem es = GameObject.FindObjectOfType<EventSystem>();
            if (es == null)
            {
                GameObject eventSystem = new GameObject("EventSystem");
                eventSystem.AddComponent<EventSystem>();
                eventSystem.AddComponent<StandaloneInputModule>();
                eventSystem.AddComponent<TouchInputModule>();
            }
            return uiRoot;
        }
    }
}
