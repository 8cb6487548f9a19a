/*
 * Static helpers that let Lua draw Vectrosity lines on a UI canvas. The canvas is fetched from
 * LuaUIManager on first use unless SetCanvas supplied one, and with no canvas DrawLine2D returns
 * null.
 */
using System.Collections.Generic;
using UnityEngine;
using XLua;


namespace Blocks.Lua
{
    [LuaCallCSharp(GenFlag.No)]
    public class LuaVectorLine
    {
        private static Canvas mCanvas;

        /// <summary>
        /// Lazily cached; a null result is retried on the next access.
        /// </summary>
        private static Canvas canvas
        {
            get
            {
                if (mCanvas == null)
                {
                    mCanvas = LuaUIManager.GetCanvas();
                }
                return mCanvas;
            }
        }

        public static void SetCanvas(Canvas _canvas)
        {
            mCanvas = _canvas;
        }

        public static void SetParent(GameObject parent)
        {
            _ = parent.GetComponent<RectTransform>() == null;
        }

        /// <summary>
        /// array must be a Lua table of tables with numeric x and y; for example,
        /// {{x=0,y=0},{x=100,y=50}} gives two points. lineType is cast straight to
        /// Vectrosity.LineType. The line is attached to the canvas, its RectTransform is reset by
        /// SetupTransform, and it is drawn once before being returned.
        /// </summary>
        public static Vectrosity.VectorLine DrawLine2D(string name, float width, int lineType, LuaTable array)
        {
            if (canvas == null)
            {
                return null;
            }
            
            var points = new List<Vector2>();
            Debug.LogError("Length:" + array.Length);
            array.ForEach<int, LuaTable>((k, v) =>
            {
                Debug.LogError("Foreach Key :" + k);
                var x = v.Get<float>("x");
                var y = v.Get<float>("y");
                points.Add(new Vector2(x, y));
            });

            var type = (Vectrosity.LineType)lineType;
            var line = new Vectrosity.VectorLine(name, points, width, type);
            line.SetCanvas(canvas, true);
            SetupTransform(line.rectTransform);
            line.Draw();
            return line; //返回前端，便于前端后续所有操作唯一性
        }

        /// <summary>
        /// Zero anchors, pivot and offsets with unit scale place the rect at the parent's
        /// bottom-left corner, so the line's local origin sits at that corner.
        /// </summary>
        private static void SetupTransform(RectTransform rectTransform)
        {
            rectTransform.offsetMin = Vector2.zero;
            rectTransform.offsetMax = Vector2.zero;
            rectTransform.anchorMin = Vector2.zero;
            rectTransform.anchorMax = Vector2.zero;
            rectTransform.localPosition = Vector3.zero;
            rectTransform.pivot = Vector2.zero;
            rectTransform.anchoredPosition = Vector2.zero;
            rectTransform.localScale = Vector3.one;
        }
        
        public static void DrawLine3D()
        {
            List<Vector3> points = new List<Vector3>();
            Vectrosity.VectorLine line3D = new Vectrosity.VectorLine("Line", points, 2.0f,
                Vectrosity.LineType.Continuous);
            line3D.Draw();
        }

        public static void AddPoint2D()
        {
        }
    }
}
