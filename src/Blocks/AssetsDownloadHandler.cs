using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.Networking;
using Debug = UnityEngine.Debug;

namespace Blocks
{
    /// <summary>
    /// Handler that appends the response body to the temp file at tempPath and writes the meta
    /// file on the first response so a later request can resume. For a multipart/byteranges
    /// response it strips the part headers and writes only the part bodies, one after another.
    /// GetData returns the whole temp file once complete, so it includes bytes written by earlier
    /// sessions, unless a 200 (the whole file) replaced them.
    /// </summary>
    public class AssetsDownloadHandler : DownloadHandlerScript
    {
        /// <summary>
        /// Groups 1 to 3 are start, end and total from a part header. The end is inclusive, so
        /// "bytes 0-999/1833529" covers 1000 bytes.
        /// </summary>
        private const string ContentRangeRegex = "Content-Range: bytes (\\d*)-(\\d*)/(\\d*)";
        private const string ContentTypeRegex = "boundary=(.*)";

        private UnityWebRequest request;
        private Stream writeStream;
        private List<AssetsRequestRange> ranges;

        private string tempPath;
        private string tempMetaPath;

        private bool isParticleContent;
        private byte[] contentData;

        private MemoryStream particleStream;

        string prefixBoundary;
        string suffixBoundary;

        AnalyseStep particleStep;
        private long waitingSize;

        bool responsed;
        long downloaded;

        public AssetsDownloadHandler(UnityWebRequest request, List<AssetsRequestRange> ranges, string tempPath,
            string tempMetaPath)
        {
            this.request = request;
            this.ranges = ranges;
            this.tempPath = tempPath;
            this.tempMetaPath = tempMetaPath;
            responsed = false;
        }

        /// <summary>
        /// Release nulls each stream after closing it, so running it here after CompleteContent has
        /// already run does nothing more.
        /// </summary>
        ~AssetsDownloadHandler()
        {
            Release();
            Dispose();
        }

        protected override void CompleteContent()
        {
            // Release comes first so the append stream is flushed and closed before the file is
            // read back; if the file is missing, GetData returns null.
            Release();
            if (File.Exists(tempPath))
            {
                contentData = File.ReadAllBytes(tempPath);
                return;
            }

            Debug.LogErrorFormat("Request {0} TemplatePath {1} not exist", request.url, tempPath);
        }

        /// <summary>
        /// Latches once per request. While responseCode is still 0 no headers have arrived yet, so
        /// it returns true without latching. It returns false only for a null request or a status
        /// other than 200/206, which also aborts the request.
        /// </summary>
        private bool OnResponse()
        {
            if (request == null)
            {
                return false;
            }

            if (request.responseCode == 0)
            {
                return true;
            }

            if (responsed)
            {
                return true;
            }

            responsed = true;

            isParticleContent = false;

            long code = request.responseCode;
            var date = request.GetResponseHeader("Date");
            var etag = request.GetResponseHeader("ETag");
            // Only 200 and 206 write the meta and open the temp file; any other status aborts the
            // request.
            if (code == 206 || code == 200)
            {
                var type = request.GetResponseHeader("Content-Type");
                if (type.StartsWith("multipart/byteranges", StringComparison.Ordinal))
                {
                    isParticleContent = true;
                    var m = Regex.Match(type, ContentTypeRegex);
                    var border = m.Groups[1].Value;
                    // Servers may send the boundary quoted; the quotes are not part of the
                    // delimiter lines.
                    border = border.Trim(new char[] {'"'});
                    //ContentType: multipart/byteranges; boundary=a75f196ac43
                    //--a75f196ac43
                    //Content-Type: text/plain;charset=UTF-8
                    //Content-Range: bytes 0-999/1833529
                    //分块数据
                    //--a75f196ac43
                    //Content-Type: text/plain;charset=UTF-8
                    //Content-Range: bytes 1833529-1833845/1833845
                    //分块数据
                    //--a75f196ac43--
                    prefixBoundary = "--" + border;
                    suffixBoundary = "--" + border + "--";
                }

                AssetsDownloadTempInfo tempInfo = null;
                if (File.Exists(tempMetaPath))
                {
                    var tempInfoArray = File.ReadAllBytes(tempMetaPath);
                    tempInfo = JsonUtility.FromJson<AssetsDownloadTempInfo>(Encoding.UTF8.GetString(tempInfoArray));
                }

                if (tempInfo == null)
                {
                    tempInfo = new AssetsDownloadTempInfo();
                }

                // The server Date header is stored as last_modify and the ETag as etag. A resumed
                // request sends them back as If-Unmodified-Since and If-Match.
                tempInfo.url = request.url;
                tempInfo.ranges = ranges;
                tempInfo.etag = etag;
                tempInfo.last_modify = date;
                var content = JsonUtility.ToJson(tempInfo);
                var contentBytes = Encoding.UTF8.GetBytes(content);
                File.WriteAllBytes(tempMetaPath, contentBytes);
                // Append mode, so bytes from a resumed session follow the bytes already in the
                // file. A 200 carries the whole file from its first byte, so the file starts over.
                writeStream = File.Open(tempPath, code == 200 ? FileMode.Create : FileMode.Append, FileAccess.Write);
                return true;
            }


            Debug.LogErrorFormat("Request {0} ResponseCode Expection: {1}", request.url, code);
            request.Abort();
            return false;
        }

        /// <summary>
        /// Parses the buffer from position 0. It ends in WaitingNew on the closing boundary or a
        /// malformed or unfinished header (-1), keeping only the bytes from that header on, so the
        /// next chunk is added to them and the parts already written are not parsed again. It ends
        /// in WaitingFull when the buffer ran out, so waitingSize bytes of the current part body
        /// arrive in later chunks.
        /// </summary>
        private void ReadParticleContent()
        {
            particleStream.Position = 0;
            int result = -1;
            long start;
            do
            {
                start = particleStream.Position;
                result = ReadSegment();
            } while (result > 0);

            if (result == -1)
            {
                particleStep = AnalyseStep.WaitingNew;
                var rest = particleStream.ToArray();
                particleStream.SetLength(0);
                particleStream.Write(rest, (int) start, rest.Length - (int) start);
            }
            else
            {
                particleStep = AnalyseStep.WaitingFull;
            }
        }

        /// <summary>
        /// Expects boundary, Content-Type, Content-Range, a blank line, then the body. Returns -1
        /// for the closing boundary, headers the buffer ends in, or any other layout; otherwise
        /// returns the bytes left in the buffer after copying as much body as it holds.
        /// </summary>
        int ReadSegment()
        {
            string first = ReadLine();
            if (first.Equals(suffixBoundary))
            {
                return -1;
            }

            // The line before a boundary may be the line break that ends the previous body, so one
            // extra line is tolerated.
            if (!first.Equals(prefixBoundary))
            {
                string useless = ReadLine();
                if (!useless.Equals(prefixBoundary))
                {
                    return -1;
                }
            }

            string type = ReadLine();
            if (!type.StartsWith("Content-Type", StringComparison.Ordinal))
            {
                return -1;
            }

            string range = ReadLine();
            if (!range.StartsWith("Content-Range", StringComparison.Ordinal))
            {
                return -1;
            }

            // The blank line ends the headers; when the buffer ends before its line feed, the
            // body has not begun yet.
            long blank = particleStream.Position;
            ReadLine();
            if (particleStream.Position == blank || particleStream.GetBuffer()[particleStream.Position - 1] != 10)
            {
                return -1;
            }

            var m = Regex.Match(range, ContentRangeRegex);
            long s = long.Parse(m.Groups[1].Value);
            long e = long.Parse(m.Groups[2].Value);
            long all = long.Parse(m.Groups[3].Value);
            waitingSize = e - s + 1;
            long remain = particleStream.Length - particleStream.Position;
            // Copies the smaller of buffered bytes and body length. Example: a 1000-byte part with
            // 600 bytes buffered writes 600 and leaves waitingSize at 400.
            long write = remain > waitingSize ? waitingSize : remain;
            if (write > 0)
            {
                waitingSize = waitingSize - write;
                byte[] buf = new byte[4096];
                while (write > 0)
                {
                    int realWrite = (write > buf.Length ? buf.Length : (int) write);
                    particleStream.Read(buf, 0, realWrite);
                    writeStream.Write(buf, 0, realWrite);
                    write -= realWrite;
                }
            }

            return (int) (particleStream.Length - particleStream.Position);
        }

        /// <summary>
        /// Reads through the next LF (byte 10) and trims, so both CRLF and LF line ends work.
        /// Returns "" when the buffer ends before an LF.
        /// </summary>
        string ReadLine()
        {
            using (var mStream = new MemoryStream())
            {
                int r = -1;
                while ((r = particleStream.ReadByte()) != -1)
                {
                    mStream.WriteByte((byte) r);
                    if (r == 10)
                    {
                        return Encoding.ASCII.GetString(mStream.ToArray())
                            .Trim();
                    }
                }
            }

            return "";
        }

        internal void Release()
        {
            if (writeStream != null)
            {
                writeStream.Flush();
                writeStream.Close();
                writeStream.Dispose();
                writeStream = null;
            }

            if (particleStream != null)
            {
                particleStream.Flush();
                particleStream.Close();
                particleStream.Dispose();
                particleStream = null;
            }
        }


        protected override byte[] GetData()
        {
            return contentData;
        }

        protected override float GetProgress()
        {
            return base.GetProgress();
        }

        protected override string GetText()
        {
            return base.GetText();
        }

        /// <summary>
        /// Headers are known here, so OnResponse can latch before any body data arrives.
        /// </summary>
        protected override void ReceiveContentLength(int contentLength)
        {
            OnResponse();
            base.ReceiveContentLength(contentLength);
        }

        /// <summary>
        /// Returning false tells UnityWebRequest to stop receiving.
        /// </summary>
        protected override bool ReceiveData(byte[] data, int dataLength)
        {
            if (!OnResponse())
            {
                return false;
            }

            if (data == null || dataLength == 0)
            {
                return false;
            }

            if (isParticleContent)
            {
                if (particleStep == AnalyseStep.WaitingNew)
                {
                    if (particleStream == null)
                    {
                        particleStream = new MemoryStream();
                    }

                    particleStream.Position = particleStream.Length;
                    particleStream.Write(data, 0, dataLength);
                    ReadParticleContent();
                }
                else if (particleStep == AnalyseStep.WaitingFull)
                {
                    // Writes at most waitingSize bytes as the tail of the current part body. The
                    // rest of the chunk starts the next part and is parsed from a fresh buffer.
                    // Example: waitingSize 400 with a 1000-byte chunk writes 400 and parses 600.
                    int datalen = dataLength;
                    if (waitingSize - dataLength <= 0)
                    {
                        datalen = (int) (waitingSize);
                    }

                    waitingSize -= datalen;
                    if (writeStream != null && writeStream.CanWrite)
                    {
                        writeStream.Write(data, 0, datalen);
                    }

                    int remain = dataLength - datalen;
                    if (remain > 0)
                    {
                        if (particleStream != null)
                        {
                            particleStream.Flush();
                            particleStream.Close();
                            particleStream.Dispose();
                        }

                        particleStream = new MemoryStream();
                        particleStream.Write(data, datalen, remain);
                        ReadParticleContent();
                    }
                }
            }
            else
            {
                if (writeStream != null && writeStream.CanWrite)
                {
                    writeStream.Write(data, 0, dataLength);
                }
            }

            return true;
        }

        /// <summary>
        /// WaitingNew expects part headers next; WaitingFull means waitingSize body bytes are still
        /// due. The field starts as WaitingNew, the enum default.
        /// </summary>
        enum AnalyseStep
        {
            WaitingNew,
            WaitingFull,
        }
    }
}
