using UnityEngine;

    /// <summary>
    /// 正交视图下自适应屏幕大小
    /// </summary>
    public class GameCameraSizeAdapter : MonoBehaviour
    {
        [SerializeField] public float GAME_WIDTH = 505;
        [SerializeField] public float GAME_HEIGHT= 900;
        // Use this for initialization
        void Start()
        {
            // orthographicSize is half the visible height. Keeping GAME_WIDTH in view gives height
            // = width × screen aspect, e.g. 505 × 1920 / 1080 ≈ 898, size ≈ 449.
            float viewHeight =GAME_WIDTH*Screen.height/Screen.width;
            
            Camera camera= this.transform.GetComponent<Camera>();
            if (camera)
            {
                camera.orthographicSize = viewHeight * 0.5f;
            }
            
        }

        // Update is called once per frame
        void Update()
        {
        
        }
    }
