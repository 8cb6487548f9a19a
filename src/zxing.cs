/*
 * Renders QR codes into UI Images and saves screenshots of the screen or of one UI element.
 * ShowQrCode encodes text through ZXing into a 256 by 256 texture and swaps it into the image,
 * destroying the previous code only when this instance made it. CaptureScreen is a coroutine that
 * reads back the finished frame, writes it as a PNG to a fixed file in the temporary cache and
 * hands the path to the callback.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.IO;
using ZXing;
using ZXing.QrCode;
/// <summary>
/// Single instance created on first access of I; it keeps only the QR code sprites it has shown.
/// </summary>
public class Zxing
{
    private static Zxing _instance;
    /// <summary>
    /// Lets ShowQrCode tell its own sprites from ones set elsewhere, which it leaves alone.
    /// </summary>
    private readonly HashSet<Sprite> qrSprites = new HashSet<Sprite>();
    public static Zxing I
    {
        get
        {
            if (_instance == null)
            {
                _instance = new Zxing();
            }
            return _instance;
        }
    }
    /// <summary>
    /// 生成二维码
    /// </summary>
    /// <param name="textForEncoding">需要保存的URL</param>
    /// <param name="width">宽</param>
    /// <param name="height">高</param>
    /// <returns></returns>
    private static Color32[] Encode(string textForEncoding, int width, int height)
    {
        var writer = new BarcodeWriter
        {
            Format = BarcodeFormat.QR_CODE,
            Options = new QrCodeEncodingOptions
            {
                Height = height,
                Width = width
            }
        };
        // Returns one Color32 per pixel for the requested size, which is why ShowQrCode passes its
        // texture's own width and height.
        return writer.Write(textForEncoding);
    }

    /// <summary>
    /// 在制定图片上显示指定链接的二维码
    /// </summary>
    /// <param name="qrCodeUrl">存储到二维码的地址</param>
    public void ShowQrCode(Image img, string qrCodeUrl)
    {
        // A null text leaves the image and its current sprite unchanged.
        if (qrCodeUrl != null)
        {
            Texture2D t2d = new Texture2D(256, 256);
            var color32 = Encode(qrCodeUrl, t2d.width, t2d.height);
            t2d.SetPixels32(color32);
            t2d.Apply();
            Sprite sprite = Sprite.Create(t2d, new Rect(0, 0, t2d.width, t2d.height), new Vector2(0.5f, 0.5f));
            // The sprite made here for the image's last code goes, with its texture.
            if (qrSprites.Remove(img.sprite))
            {
                // Texture and old sprite are read through img.sprite before it is replaced, since
                // afterwards that reference would be lost.
                UnityEngine.Object.Destroy(img.sprite.texture);
                UnityEngine.Object.Destroy(img.sprite);
            }
            img.sprite = sprite;
            qrSprites.Add(sprite);
        }
    }

    public IEnumerator CaptureScreen(RectTransform tran, Action<string> action = null)
    {
        // Without a transform the whole screen is captured.
        Rect targetRect = new Rect(0,0,Screen.width,Screen.height);
        if (tran)
        {
            CanvasScaler cs = UnityEngine.Object.FindObjectOfType<CanvasScaler>();
            if (cs == null)
            {
                // With no CanvasScaler in the scene the coroutine ends with no file written and no
                // callback.
                yield break;
            }
            Vector3 centerPos = RectTransformUtility.WorldToScreenPoint(Camera.main, tran.position);
           
            // Scales canvas units to pixels by width alone, e.g. a 1080-pixel screen with a 720
            // reference width gives 1.5, so a 200-wide element with pivot 0.5 spans 300 pixels
            // starting 150 left of its pivot point.
            float ratio = Screen.width/ cs.referenceResolution.x;
            float x = centerPos.x - tran.sizeDelta.x * tran.pivot.x * ratio;
            float y = centerPos.y - tran.sizeDelta.y * tran.pivot.y * ratio;
            targetRect = new Rect(x, y, tran.sizeDelta.x * ratio, tran.sizeDelta.y * ratio);
        }
        

        string ssname = "lastss.png";
        string sspath = Path.Combine(Application.temporaryCachePath, ssname);
        // The file name is fixed, so each capture replaces the last one.
        if (File.Exists(sspath))
        {
            File.Delete(sspath);
            Debug.Log(ssname + " deleted first!");
        }

        // Waiting for the end of the frame lets ReadPixels copy the completed rendered image.
        yield return new WaitForEndOfFrame();
        Texture2D texture = new Texture2D((int)targetRect.width, (int)targetRect.height, TextureFormat.RGB24, false);
        texture.ReadPixels(targetRect, 0, 0);
        texture.Apply();
        yield return 0;
        byte[] bytes = texture.EncodeToPNG();
        // The texture is freed once encoded; only the PNG bytes are kept.
        UnityEngine.Object.Destroy(texture);
        File.WriteAllBytes(sspath, bytes);
       
        Debug.Log("Screenshot saved: " + sspath);
        // The callback runs only after the file has been written.
        action?.Invoke(sspath);
    }

}
