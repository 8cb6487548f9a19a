/*
 * Downloads a URL, or chosen byte ranges of it, into a temp file that a later call can resume, and
 * returns the bytes through a handle that works like a coroutine. The AssetsDownloader singleton
 * reserves a temp path per URL and range list and reads the JSON meta file kept beside it. It then
 * does one of three things: returns the finished temp bytes, sends one request for the ranges
 * still missing, or, when multipart ranges are not supported, starts one request per range.
 * AssetsDownloadAsync polls its requests, restarts any request answered 412 or 416, and assembles
 * the data. Its CleanUpCache releases the reservation and can delete the temp files.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

namespace Blocks
{
    /// <summary>
    /// A byte range from s to e, inclusive: GetRequestRange and IsDownloadEnd count e - s + 1
    /// bytes per range. Both skip ranges where e &lt;= s.
    /// </summary>
    [Serializable]
    public class AssetsRequestRange
    {
        /// <summary>
        /// First byte of the range, and the key GetRequest sorts ranges by.
        /// </summary>
        public long s;
        public long e;

        public AssetsRequestRange()
        {
        }

        public AssetsRequestRange(long s, long e)
        {
            this.s = s;
            this.e = e;
        }
    }

    /// <summary>
    /// Contents of the temp.meta JSON file kept beside each temp file. JsonUtility reads and writes
    /// its public fields by name, so renaming one stops older meta files from resuming.
    /// </summary>
    [Serializable]
    internal class AssetsDownloadTempInfo
    {
        public string url;

        /// <summary>
        /// Always the full range list of the download, not the remainder. isSameRanges compares it
        /// with a new call's ranges to decide whether the temp file can be resumed.
        /// </summary>
        public List<AssetsRequestRange> ranges = new List<AssetsRequestRange>();

        /// <summary>
        /// Holds the response Date header, which a resume sends back as If-Unmodified-Since.
        /// </summary>
        public string last_modify;

        /// <summary>
        /// Response ETag, which a resume sends back as If-Match; if either validator no longer
        /// matches, the server answers 412.
        /// </summary>
        public string etag;

        /// <summary>
        /// True when len reaches the sum of e - s + 1 over ranges with e &gt; s. For 0-999 and
        /// 2000-2499 that sum is 1500.
        /// </summary>
        public bool IsDownloadEnd(long len)
        {
            long all = 0;
            for (int i = 0; i < ranges.Count; i++)
            {
                var r = ranges[i];
                if (r.e > r.s)
                {
                    all += r.e - r.s + 1;
                }
            }

            return len >= all;
        }

        /// <summary>
        /// Returns the ranges still missing when the temp file holds len bytes, taking ranges in
        /// list order because the file holds their bodies back to back. With 0-999 and 2000-2499
        /// and len 1200, the first range is full and the second is cut to 2200-2499. With len 500
        /// it returns 500-999 plus the whole 2000-2499. Returns null for an empty list or when len
        /// covers every range.
        /// </summary>
        public List<AssetsRequestRange> GetRequestRange(long len)
        {
            if (ranges.Count == 0)
            {
                return null;
            }

            long currlen = 0;
            List<AssetsRequestRange> remaining = new List<AssetsRequestRange>();
            bool expand = false;
            for (int i = 0; i < ranges.Count; i++)
            {
                var r = ranges[i];
                if (r.e > r.s)
                {
                    long rlen = r.e - r.s + 1;
                    // Only the first range that len does not fully cover is trimmed by the bytes
                    // already in it; every later range is kept whole.
                    if (currlen + rlen > len)
                    {
                        if (expand)
                        {
                            remaining.Add(r);
                        }
                        else
                        {
                            AssetsRequestRange range = new AssetsRequestRange();
                            range.s = r.s + (len - currlen);
                            range.e = r.e;
                            remaining.Add(range);
                            expand = true;
                        }
                    }

                    currlen += rlen;
                }
            }

            if (remaining.Count == 0)
            {
                return null;
            }

            return remaining;
        }
    }

    /// <summary>
    /// Singleton that persists across scenes and owns every live AssetsDownloadAsync and the set of
    /// temp paths being downloaded now.
    /// </summary>
    public class AssetsDownloader : MonoBehaviour
    {
        private const int TEMP_LEN_SIZE = 4;

        private static AssetsDownloader m_Instance;

        /// <summary>
        /// Created on first access on a new GameObject; Awake then keeps it across scene loads.
        /// </summary>
        public static AssetsDownloader I
        {
            get
            {
                if (m_Instance == null)
                {
                    m_Instance = new GameObject("AssetsDownloader").AddComponent<AssetsDownloader>();
                }

                return m_Instance;
            }
        }

        /// <summary>
        /// Live handles; each Dispose removes its own entry through RemoveAsync.
        /// </summary>
        private List<AssetsDownloadAsync> asyncs = new List<AssetsDownloadAsync>();

        /// <summary>
        /// Temp paths reserved by live downloads. A second GetRequest for the same URL and ranges
        /// returns null until CompleteDownload releases the path, and the CleanUpCache overload
        /// that takes names skips these files.
        /// </summary>
        private List<string> downloadingTmpPath = new List<string>();

        private void Awake()
        {
            DontDestroyOnLoad(this);
        }

        internal void RemoveAsync(AssetsDownloadAsync async)
        {
            if (asyncs.Contains(async))
            {
                asyncs.Remove(async);
            }
        }

        /// <summary>
        /// Marks every live handle when focus is lost, for iosLoseFocus to read; the flag stays set
        /// after focus returns.
        /// </summary>
        void OnApplicationFocus(bool focus)
        {
            if (!focus)
            {
                for (int i = 0; i < asyncs.Count; i++)
                {
                    var a = asyncs[i];
                    if (a != null)
                    {
                        a.loseFocus = true;
                    }
                }
            }
        }

        void OnApplicationQuit()
        {
            // Walks backwards because Dispose calls RemoveAsync, which removes entries from asyncs
            // during the loop.
            for (int i = asyncs.Count - 1; i >= 0; i--)
            {
                var a = asyncs[i];
                if (a != null)
                {
                    a.Dispose();
                }
            }

            asyncs.Clear();
            downloadingTmpPath.Clear();
        }

        /// <summary>
        /// 清除临时下载文件
        /// </summary>
        public void CleanUpCache()
        {
            // Deletes the whole temp folder recursively without checking downloadingTmpPath,
            // unlike the overload below.
            var dir = AssetsConst.GetDownloadTemporaryFolder();

            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, true);
            }
        }

        /// <summary>
        /// 清除临时下载文件
        /// </summary>
        public void CleanUpCache(params string[] entitiesName)
        {
            // Deletes temp files whose names start with each given name, except those reserved by
            // a live download. Before any download there is no folder and nothing to delete.
            var dir = AssetsConst.GetDownloadTemporaryFolder();
            if (!Directory.Exists(dir))
            {
                return;
            }

            for (var i = 0; i < entitiesName.Length; i++)
            {
                var files = Directory.GetFiles(dir, $"{entitiesName[i]}*");
                for (var index = 0; index < files.Length; index++)
                {
                    if (downloadingTmpPath.Contains(files[index]))
                        continue;
                    File.Delete(files[index]);
                }
            }
        }


        /// <summary>
        /// True while tempPath is reserved, where tempPath must be built the same way
        /// GetDownloadTemporaryPath builds it.
        /// </summary>
        public bool CheckAssetsDownloading(string tempPath)
        {
            return downloadingTmpPath.Contains(tempPath);
        }

        /// <summary>
        /// 获取下载Request
        /// </summary>
        /// <param name="url">url</param>
        /// <param name="ranges">下载范围</param>
        /// <returns></returns>
        public AssetsDownloadAsync GetRequest(string url, List<AssetsRequestRange> ranges)
        {
            if (ranges == null)
            {
                return null;
            }

            // Sorts the caller's list in place by start byte, so the same ranges given in any
            // order reach GetDownloadTemporaryPath and the meta comparison in one order.
            ranges.Sort((x, y) => { return x.s.CompareTo(y.s); });

            var tempPath = AssetsConst.GetDownloadTemporaryPath(url, ranges, false);
            // A second request for the same URL and ranges while one is live gets null instead of
            // writing into the same temp file.
            if (downloadingTmpPath.Contains(tempPath))
            {
                return null;
            }
            else
            {
                downloadingTmpPath.Add(tempPath);
            }

            // ChangeExtension replaces the temp file's extension, so the meta file has the same
            // base name in the same folder.
            var tempMetaPath = Path.ChangeExtension(tempPath, "temp.meta");
            var metaFolder = Path.GetDirectoryName(tempMetaPath);
            if (!Directory.Exists(metaFolder))
            {
                Directory.CreateDirectory(metaFolder);
            }

            // Without multipart range support, more than one range is fetched as one request per
            // range, each with its own temp file. This path skips the resume checks below;
            // SendMultiRequest does them per range.
            if (!AssetsConst.SupportMultiPartRange && ranges.Count > 1)
            {
                var a = new AssetsDownloadAsync(url, ranges, tempPath, tempMetaPath);
                asyncs.Add(a);
                return a;
            }

            string etag = null;
            string last_modify = null;
            bool isDownloadEnd = false;
            ulong downloaded = 0;
            List<AssetsRequestRange> realRanges = null;
            if (File.Exists(tempMetaPath))
            {
                var tempInfoArray = File.ReadAllBytes(tempMetaPath);
                var tempInfo =
                    JsonUtility.FromJson<AssetsDownloadTempInfo>(Encoding.UTF8.GetString(tempInfoArray));
                if (tempInfo != null)
                {
                    // Resumes only when the stored range list yields the same Range header as this
                    // one; otherwise realRanges stays null and both files are deleted below.
                    if (File.Exists(tempPath) && isSameRanges(ranges, tempInfo.ranges))
                    {
                        var tempFileLength = new FileInfo(tempPath).Length;
                        // The file length is the total received across all ranges, since the
                        // handler writes range bodies back to back.
                        isDownloadEnd = tempInfo.IsDownloadEnd(tempFileLength);
                        realRanges = tempInfo.GetRequestRange(tempFileLength);
                        // Counted into downloadedBytes so that progress includes bytes from
                        // earlier sessions.
                        downloaded = (ulong) tempFileLength;
                        etag = tempInfo.etag;
                        last_modify = tempInfo.last_modify;
                    }
                }
            }

            // The temp file already holds every range, so no request is sent and the handle
            // reports done at once.
            if (isDownloadEnd)
            {
                var tempData = File.ReadAllBytes(tempPath);
                var a = new AssetsDownloadAsync(url, tempData, tempPath, tempMetaPath);
                asyncs.Add(a);
                return a;
            }

            // Null here means there was no usable temp state, so the download starts over with all
            // ranges and no validators.
            if (realRanges == null)
            {
                realRanges = ranges;
                //删除临时数据文件
                if (File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }

                //删除临时信息文件
                if (File.Exists(tempMetaPath))
                {
                    File.Delete(tempMetaPath);
                }
            }

            var downloadRequest = UnityWebRequest.Get(url);
            downloadRequest.timeout = AssetsConst.AssetDownloadTimeOut;
            // Only the missing ranges are requested, and the handler appends them after the bytes
            // already in the file.
            var head = AssetsConst.GetRangesHead(realRanges);
            if (!string.IsNullOrEmpty(head))
            {
                downloadRequest.SetRequestHeader("Range", head);
            }

            // Set only when resuming. If the resource changed since the stored Date or ETag, the
            // server answers 412 and CheckDone restarts from scratch.
            if (!string.IsNullOrEmpty(last_modify))
            {
                downloadRequest.SetRequestHeader("If-Unmodified-Since", last_modify);
            }

            if (!string.IsNullOrEmpty(etag))
            {
                downloadRequest.SetRequestHeader("If-Match", etag);
            }

            // Passes the full ranges, not realRanges, so the meta the handler writes still matches
            // the next call's ranges.
            AssetsDownloadAsync async = new AssetsDownloadAsync(downloadRequest, downloaded, ranges, tempPath,
                tempMetaPath);
            asyncs.Add(async);
            return async;
        }

        /// <summary>
        /// Releases the reservation on tempPath; with clean it also deletes the temp file and its
        /// meta file. A path that was not reserved is skipped without error.
        /// </summary>
        internal void CompleteDownload(string tempPath, bool clean = false)
        {
            if (downloadingTmpPath.Contains(tempPath))
            {
                downloadingTmpPath.Remove(tempPath);
            }

            if (!clean)
                return;
            var tempMetaPath = Path.ChangeExtension(tempPath, "temp.meta");
            if (File.Exists(tempPath))
            {
                File.Delete(tempPath);
            }

            if (File.Exists(tempMetaPath))
            {
                File.Delete(tempMetaPath);
            }
        }

        /// <summary>
        /// Two range lists count as equal when GetRangesHead builds the same header string from
        /// them; null on either side never matches.
        /// </summary>
        private bool isSameRanges(List<AssetsRequestRange> r1, List<AssetsRequestRange> r2)
        {
            if (r1 == null || r2 == null)
            {
                return false;
            }

            return AssetsConst.GetRangesHead(r1).Equals(AssetsConst.GetRangesHead(r2));
        }
    }

    /// <summary>
    /// Handle for one download. As an IEnumerator it can be yielded in a coroutine, where MoveNext
    /// keeps it waiting until CheckDone reports done. The constructor used fixes which of three
    /// modes it runs in.
    /// </summary>
    public class AssetsDownloadAsync : IEnumerator, IDisposable
    {
        /// <summary>
        /// Split mode: every request started, kept after it finishes so isError and downloadedBytes
        /// can read it. Requests answered 412 or 416 are removed.
        /// </summary>
        private readonly List<UnityWebRequest> requestsList = new List<UnityWebRequest>();
        /// <summary>
        /// Split mode: requests that CheckDone has not yet seen finish, capped at maxRuningCount.
        /// </summary>
        private readonly List<UnityWebRequest> runningRequestList = new List<UnityWebRequest>();
        /// <summary>
        /// Split mode: body bytes keyed by index into ranges, filled either from a finished request
        /// or from a complete per-range temp file.
        /// </summary>
        private readonly Dictionary<int, byte[]> dataList = new Dictionary<int, byte[]>();
        /// <summary>
        /// Maps each split-mode request to its index in ranges, so a result or a retry goes to the
        /// right range.
        /// </summary>
        private readonly Dictionary<UnityWebRequest, int> rangeIndex = new Dictionary<UnityWebRequest, int>();

        private DownloadType downloadType;
        private byte[] downloadedData;
        /// <summary>
        /// Bytes already in temp files when the requests started; downloadedBytes adds the live
        /// counts to it.
        /// </summary>
        private ulong downloaded;

        private List<AssetsRequestRange> ranges;
        internal UnityWebRequest request;

        /// <summary>
        /// Index of the next range in ranges that SendMultiRequest has not started.
        /// </summary>
        private int multiIndex = 0;
        private const int maxRuningCount = 10;

        /// <summary>
        /// Set only while isError is read, so in split mode error returns the message stored by the
        /// last isError read, and null before any read.
        /// </summary>
        private string multiRequestError;

        internal bool loseFocus;

        public string url;
        public string tempPath;
        public string tempMetaPath;

        public bool isError
        {
            get
            {
                switch (downloadType)
                {
                    case DownloadType.GetFromTempData:
                        return false;
                    case DownloadType.RequestWithMultiRange:
                        return request.isHttpError || request.isNetworkError;
                    case DownloadType.RequestWithOutMultiRange:
                        multiRequestError = "";
                        for (int i = 0; i < requestsList.Count; i++)
                        {
                            var r = requestsList[i];
                            if (r.isHttpError || r.isNetworkError)
                            {
                                multiRequestError = r.error;
                                Debug.LogError("Multiple Error:" + r.error);
                                return true;
                            }
                        }

                        return false;
                    default:
                        return false;
                }
            }
        }

        public string error
        {
            get
            {
                switch (downloadType)
                {
                    case DownloadType.GetFromTempData:
                        return "";
                    case DownloadType.RequestWithMultiRange:
                        return request.error;
                    case DownloadType.RequestWithOutMultiRange:
                        return multiRequestError;
                    default:
                        return "";
                }
            }
        }

        /// <summary>
        /// IO失去焦点
        /// </summary>
        public bool iosLoseFocus
        {
            get
            {
                if (Application.platform != RuntimePlatform.IPhonePlayer)
                    return false;
                // True only on iOS, after focus was lost at some point, when the error text is
                // exactly Unknown Error. In split mode that text comes from the last isError read.
                if (loseFocus && error == "Unknown Error")
                    return true;
                return false;
            }
        }

        /// <summary>
        /// 下载的数据
        /// </summary>
        public byte[] data
        {
            // In split mode each read builds a new array from dataList, in range order, whatever
            // the order each part was found complete.
            get
            {
                switch (downloadType)
                {
                    case DownloadType.GetFromTempData:
                        return downloadedData;
                    case DownloadType.RequestWithMultiRange:
                        return request.downloadHandler.data;
                    case DownloadType.RequestWithOutMultiRange:
                        using (MemoryStream mStream = new MemoryStream())
                        {
                            for (int i = 0; i < dataList.Count; i++)
                            {
                                var d = dataList[i];
                                mStream.Write(d, 0, d.Length);
                            }

                            return mStream.ToArray();
                        }
                    default:
                        return null;
                }
            }
        }

        /// <summary>
        /// 是否完成，成功失败都为true
        /// </summary>
        public bool isDone
        {
            get { return CheckDone(); }
        }

        /// <summary>
        /// 已经下载的字节数
        /// </summary>
        public ulong downloadedBytes
        {
            get
            {
                switch (downloadType)
                {
                    case DownloadType.GetFromTempData:
                        return (ulong) data.Length;
                    case DownloadType.RequestWithMultiRange:
                        // downloaded is the temp length at start and request.downloadedBytes
                        // counts this session's bytes, so their sum is the whole progress.
                        return downloaded + request.downloadedBytes;
                    case DownloadType.RequestWithOutMultiRange:
                        ulong t = 0;
                        for (int i = 0; i < requestsList.Count; i++)
                        {
                            t += requestsList[i].downloadedBytes;
                        }

                        // Per-range temp lengths plus every request still in requestsList; a
                        // request dropped for a 412 or 416 retry no longer counts.
                        return downloaded + t;
                    default:
                        return 0;
                }
            }
        }

        /// <summary>
        /// Always null, so a coroutine yielding this handle waits one frame between MoveNext calls.
        /// </summary>
        public object Current
        {
            get { return null; }
        }

        /// <summary>
        /// Single-request mode: attaches a handler writing to tempPath and sends at once;
        /// downloaded is the temp length already on disk.
        /// </summary>
        internal AssetsDownloadAsync(UnityWebRequest request, ulong downloaded, List<AssetsRequestRange> ranges,
            string tempPath, string tempMetaPath)
        {
            this.request = request;
            this.downloaded = downloaded;
            this.tempPath = tempPath;
            this.tempMetaPath = tempMetaPath;
            this.ranges = ranges;
            url = request.url;
            downloadType = DownloadType.RequestWithMultiRange;
            request.downloadHandler =
                new AssetsDownloadHandler(request, ranges, tempPath, tempMetaPath);
            request.SendWebRequest();
        }

        /// <summary>
        /// Split mode: starts up to maxRuningCount per-range requests now; the rest start as
        /// earlier ones finish in CheckDone.
        /// </summary>
        internal AssetsDownloadAsync(string url, List<AssetsRequestRange> ranges, string tempPath, string tempMetaPath)
        {
            this.url = url;
            this.ranges = ranges;
            this.tempPath = tempPath;
            this.tempMetaPath = tempMetaPath;
            downloadType = DownloadType.RequestWithOutMultiRange;
            multiIndex = 0;
            SendMultiRequest(-1, true);
        }

        /// <summary>
        /// Temp-data mode: data is the finished temp file, so the handle is done at once and never
        /// sends a request.
        /// </summary>
        internal AssetsDownloadAsync(string url, byte[] data, string tempPath, string tempMetaPath)
        {
            this.url = url;
            this.downloadedData = data;
            this.tempPath = tempPath;
            this.tempMetaPath = tempMetaPath;
            downloadType = DownloadType.GetFromTempData;
        }

        /// <summary>
        /// Starts the next range and recurses until all ranges are started or 10 are running. index
        /// other than -1 (an index into ranges) starts that range again without advancing
        /// multiIndex, and useTemp false drops the per-range temp file instead of resuming it.
        /// </summary>
        void SendMultiRequest(int index, bool useTemp)
        {
            if (index == -1 && multiIndex >= ranges.Count)
            {
                return;
            }

            if (runningRequestList.Count >= maxRuningCount)
            {
                return;
            }

            // A retry reuses the given index; a fresh start takes multiIndex and advances it.
            int i = (index != -1 ? index : multiIndex++);
            var range = ranges[i];
            var tempRanges = new List<AssetsRequestRange>()
            {
                range
            };

            // Each range has its own temp and meta path, built from the URL and that single range.
            var tempPath = AssetsConst.GetDownloadTemporaryPath(url, tempRanges, false);
            var tempMetaPath = Path.ChangeExtension(tempPath, "temp.meta");
            if (!useTemp && File.Exists(tempPath))
            {
                // A retry starts the range over, so the stale bytes must not stay in front.
                File.Delete(tempPath);
            }

            string realRange = null;
            string last_modify = null;
            string etag = null;
            bool isOver = false;
            if (useTemp)
            {
                if (File.Exists(tempPath) && File.Exists(tempMetaPath))
                {
                    var tempInfoArray = File.ReadAllBytes(tempMetaPath);
                    var tempInfo =
                        JsonUtility.FromJson<AssetsDownloadTempInfo>(Encoding.UTF8.GetString(tempInfoArray));
                    // Resumes only when the meta describes exactly this one range, which holds
                    // because the handler is given tempRanges.
                    if (isSameRanges(tempInfo.ranges, tempRanges))
                    {
                        last_modify = tempInfo.last_modify;
                        etag = tempInfo.etag;
                        var tempFileLength = new FileInfo(tempPath).Length;
                        isOver = tempInfo.IsDownloadEnd(tempFileLength);
                        // Counted whether the range is complete or not, so downloadedBytes
                        // includes bytes loaded from disk.
                        downloaded += (ulong) tempFileLength;
                        // A complete range fills dataList from disk, sends nothing and takes no
                        // running slot.
                        if (isOver)
                        {
                            dataList[i] = File.ReadAllBytes(tempPath);
                        }
                        else
                        {
                            // Asks only for the rest of this range; a 200 answer instead makes the
                            // handler rewrite the file from the start.
                            realRange =
                                AssetsConst.GetRangesHead(tempInfo.GetRequestRange(tempFileLength));
                        }
                    }
                }
            }

            if (!isOver)
            {
                var request = UnityWebRequest.Get(url);
                request.timeout = AssetsConst.AssetDownloadTimeOut;
                if (!string.IsNullOrEmpty(last_modify))
                {
                    request.SetRequestHeader("If-Unmodified-Since", last_modify);
                }

                if (!string.IsNullOrEmpty(etag))
                {
                    request.SetRequestHeader("If-Match", etag);
                }

                if (string.IsNullOrEmpty(realRange))
                {
                    realRange = AssetsConst.GetRangesHead(tempRanges);
                }

                request.SetRequestHeader("Range", realRange);

                request.downloadHandler =
                    new AssetsDownloadHandler(request, tempRanges, tempPath, tempMetaPath);

                requestsList.Add(request);
                runningRequestList.Add(request);
                rangeIndex[request] = i;
                request.SendWebRequest();
            }

            // Recurses to fill free slots, returning once every range is started or maxRuningCount
            // requests are running; a retry also recurses, so it can start new ranges too.
            SendMultiRequest(-1, true);
        }

        private bool isSameRanges(List<AssetsRequestRange> r1, List<AssetsRequestRange> r2)
        {
            if (r1 == null || r2 == null)
            {
                return false;
            }

            return AssetsConst.GetRangesHead(r1).Equals(AssetsConst.GetRangesHead(r2));
        }

        /// <summary>
        /// True while not done, so a yielding coroutine resumes once the download finishes or
        /// fails.
        /// </summary>
        public bool MoveNext()
        {
            return !CheckDone();
        }

        public void Reset()
        { }

        /// <summary>
        /// Retries and the next split-mode requests start only from here, so the download advances
        /// only while isDone or MoveNext is being called.
        /// </summary>
        private bool CheckDone()
        {
            switch (downloadType)
            {
                case DownloadType.GetFromTempData:
                    return true;
                case DownloadType.RequestWithMultiRange:
                    if (request == null)
                    {
                        return true;
                    }

                    if (!request.isDone)
                    {
                        return false;
                    }

                    //临时文件损坏需要重下载
                    if (request.responseCode == 412 || request.responseCode == 416)
                    {
                        // 412 means the stored Date or ETag no longer matches; 416 means the
                        // requested range cannot be served. Either way the partial file is
                        // unusable, so both temp files are deleted and all ranges are fetched
                        // again without validators.
                        Debug.LogError("Request Response Code :" + request.responseCode);
                        if (File.Exists(tempPath))
                        {
                            File.Delete(tempPath);
                        }

                        if (File.Exists(tempMetaPath))
                        {
                            File.Delete(tempMetaPath);
                        }

                        var url = request.url;
                        // Closes the old handler's streams and disposes the old request before the
                        // replacement takes its place.
                        ReleaseRequest(request);
                        request = UnityWebRequest.Get(url);
                        request.timeout = AssetsConst.AssetDownloadTimeOut;
                        request.SetRequestHeader("Range", AssetsConst.GetRangesHead(this.ranges));
                        request.downloadHandler =
                            new AssetsDownloadHandler(request, this.ranges, tempPath, tempMetaPath);
                        request.SendWebRequest();
                        // The temp file was deleted, so earlier bytes no longer count toward
                        // downloadedBytes.
                        downloaded = 0;
                        return false;
                    }

                    return request.isDone;
                case DownloadType.RequestWithOutMultiRange:
                    bool isDone = true;
                    // Walks backwards so RemoveAt keeps the remaining indices valid. Finished
                    // requests start the next range; 200/206 and failed ones stay in requestsList
                    // for isError and downloadedBytes, 412/416 ones are released and retried.
                    for (int i = runningRequestList.Count - 1; i >= 0; i--)
                    {
                        var r = runningRequestList[i];
                        if (r.isDone)
                        {
                            runningRequestList.RemoveAt(i);
                            long code = r.responseCode;
                            if (code == 200 || code == 206)
                            {
                                dataList[rangeIndex[r]] = r.downloadHandler.data;
                                SendMultiRequest(-1, true);
                            }
                            else if (code == 412 || code == 416)
                            {
                                requestsList.Remove(r);
                                ReleaseRequest(r);
                                // Starts the same range again with useTemp false, which deletes
                                // its temp file; rangeIndex still holds r after disposal, so the
                                // lookup works.
                                SendMultiRequest(rangeIndex[r], false);
                            }
                            else
                            {
                                // A failed range frees its slot too, so the ranges not started
                                // yet still go out and the wait ends; isError reports it.
                                SendMultiRequest(-1, true);
                            }
                        }
                        else
                        {
                            isDone = false;
                        }
                    }

                    // Requests started during this pass are appended after i and not yet polled,
                    // so the Count check keeps the result false until a later call sees them
                    // finish. multiIndex confirms that every range has been started.
                    return isDone && runningRequestList.Count == 0 && multiIndex >= ranges.Count;
                default:
                    return true;
            }
        }

        /// <summary>
        /// Releases the reservation on the combined temp path and, in split mode, on each per-range
        /// path. When clean is true it also deletes all those files and their meta files.
        /// </summary>
        public void CleanUpCache(bool clean = false)
        {
            AssetsDownloader.I.CompleteDownload(tempPath, clean);

            if (downloadType == DownloadType.RequestWithOutMultiRange)
            {
                for (int i = 0; i < ranges.Count; i++)
                {
                    var tempRanges = new List<AssetsRequestRange>()
                    {
                        ranges[i]
                    };

                    var tempPath = AssetsConst.GetDownloadTemporaryPath(url, tempRanges, false);
                    AssetsDownloader.I.CompleteDownload(tempPath, clean);
                }
            }
        }

        /// <summary>
        /// Aborts and releases every request and removes the handle from the downloader. The temp
        /// files stay for a later resume, and the path stays reserved until CleanUpCache or
        /// CompleteDownload runs.
        /// </summary>
        public void Dispose()
        {
            request?.Abort();
            ReleaseRequest(request);

            for (int i = 0; i < runningRequestList.Count; i++)
            {
                runningRequestList[i]?.Abort();
            }

            runningRequestList.Clear();

            for (int i = 0; i < requestsList.Count; i++)
            {
                ReleaseRequest(requestsList[i]);
            }

            requestsList.Clear();
            AssetsDownloader.I.RemoveAsync(this);
        }

        /// <summary>
        /// Closes the handler's file streams before disposing, so buffered bytes are flushed to the
        /// temp file and the file is closed.
        /// </summary>
        private void ReleaseRequest(UnityWebRequest req)
        {
            if (req != null)
            {
                if (req.downloadHandler != null)
                {
                    (req.downloadHandler as AssetsDownloadHandler)?.Release();
                }

                req.Dispose();
            }
        }

        /// <summary>
        /// GetFromTempData reads a finished temp file, RequestWithMultiRange sends one request
        /// carrying every range, and RequestWithOutMultiRange sends one request per range.
        /// </summary>
        enum DownloadType
        {
            GetFromTempData,
            RequestWithMultiRange,
            RequestWithOutMultiRange,
        }
    }
}
