// Stand-in for Vectrosity (a line-drawing plug-in for Unity): VectorLine keeps its name, points, width
// and line type on a GameObject of its own with a RectTransform, which SetCanvas places under a canvas.
// Draw draws nothing. Not the maker's code; written from the calls src/ makes.
using System.Collections.Generic;
using UnityEngine;

namespace Vectrosity
{
    public enum LineType { Continuous, Discrete, Points }

    public class VectorLine
    {
        readonly GameObject go;
        public List<Vector2> points2 { get; }
        public List<Vector3> points3 { get; }
        public float lineWidth { get; set; }
        public LineType lineType { get; }
        public string name { get => go.name; set => go.name = value; }
        public RectTransform rectTransform => go.transform as RectTransform;

        public VectorLine(string name, List<Vector2> points, float width, LineType lineType) : this(name, width, lineType) { points2 = points; }
        public VectorLine(string name, List<Vector3> points, float width, LineType lineType) : this(name, width, lineType) { points3 = points; }
        VectorLine(string name, float width, LineType lineType)
        {
            go = new GameObject(name, typeof(RectTransform));
            lineWidth = width;
            this.lineType = lineType;
        }

        public void SetCanvas(Canvas canvas, bool worldPositionStays) => go.transform.SetParent(canvas.transform, worldPositionStays);
        public void Draw() { }
    }
}
