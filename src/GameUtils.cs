/*
 * Static helpers for a Unity game: deep copies made by round-tripping an object through a memory
 * stream, a DOTween effect that floats UI text up and then destroys it, an in-place quicksort for
 * int arrays, an in-place list shuffle, a CPU-side texture resize with three filter modes, and a
 * Unix millisecond timestamp. The methods share no state; QuickSort relies on the private
 * Partition helper.
 */
using UnityEngine;
using System.Collections;
using DG.Tweening;
using UnityEngine.Assertions;
using System.IO;
using System.Xml.Serialization;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.UI;

public static class GameUtils
{

    /// <summary>
    /// XmlSerializer round-trips only public fields and properties and needs a public parameterless
    /// constructor on T, so anything it cannot see comes back at its default value.
    /// </summary>
    public static T DeepCopy<T>(T obj)
    {
        object retval;
        using (MemoryStream ms = new MemoryStream())
        {
            XmlSerializer xml = new XmlSerializer(typeof(T));
            //序列化成流
            xml.Serialize(ms, obj);
            // After Serialize the stream position is at the end, so it must be rewound before
            // reading back.
            ms.Seek(0, SeekOrigin.Begin);
            //反序列化成对象
            retval = xml.Deserialize(ms);
            ms.Close();
        }
        return (T)retval;
    }



    /// <summary>
    /// BinaryFormatter copies the whole object graph, private fields included, but throws unless
    /// every type in the graph is marked Serializable.
    /// </summary>
    public static T DeepClone<T>(this T obj)
    {
        using (Stream objectStream = new MemoryStream())
        {
            System.Runtime.Serialization.IFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
            formatter.Serialize(objectStream, obj);
            objectStream.Seek(0, SeekOrigin.Begin);
            return (T)formatter.Deserialize(objectStream);
        }
    }

    static IEnumerator DestroyTip(Text txt, float duration = 2)
    {
        // Unity's overloaded null check also skips a Text that was destroyed during the wait.
        yield return new WaitForSeconds(duration);
        if (txt != null)
        {
            UnityEngine.Object.Destroy(txt.gameObject);
        }
    }

    //向上飘动后销毁  需要Canvas 默认铺满全屏的游戏坐标
    public static void FlyTo(this Text text, float duration = 2f)
    {
        RectTransform rectTransform = text.rectTransform;

        // The steps add up to duration: with the default 2 the text rises 50 units in 0.5 s, holds
        // for 1 s, then reaches 100 above its start in 0.5 s and is destroyed. Both targets come
        // from the starting y.
        Sequence seq = DOTween.Sequence();
        seq.Append(rectTransform.DOMoveY(rectTransform.position.y + 50, 0.5f));
        seq.AppendInterval(duration - 1);
        seq.Append(rectTransform.DOMoveY(rectTransform.position.y + 100, 0.5f).OnComplete(() => { UnityEngine.Object.Destroy(rectTransform.gameObject); }));

    }

    private static int Partition(int[] arr, int low, int high)
    {
        if (arr.Length == 0)
            return 0;
        if (low >= high)
            return 0;
        // Median of three: with low 0 and high 5, middle is 2; if those slots hold 5, 1 and 9, the
        // key is 5, 1 goes to middle and 9 to high. Ranges of two elements skip this step and use
        // arr[low] as the key.
        int middle = low + (int)((high - low) * 0.5f);
        int key = arr[low];
        if (middle > low)
        {
            int x = arr[low];
            int y = arr[middle];
            int z = arr[high];
            int max = Mathf.Max(x, y, z);
            int min = Mathf.Min(x, y, z);
            key = x + y + z - max - min;
            arr[high] = max;
            arr[middle] = min;
            arr[low] = key;
        }
        // The key's slot is the first hole. The scan from high moves a value below the key into
        // it, and the scan from low moves a value above the key into the hole left at high. This
        // repeats until the indices meet at the key's final index.
        while (high > low)
        {

            while (arr[high] >= key && high > low)
            {
                high--;
            }
            arr[low] = arr[high];
            while (arr[low] <= key && high > low)
            {
                low++;
            }
            arr[high] = arr[low];
        }
        arr[low] = key;
        return low;


    }

    /// <summary>
    /// high is inclusive, so a whole array is sorted with QuickSort(arr, 0, arr.Length - 1).
    /// </summary>
    public static void QuickSort(int[] arr, int low, int high)
    {
        if (low >= high)
            return;
        int pivot = Partition(arr, low, high);
        QuickSort(arr, low, pivot - 1);
        QuickSort(arr, pivot + 1, high);
    }
    /// <summary>
    /// 快速静态随机
    /// </summary>
    /// <param name="arr">原始序列</param>
    /// <param name="isPortion">是否进行局部随机</param>
    /// <param name="low">下限区域</param>
    /// <param name="high">上限区域</param>
    /// <returns>随机列表</returns>
    public static List<T> QuickRandom<T>(List<T> arr, bool isPortion = false, int low = 0, int high = 0)
    {
        if (arr.Count <= 0)
            return arr;
        int varLow = 0;
        int varHigh = arr.Count;
        if (isPortion)
        {
            varLow = low;
            varHigh = high;
        }
        T t;
        int RandId = 0;
        System.Random random = new System.Random();
        // Each slot i swaps with a random strictly later index in [i + 1, varHigh - 1], because
        // Next's upper bound is exclusive. The list is changed in place and returned. In portion
        // mode high is exclusive, and with its default 0 nothing moves.
        for (int i = varLow; i < varHigh - 1; i++)
        {
            t = arr[i];
            RandId = random.Next(i + 1, varHigh);
            arr[i] = arr[RandId];
            arr[RandId] = t;
        }
        return arr;
    }

    public enum ImageFilterMode : int
    {
        //最近邻过滤	该模式会利用最临近的一个像素点的颜色来设置采样后的颜色。
        Nearest=0,
        //双线性过滤	该模式会利用采样点如近的四个像素点的颜色来插值出采样后的颜色。
        Biliner=1,
        //平均值过滤	该模式会利用采样点相近的一组像素点的颜色（数目由缩放比例决定）来插值出采样后的颜色。
        Average=2
    }
    public static Texture2D ResizeTexture(Texture2D pSource, ImageFilterMode pFilterMode, float pScale)
    {
        // GetPixels needs a readable source texture. For example, 100x50 at scale 0.5 gives a
        // 50x25 RGBA32 texture with pixelRatio (2, 2).
        Color[] texColors = pSource.GetPixels(0);
        Vector2 size = new Vector2(pSource.width, pSource.height);
        float newWidth = Mathf.RoundToInt(pSource.width * pScale);
        float newHeight = Mathf.RoundToInt(pSource.height * pScale);
        Texture2D newTex = new Texture2D((int)newWidth, (int)newHeight, TextureFormat.RGBA32, false);
        int nPixelsCount = (int)newWidth * (int)newHeight;
        Color[] newColors = new Color[nPixelsCount];
        //计算每像素的增量  
        Vector2 pixelRatio = new Vector2(size.x / newWidth, size.y / newHeight);
        Vector2 pixel = default(Vector2);
        for (int i = 0; i < nPixelsCount; i++)
        {
            // Output index i maps to column i % newWidth and row floor(i / newWidth). At width 50,
            // column 10 samples source x = 10 / 50 * 100 = 20.
            float x = i % newWidth;
            float y = Mathf.Floor(i / newWidth);
            pixel.x = (x / newWidth) * size.x;
            pixel.y = (y / newHeight) * size.y;
            if (pFilterMode == ImageFilterMode.Nearest)
            {
                pixel.x = Mathf.Min(Mathf.Round(pixel.x), size.x - 1);
                pixel.y = Mathf.Min(Mathf.Round(pixel.y), size.y - 1);
                int nIndex = (int)(pixel.y * size.x + pixel.x);
                newColors[i] = texColors[nIndex];
            }
            else if (pFilterMode == ImageFilterMode.Biliner)
            {
                // The fractions weight the four neighbouring texels, first along x on both rows
                // and then between the rows along y. The clamped ceil makes edge samples reuse the
                // last texel.
                float fracX = pixel.x - Mathf.Floor(pixel.x);
                float fracY = pixel.y - Mathf.Floor(pixel.y);
                float ceilX = Mathf.Min(Mathf.Ceil(pixel.x), size.x - 1);
                float ceilY = Mathf.Min(Mathf.Ceil(pixel.y), size.y - 1);

                int index1 = (int)(Mathf.Floor(pixel.y) * size.x + Mathf.Floor(pixel.x));
                int index2 = (int)(Mathf.Floor(pixel.y) * size.x + ceilX);
                int index3 = (int)(ceilY * size.x + Mathf.Floor(pixel.x));
                int index4 = (int)(ceilY * size.x + ceilX);

                newColors[i] = Color.Lerp(Color.Lerp(texColors[index1], texColors[index2], fracX), Color.Lerp(texColors[index3], texColors[index4], fracX), fracY);
            }
            else if (pFilterMode == ImageFilterMode.Average)
            {
                // The average covers a box of about pixelRatio texels centred on the sample and
                // clipped to the texture. With ratio 2 at x 20 it covers columns 19 and 20.
                int xFrom = (int)Mathf.Max(Mathf.Floor(pixel.x - pixelRatio.x * 0.5f), 0);
                int xTo = (int)Mathf.Min(Mathf.Ceil(pixel.x + pixelRatio.x * 0.5f), size.x);

                int yFrom = (int)Mathf.Max(Mathf.Floor(pixel.y - pixelRatio.y * 0.5f), 0);
                int yTo = (int)Mathf.Min(Mathf.Ceil(pixel.y + pixelRatio.y * 0.5f), size.y);

                Color col = new Color();
                float nColorsCount = 0;
                for (int py = yFrom; py < yTo; py++)
                {
                    for (int px = xFrom; px < xTo; px++)
                    {
                        col += texColors[(int)(py * size.x + px)];
                        nColorsCount++;
                    }
                }
                newColors[i] = col / nColorsCount;
            }
        }
        newTex.SetPixels(newColors);
        newTex.Apply();

        return newTex;
    }

    /// <summary>
    /// 获取时间戳
    /// </summary>
    /// <returns></returns>
    public static long GetTimeStamp()
    {
        // Gives milliseconds since the Unix epoch in UTC, truncated by the cast.
        return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds; // 相差毫秒数
    }
}
