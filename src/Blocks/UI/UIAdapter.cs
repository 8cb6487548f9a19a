/*
 * Records the screen's height-to-width ratio at Awake in static fields that can be read without an
 * instance; each UIAdapter that awakes overwrites them.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
namespace Blocks.UI
{
    /// <summary>
    /// 界面自适应, 适配 iPhoneX
    /// </summary>
    public class UIAdapter : UIBehaviour
    {
        public enum Resolution
        {
            Other = 0,
            Normal = 1,  
            IPhoneX = 2
        }

        private RectTransform m_Content;
        /// <summary>
        /// 标准分辨率
        /// </summary>
        [SerializeField]
        private Resolution m_standard = Resolution.Normal;
        /// <summary>
        /// 其他分辨率
        /// </summary>
        [SerializeField]
        private Vector2 m_otherResolution;

        public Resolution standard
        {
            get
            {
                return m_standard;
            }

            set
            {
                m_standard = value;
            }
        }

        public Vector2 otherResolution
        {
            get
            {
                return m_otherResolution;
            }

            set
            {
                m_otherResolution = value;
            }
        }

        /// <summary>
        /// Starts true and is cleared by the first Awake of any UIAdapter.
        /// </summary>
        public static bool IS_NEEND_RESET_SIZE = true;
        /// <summary>
        /// The default matches a 1080 × 1920 portrait screen, since 1920 / 1080 ≈ 1.778; a 1080 ×
        /// 2340 screen computes about 2.167.
        /// </summary>
        public static float SCREEN_RATIO = 1.778f;

        protected override void Awake()
        {
            CheckResolution();
        }

        void CheckResolution()
        {
            //获取当前屏幕宽高比
            SCREEN_RATIO = Screen.height / (float)Screen.width;
            IS_NEEND_RESET_SIZE = false;
        }

        protected override void Start()
        {
        }
    }
}
