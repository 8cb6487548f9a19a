// Stand-in for the BarcodeWriter of ZXing.Net's Unity build (a writer that returns Color32[]), on the
// served ZXing.Net package's generic writer: the package encodes, Color32Renderer turns the module matrix
// into texture pixels. Not the maker's code; written from the calls src/ makes.
using UnityEngine;
using ZXing.Common;
using ZXing.Rendering;

namespace ZXing
{
    public class BarcodeWriter : BarcodeWriter<Color32[]>
    {
        public BarcodeWriter() { Renderer = new Color32Renderer(); }
    }
}

namespace ZXing.Rendering
{
    /// <summary>One pixel per matrix cell, black on white, rows from the bottom as a Texture2D holds them.</summary>
    public class Color32Renderer : IBarcodeRenderer<Color32[]>
    {
        static readonly Color32 Black = new Color32(0, 0, 0, 255), White = new Color32(255, 255, 255, 255);

        public Color32[] Render(BitMatrix matrix, BarcodeFormat format, string content) => Render(matrix, format, content, null);

        public Color32[] Render(BitMatrix matrix, BarcodeFormat format, string content, EncodingOptions options)
        {
            int w = matrix.Width, h = matrix.Height;
            var pixels = new Color32[w * h];
            for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                    pixels[y * w + x] = matrix[x, h - 1 - y] ? Black : White;
            return pixels;
        }
    }
}
