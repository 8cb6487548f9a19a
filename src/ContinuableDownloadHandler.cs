/*
 * Downloads a UnityWebRequest body into a temp file under the persistent Download folder and
 * resumes it on a later try. The constructor reads the JSON meta beside that file and, when the
 * partial file fits, asks for the rest with Range and If-Range. The first ReceiveContentLength
 * call decides the reply: a 200 rewrites the meta and drops the old temp file, and a 200 or 206
 * opens an append stream that ReceiveData fills. CompleteContent returns the whole file, copies it
 * to savePath if given, deletes temp and meta, and prunes stale leftovers.
 */
using System.IO;
using UnityEngine;
using UnityEngine.Networking;

/// <summary>
/// 有缺陷，其他操作导致meta和temp信息不对应就完蛋了
/// 文件下载到路径是asset.temp，meta保存在asset.temp.meta中
/// meta 记录下载信息：etag，lastModify，contentLength，date
/// </summary>
public class ContinuableDownloadHandler : DownloadHandlerScript {
    private const string DownloadDirectory = "Download";
    private const string TempFileExt = "temp";
    private const string MetaFileExt = "temp.meta";
    private const string CleanUpDateKey = "TEMPLATE_DOWNLOAD_DATE";

    /// <summary>
    /// Full size in bytes, from a 200 reply or from the meta when resuming; while it is 0, as for a
    /// chunked 200 reply, GetProgress reports 0.
    /// </summary>
    public int contentLength;
    /// <summary>
    /// Starts at the temp file's size on resume, so progress counts bytes already on disk.
    /// </summary>
    public int downloaded;
    public int speed;

    UnityWebRequest request;
    string filePath;
    string metaPath;
    string savePath;
    Stream stream;
    [System.Serializable]
    private class ContinuableMeta {
        public string etag;
        public string lastModify;
        public int length;
        public string date;

        public byte[] ToBytes() {
            string json = UnityEngine.JsonUtility.ToJson(this);
            return System.Text.Encoding.UTF8.GetBytes(json);
        }

        public static ContinuableMeta FromBytes(byte[] data) {
            var json = System.Text.Encoding.UTF8.GetString(data);
            return UnityEngine.JsonUtility.FromJson<ContinuableMeta>(json);
        }
        public void SaveToFile(string path) {
            if (string.IsNullOrEmpty(path)) {
                return;
            }
            System.IO.File.WriteAllBytes(path, ToBytes());
        }

        public static ContinuableMeta LoadFromFile(string path) {
            if (!System.IO.File.Exists(path)) {
                return null;
            }
            return FromBytes(System.IO.File.ReadAllBytes(path));
        }
    }

    byte[] contentData = null;
    bool responsed = false;
    float lastReceiveTime = 0;
    int lastDownload = 0;
    /// <summary>
    /// Set when the temp file already has the full length; a 206 reply then opens no stream and its
    /// bytes are dropped, so the file on disk is the result.
    /// </summary>
    bool dataFull = false;
    public ContinuableDownloadHandler(UnityWebRequest request,string savePath=null) {
        this.request = request;
        this.savePath = savePath;
        // For a URL ending "/files/asset.zip" this gives Download/asset.temp and the meta
        // Download/asset.temp.meta; URLs with the same file name share these files.
        filePath = GetDownloadTempPath(request.url);
        metaPath = System.IO.Path.ChangeExtension(filePath, MetaFileExt);
        responsed = false;
        dataFull = false;
        if (System.IO.File.Exists(filePath) && System.IO.File.Exists(metaPath)) {
			
			Debug.LogError("metaPath:"+ metaPath);
						var meta = ContinuableMeta.LoadFromFile(metaPath);
            if (meta == null) {
                return;
            }

            var fileLength = (new FileInfo(filePath)).Length;
            // A temp file longer than the meta says sends no Range, so the whole body is asked for
            // and a 200 reply then deletes the old temp file.
            if (fileLength > meta.length) {
                return;
            }

            downloaded = (int)fileLength;
            contentLength = meta.length;
            // A full file zeroes both values, so the header becomes "bytes=0-0" and asks for one
            // byte; meta.length changes only in memory.
            if (fileLength == meta.length) {
                dataFull = true;
                fileLength = meta.length = 0;
            }
            // With 400 of 1000 bytes on disk this sends "bytes=400-1000".
            string contentRange = string.Format("bytes={0}-{1}", fileLength, meta.length);
            request.SetRequestHeader("Range", contentRange);
            // If Last-Modified no longer matches, the server answers 200 with the whole body
            // instead of a 206.
            request.SetRequestHeader("If-Range", meta.lastModify);
        }
    }

    ~ContinuableDownloadHandler() {
        Release();
    }

    /// <summary>
    /// A download that fails or is aborted never reaches CompleteContent, so disposing the request
    /// closes the temp file here, and a later try can open it again.
    /// </summary>
    public override void Dispose() {
        Release();
        base.Dispose();
    }

    string GetDownloadTempPath(string url) {
        string fileName = Path.GetFileNameWithoutExtension(url);
        fileName = Path.ChangeExtension(fileName, TempFileExt);
        var dir = Path.Combine(Application.persistentDataPath, DownloadDirectory);
        if (!Directory.Exists(dir)) {
            Directory.CreateDirectory(dir);
        }
        return Path.Combine(dir, fileName);
    }

    void Release() {
        if (stream != null) {
            stream.Flush();
            stream.Close();
            stream.Dispose();
            stream = null;
        }
    }

    protected override byte[] GetData() {
        return contentData;
    }

    protected override void CompleteContent() {
        // An error reply with no body (a 404) brings no file: the partial download stays for the
        // next try and nothing is saved.
        if (request.responseCode != 200 && request.responseCode != 206) {
            return;
        }
        try {
            // The append stream still holds the file, so it is closed before the read.
            Release();
            contentData = File.ReadAllBytes(filePath);

            if (File.Exists(metaPath)) {
                File.Delete(metaPath);
            }

            if (!string.IsNullOrEmpty(savePath)) {
                var folder = Path.GetDirectoryName(savePath);
                if (!Directory.Exists(folder)) {
                    Directory.CreateDirectory(folder);
                }
                if (File.Exists(savePath)) {
                    File.Delete(savePath);
                }
                File.Copy(filePath, savePath);
            }
            File.Delete(filePath);
        }
        catch (System.Exception e) {
            // On any failure both files go, so the next try sends no Range and starts over.
            if (File.Exists(metaPath)) {
                File.Delete(metaPath);
            }

            if (File.Exists(filePath)) {
                File.Delete(filePath);
            }
            UnityEngine.Debug.LogError("UnityWebRequest Continuable Download Exception:" + e.Message);
        }
        // This runs after every completed 200 or 206, whether saving succeeded or failed.
        CleanUp();
    }

    /// <summary>
    /// The length argument is the size of this reply; on a 206 it is ignored and contentLength
    /// keeps the full size from the meta.
    /// </summary>
    protected override void ReceiveContentLength(int contentLength) {
		Debug.LogError("Code:" + request.responseCode);
        if (responsed) {
            return;
        }

        responsed = true;
        if (request == null) {
            return;
        }

        if (request.isHttpError || request.isNetworkError) {
            return;
        }

        if (request.responseCode != 200 && request.responseCode != 206) {
            return;
        }

        // A 200 carries the whole body, whether new or after an If-Range mismatch, so the count
        // resets and the old temp file is removed before appending.
        if (request.responseCode == 200) {
            this.contentLength = contentLength;
            downloaded = 0;

            string lastModify = request.GetResponseHeader("Last-Modified");
            string etag = request.GetResponseHeader("ETag");

            var meta = new ContinuableMeta() {
                etag = etag,
                lastModify = lastModify,
                length = contentLength,
                date = System.DateTime.Now.ToShortDateString(),
            };
            meta.SaveToFile(metaPath);

            if (File.Exists(filePath)) {
                File.Delete(filePath);
            }
        }

        if (request.responseCode == 206 && dataFull) {
            return;
        }
        lastReceiveTime = Time.realtimeSinceStartup;
        stream = File.Open(filePath, FileMode.Append, FileAccess.Write);
    }

    protected override float GetProgress() {
        if (contentLength == 0) {
            return 0f;
        }
        // For 400 of 1000 bytes this gives 0.4 before any new byte arrives.
        return Mathf.Clamp01((float)downloaded / (float)contentLength);
    }

    protected override bool ReceiveData(byte[] data, int dataLength) {
        if (!Application.isPlaying && request != null) {
            Release();
            request.Abort();
            return true;
        }

        // A chunked reply has no Content-Length, so no length is reported and the stream opens here.
        if (!responsed) {
            ReceiveContentLength(0);
        }

        if (dataFull && stream == null) {
            return true;
        }

        if (stream != null && stream.CanWrite && Application.isPlaying) {
            stream.Write(data, 0, dataLength);
            downloaded += dataLength;
            lastDownload += dataLength;
            // Speed is bytes since the last update over elapsed seconds: 300000 bytes in 1.5 s
            // gives 200000.
            var span = Time.realtimeSinceStartup - lastReceiveTime;
            if (span >= 1.0f) {
                speed = span == 0 ? 0 : Mathf.FloorToInt(lastDownload / span);
                lastDownload = 0;
                lastReceiveTime = Time.realtimeSinceStartup;
            }
            return true;
        }
        // Returning false aborts the request; this happens when no stream was opened, such as for
        // error replies.
        return false;
    }

    /// <summary>
    /// The first call only stores today's date; after that, pruning runs when the stored date is at
    /// least two whole days old, and an unparsable date is just reset.
    /// </summary>
    static void CleanUp() {
        string dateStr = UnityEngine.PlayerPrefs.GetString(CleanUpDateKey);
        if (string.IsNullOrEmpty(dateStr)) {
            dateStr = System.DateTime.Now.ToShortDateString();
            UnityEngine.PlayerPrefs.SetString(CleanUpDateKey, dateStr);
            return;
        }

        System.DateTime date;
        if (!System.DateTime.TryParse(dateStr, out date)) {
            UnityEngine.PlayerPrefs.SetString(CleanUpDateKey, System.DateTime.Now.ToShortDateString());
            return;
        }

        var span = System.DateTime.Now.Subtract(date);
        if (span.Days <= 1) {
            return;
        }
        UnityEngine.PlayerPrefs.SetString(CleanUpDateKey, System.DateTime.Now.ToShortDateString());

        var directory = Path.Combine(Application.persistentDataPath, DownloadDirectory);
        var metaFiles = Directory.GetFiles(directory, "*.temp.meta");

        foreach (var metaFile in metaFiles) {
            var meta = ContinuableMeta.LoadFromFile(metaFile);
            System.DateTime sdate;
            // A meta dated 7 whole days ago or less is kept; older ones, or ones whose date does
            // not parse, go with their temp file.
            if (meta != null && System.DateTime.TryParse(meta.date, out sdate)) {
                var dateSpan = System.DateTime.Now.Subtract(sdate);
                if (dateSpan.Days <= 7) {
                    continue;
                }
            }
            File.Delete(metaFile);
            // Turns "asset.temp.meta" into "asset.temp".
            var fileName = metaFile.Replace(MetaFileExt, TempFileExt);
            if (File.Exists(fileName)) {
                File.Delete(fileName);
            }
        };
    }
}
