/*
 * Packs a directory tree into one archive file and unpacks such archives back onto disk, with
 * synchronous, async and Unity coroutine readers. CompressDirectory walks the tree, and
 * CompressFile appends one record per file. Each record holds a 4-byte length and the
 * gzip-compressed UTF-8 relative path, then a 4-byte length and the gzip-compressed file bytes.
 * Every reader parses records in that order, gunzips path and data, and checks the path with
 * CombineOutputPath before writing. Single-record readers return 0 on a short read, which
 * directory loops treat as the end; coroutines compare consumed bytes with the data length and
 * report progress in steps.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using Ionic.Zlib;

namespace Blocks
{
    /// <summary>
    /// One in-memory archive for IDecompressInfos to unpack: data holds the whole record stream in
    /// CompressDirectory's format, and outPath is the directory its records are written under.
    /// </summary>
    public class AssetsDecompressInfo
    {
        //要解压的文件名
        public string fileName;
        //解压之后的输出目录
        public string outPath;
        //要解压的数据
        public byte[] data;

        /// <summary>
        /// Set by IDecompressInfos to the exception message when unpacking this archive fails; it
        /// keeps its default null when no error is caught.
        /// </summary>
        public string error;

    }

    //资产压缩
    public class AssetsCompress
    {
        //压缩目标目录为单个压缩包文件

        static int CompressFile(string directoryPath, string filePath,Stream stream)
        {
            // Space taken by the two Int32 length prefixes. Lengths are written with BitConverter
            // in host byte order and every reader decodes them with BitConverter.ToInt32, so
            // writer and reader must share that byte order.
            var offset = 8; //2 * 4
            // The relative path is stored gzip-compressed too, so readers must gunzip it before
            // use; its length prefix counts compressed bytes, not characters.
            var buffer = CompressString(filePath);


            //写入文件路径字节长度
            stream.Write(BitConverter.GetBytes(buffer.Length), 0, sizeof(Int32));
            //写入文件路径字节
            stream.Write(buffer, 0, buffer.Length);

            // The whole file is read into memory and compressed as one buffer, so memory use grows
            // with the largest file. Path.Combine also accepts the forward-slash relative path on
            // Windows.
            var fileAllBuffer = File.ReadAllBytes(Path.Combine(directoryPath, filePath));
            var compBuffer = CompressBuffer(fileAllBuffer);

            // Total record size. For example, a 27-byte compressed path and 100 compressed data
            // bytes give 8 + 27 + 100 = 135, the same figure DecompressAssetsFile returns after
            // reading that record.
            var writeLen = offset + buffer.Length + compBuffer.Length;

            //写入文件字节长度
            stream.Write(BitConverter.GetBytes(compBuffer.Length), 0, sizeof(Int32));
            //写入文件字节
            stream.Write(compBuffer, 0, compBuffer.Length);

            return writeLen;
        }


        /// <summary>
        /// 压缩目录
        /// </summary>
        public static void CompressDirectory(string inPutPath, string outPutPath)
        {
            // This is a recursive listing, and records appear in the archive in the order GetFiles
            // returns them. The input path must be non-empty, or the last-character check indexes
            // position -1 and throws.
            var filePath = Directory.GetFiles(inPutPath, "*.*", SearchOption.AllDirectories);
            // This strips the root folder and its separator from each path. For example, "C:\a"
            // has length 4, so the offset is 5. "C:\a\" or "C:\a/" already ends with a separator,
            // so the offset is its length, 5.
            var offset = inPutPath[inPutPath.Length - 1] == Path.DirectorySeparatorChar
                || inPutPath[inPutPath.Length - 1] == Path.AltDirectorySeparatorChar
                ? inPutPath.Length
                : inPutPath.Length + 1;
            // FileMode.Create truncates any existing archive. Records are appended back to back
            // with no header or count, so readers find the end only by running out of data.
            using (var outFile = new FileStream(outPutPath, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                for (int i = 0; i < filePath.Length; i++)
                {
                    // Stored names are relative to the input root and use '/' on every platform.
                    // For example, "C:\a\tex\b.png" with offset 5 becomes "tex/b.png".
                    var fileName = filePath[i].Substring(offset).Replace('\\', '/');
                    CompressFile(inPutPath, fileName, outFile);
                }
            }
        }


        //最终压缩包中数据结构
        //|从中读取压缩文件路径长度| 压缩的文件路径| 从中读取文件原数据长度（gzip压缩）|文件原数据(gzip压缩)|
        //GZIP文件格式
        // Header 10-byte
        // CompressBlocks Variable bytes
        // Footer: CRC-32 4-byte + Raw file size 4-byte

        //Body |压缩文件路径长度| 压缩的文件路径| 文件长度|文件数据(gzip)|
        //Body |压缩文件路径长度| 压缩的文件路径| 文件长度|文件数据(gzip)|
        //Body |压缩文件路径长度| 压缩的文件路径| 文件长度|文件数据(gzip)|

        /// <returns>解压数据长度</returns>
        internal static int DecompressAssetsFile(string outPutPath, Stream stream, out string compressFileName)
        {
            // Reads exactly one record from the stream's current position and writes its file. It
            // returns 0 when the stream is unreadable or any read comes up short, which callers
            // take as the end of the archive; otherwise it returns the record's byte count. Any
            // exception is logged and rethrown unchanged.
            try
            {
                var bytesCount = 0;//返回的整体长度
                // Assigned before the first return so the out parameter is set on every path; it
                // stays empty when the record is missing or cut short.
                compressFileName = "";
                if (!stream.CanRead)
                {
                    return 0;
                }

                var offset = 4;
                var bytes = new byte[offset];

                //读取文件路径长度
                var readBytes = stream.Read(bytes, 0, offset);
                // A clean end of archive lands here: no bytes remain, Read returns 0, and so does
                // the method. A read that returns fewer bytes than asked mid-record is treated the
                // same way.
                if (readBytes < offset)
                {
                    return 0;
                }
                bytesCount += readBytes;

                // Counted before the path is read, since the total is only returned when every
                // read succeeds. A negative length from corrupt data makes the array allocation
                // throw, which the catch logs and rethrows.
                var fileNameLen = BitConverter.ToInt32(bytes, 0);
                bytesCount += fileNameLen;

                //读取文件路径
                bytes = new byte[fileNameLen];
                readBytes = stream.Read(bytes, 0, fileNameLen);
                if (readBytes < fileNameLen)
                {
                    return 0;
                }

                // DecompressString raises AssetsCompressException when the path bytes are not
                // valid gzip data.
                var fileName = DecompressString(bytes);
                compressFileName = fileName;

                //读取文件长度
                bytes = new byte[offset];
                readBytes = stream.Read(bytes, 0, bytes.Length);
                if (readBytes < bytes.Length)
                {
                    return 0;
                }

                bytesCount += readBytes;

                var fileLen = BitConverter.ToInt32(bytes, 0);
                // bytesCount now equals 4 + path length + 4 + data length, matching CompressFile's
                // writeLen for the same record.
                bytesCount += fileLen;

                //读取文件
                bytes = new byte[fileLen];
                readBytes = stream.Read(bytes, 0, fileLen);
                if (readBytes < fileLen)
                {
                    return 0;
                }

                // The whole decompressed file is built in memory before it is written.
                var outBytes = DecompressBuffer(bytes);

                // CombineOutputPath throws when the stored name would resolve outside outPutPath,
                // so nothing is written for such a record.
                var outFilePath = CombineOutputPath(outPutPath, fileName);
                var directoryName = Path.GetDirectoryName(outFilePath);
                // Creates any missing parent folders implied by the '/'-separated stored name.
                if (!Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                }

                // FileMode.Create overwrites an existing file of the same name.
                using (var outFile = new FileStream(outFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    outFile.Write(outBytes, 0, outBytes.Length);
                }

                return bytesCount;
            }
            catch (Exception ex)
            {
                Debug.LogError("Decompress Exception:" + ex.Message);
                throw;
            }
        }


        /// <returns>解压数据长度</returns>
        internal static async Task<int> DecompressAssetsFileAsync(string outPutPath, Stream stream)
        {
            // Uses the same record parsing as DecompressAssetsFile, with awaited reads and write;
            // the stored file name is not handed back to the caller. Short reads return 0, and
            // exceptions are logged and rethrown.
            try
            {
                var bytesCount = 0;//返回的整体长度
                if (!stream.CanRead)
                {
                    return 0;
                }

                var offset = 4;
                var bytes = new byte[offset];

                //读取文件路径长度
                var readBytes = await stream.ReadAsync(bytes, 0, offset);
                if (readBytes < offset)
                {
                    return 0;
                }
                bytesCount += readBytes;

                var fileNameLen = BitConverter.ToInt32(bytes, 0);
                bytesCount += fileNameLen;

                //读取文件路径
                bytes = new byte[fileNameLen];
                readBytes = await stream.ReadAsync(bytes, 0, fileNameLen);
                if (readBytes < fileNameLen)
                {
                    return 0;
                }

                // DecompressStringAsync reads from the gzip stream synchronously; only its buffer
                // writes are awaited.
                var fileName = await DecompressStringAsync(bytes);

                //读取文件长度
                bytes = new byte[offset];
                readBytes = await stream.ReadAsync(bytes, 0, bytes.Length);
                if (readBytes < bytes.Length)
                {
                    return 0;
                }

                bytesCount += readBytes;

                var fileLen = BitConverter.ToInt32(bytes, 0);
                bytesCount += fileLen;

                //读取文件
                bytes = new byte[fileLen];
                readBytes = await stream.ReadAsync(bytes, 0, fileLen);
                if (readBytes < fileLen)
                {
                    return 0;
                }

                var outBytes = await DecompressBufferAsync(bytes);

                var outFilePath = CombineOutputPath(outPutPath, fileName);
                var directoryName = Path.GetDirectoryName(outFilePath);
                if (!Directory.Exists(directoryName))
                {
                    Directory.CreateDirectory(directoryName);
                 }

                using (var outFile = new FileStream(outFilePath, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    await outFile.WriteAsync(outBytes, 0, outBytes.Length);
                }

                return bytesCount;
            }
            catch (Exception ex)
            {
                Debug.LogError("Decompress Exception:" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Unity coroutine that unpacks every record from the stream, copying each compressed
        /// payload in 4096-byte chunks. Errors are logged and end the coroutine without reaching
        /// the caller. It yields only when progress has grown by more than 1/sample since the last
        /// report, so several records may be processed between yields. Sample 20 gives a step of
        /// 0.05; sample 0 gives an infinite step, so nothing is ever reported.
        /// </summary>
        internal static IEnumerator IDecompressStream(string outPutPath, Stream stream, int sample, Action<string, float> progressAction)
        {
            // Bytes consumed by this coroutine, counted from the stream's position at start and
            // compared with the full stream length, both to end the loop and to compute progress.
            var readSize = 0L;
            var totalSize = stream.Length;

            var fileName = "";
            float progress = 0;
            var lastProgress = progress;
            var interval = 1.0f / sample;

            while (stream.CanRead && readSize < totalSize)
            {
                try
                {
                    var bytes = new byte[4];
                    //读取文件路径长度
                    var readBytes = stream.Read(bytes, 0, 4);
                    if (readBytes < 4)
                    {
                        yield break;
                    }

                    readSize += readBytes;
                    //路径字符串长度
                    var fileNameLen = BitConverter.ToInt32(bytes, 0);
                    // Counted before the path is read; a short read ends the coroutine, so this
                    // early count is never used in that case.
                    readSize += fileNameLen;

                    //读取文件路径
                    bytes = new byte[fileNameLen];
                    readBytes = stream.Read(bytes, 0, fileNameLen);
                    if (readBytes < fileNameLen)
                    {
                        yield break;
                    }

                    var compressFileName = DecompressString(bytes);
                    fileName = compressFileName;

                    //读取文件长度
                    bytes = new byte[4];
                    readBytes = stream.Read(bytes, 0, bytes.Length);
                    if (readBytes < bytes.Length)
                    {
                        yield break;
                    }

                    readSize += readBytes;

                    var fileLen = BitConverter.ToInt32(bytes, 0);

                    // Rejects a payload length that would run past the stream end, given the bytes
                    // already counted, so the chunk loop below never asks for more bytes than the
                    // stream holds.
                    if (readSize + fileLen > stream.Length)
                    {
                        Debug.LogErrorFormat("file len {0} is greater than stream left size,readSize {1} , streamLength {2}",fileLen,readSize,stream.Length);
                        yield break;
                    }
                    // One 4096-byte buffer serves both the payload copy and the decompressed
                    // output.
                    bytes = new byte[4096];

                    using (var fileStream = new MemoryStream())
                    {
                        var count = fileLen;
                        // Copies exactly fileLen bytes, at most 4096 per read. For example, 10000
                        // bytes are copied as 4096 + 4096 + 1808.
                        while (count > 0)
                        {
                            readBytes = stream.Read(bytes, 0, count > bytes.Length ? bytes.Length : count);
                            fileStream.Write(bytes, 0, readBytes);
                            count -= readBytes;
                        }

                        // Rewinds the copy so the gzip reader starts at the payload's first byte.
                        fileStream.Seek(0, SeekOrigin.Begin);

                        //真实数据
                        var outFilePath = CombineOutputPath(outPutPath, compressFileName);
                        var directoryName = Path.GetDirectoryName(outFilePath);
                        if (!Directory.Exists(directoryName))
                        {
                            Directory.CreateDirectory(directoryName);
                        }

                        // leaveOpen is true, so the MemoryStream is left for its own using block
                        // to dispose.
                        using (var compressStream = new GZipStream(fileStream, CompressionMode.Decompress, true))
                        {
                            compressStream.LastModified = new DateTime(0);

                            using (var outFile = new FileStream(outFilePath, FileMode.Create, FileAccess.Write,
                                FileShare.None))
                            {
                                while ((readBytes = compressStream.Read(bytes, 0, bytes.Length)) != 0)
                                {
                                    outFile.Write(bytes, 0, readBytes);
                                }
                            }

                        }
                    }

                    // Counted only after the file is written, so a failed record does not advance
                    // progress.
                    readSize += fileLen;
                }
                catch (Exception ex)
                {
                    // Unlike DecompressAssetsFile, the exception is not rethrown; the caller sees
                    // only that the coroutine finished.
                    Debug.LogError("Decompress Exception:" + ex.Message);
                    yield break;
                }
                
                // The progress check and yield sit outside the try because C# does not allow yield
                // return inside a try block that has a catch clause.
                progress = (float)readSize / (float)totalSize;
                if (progress - lastProgress > interval)
                {
                    lastProgress = progress;
                    progressAction?.Invoke(fileName, progress);
                    yield return 0;
                }
            }
        }

        /// <summary>
        /// Coroutine that unpacks several in-memory archives in order, each into its own outPath,
        /// with one progress value over the sum of all their lengths. A failure inside one archive
        /// stores the message in that archive's error field, logs it, and moves on to the next
        /// archive instead of ending the coroutine. Every info and its data must be non-null, since
        /// the size total reads data.Length up front.
        /// </summary>
        internal static IEnumerator IDecompressInfos(int sample, Action<string, float> progressAction,params AssetsDecompressInfo[] infos)
        {
            var totalSize = 0L;
            var totalRead = 0L;

            for (int i = 0; i < infos.Length; i++)
            {
                totalSize += infos[i].data.Length;
            }

            var fileName = "";
            float progress = 0;
            var lastProgress = progress;
            var interval = 1.0f / sample;

            for (int i = 0; i < infos.Length; i++)
            {
                var info = infos[i];

                var readSize = 0L;
                using (var stream = new MemoryStream(info.data))
                {
                    // readSize restarts at zero for each archive and is measured against that
                    // archive's own length.
                    while (readSize < stream.Length)
                    {
                        try
                        {
                            var bytes = new byte[4];
                            //读取文件路径长度
                            var readBytes = stream.Read(bytes, 0, 4);
                            if (readBytes < 4)
                            {
                                break;
                            }

                            readSize += readBytes;
                            //路径字符串长度
                            var fileNameLen = BitConverter.ToInt32(bytes, 0);
                            readSize += fileNameLen;

                            //读取文件路径
                            bytes = new byte[fileNameLen];
                            readBytes = stream.Read(bytes, 0, fileNameLen);
                            if (readBytes < fileNameLen)
                            {
                                break;
                            }

                            var compressFileName = DecompressString(bytes);
                            fileName = compressFileName;

                            //读取文件长度
                            bytes = new byte[4];
                            readBytes = stream.Read(bytes, 0, bytes.Length);
                            if (readBytes < bytes.Length)
                            {
                                break;
                            }

                            readSize += readBytes;

                            var fileLen = BitConverter.ToInt32(bytes, 0);

                            // A payload that runs past this archive's end stops this archive
                            // without a log or an error entry, and the next archive is then
                            // processed.
                            if (readSize + fileLen > stream.Length)
                            {
                                break;
                            }
                            bytes = new byte[4096];

                            using (var fileStream = new MemoryStream())
                            {
                                var count = fileLen;
                                while (count > 0)
                                {
                                    readBytes = stream.Read(bytes, 0, count > bytes.Length ? bytes.Length : count);
                                    fileStream.Write(bytes, 0, readBytes);
                                    count -= readBytes;
                                }

                                fileStream.Seek(0, SeekOrigin.Begin);

                                //真实数据
                                var outFilePath = CombineOutputPath(info.outPath, compressFileName);
                                var directoryName = Path.GetDirectoryName(outFilePath);
                                if (!Directory.Exists(directoryName))
                                {
                                    Directory.CreateDirectory(directoryName);
                                }

                                using (var compressStream =
                                    new GZipStream(fileStream, CompressionMode.Decompress, true))
                                {
                                    compressStream.LastModified = new DateTime(0);

                                    using (var outFile = new FileStream(outFilePath, FileMode.Create, FileAccess.Write,
                                        FileShare.None))
                                    {
                                        while ((readBytes = compressStream.Read(bytes, 0, bytes.Length)) != 0)
                                        {
                                            outFile.Write(bytes, 0, readBytes);
                                        }
                                    }

                                }
                            }

                            readSize += fileLen;
                        }
                        catch (Exception ex)
                        {
                            // Only the failing archive's error is set; files already written from
                            // that archive remain on disk.
                            info.error = ex.Message;

                            Debug.LogError("Decompress Exception:" + ex.Message);
                            break;
                        }

                        // Combined progress over all archives. With archives of 400 and 600 bytes,
                        // after 200 bytes of the second the value is (400 + 200) / 1000 = 0.6.
                        // With no infos this line never runs, so totalSize is never zero here.
                        progress =  (float)(totalRead + readSize) / (float)totalSize;
                        if (progress - lastProgress > interval)
                        {
                            lastProgress = progress;
                            progressAction?.Invoke(fileName, progress);
                            yield return 0;
                        }
                    }
                }

                // Adds only the bytes actually consumed, so an archive that stops early leaves the
                // final progress below 1.
                totalRead += readSize;
            }
        }


        /// <summary>
        /// 读取压缩资源
        /// </summary>
        public static void DecompressAssetsDirectory(string compFilePath, string outPath)
        {
            // FileShare.None keeps other handles off the archive while it is unpacked. The loop
            // calls DecompressAssetsFile until it returns 0; the -1 start only forces the first
            // pass, and the returned file names are discarded. Exceptions propagate after
            // DecompressAssetsFile logs them.
            using (var inFile = new FileStream(compFilePath, FileMode.Open, FileAccess.Read, FileShare.None))
            {
                var readBytes = -1;
                var filePath = "";

                while (readBytes != 0)
                {
                    readBytes = DecompressAssetsFile(outPath, inFile, out filePath);
                }
            }
        }


        /// <summary>
        /// Runs the same loop over a byte array. Exceptions are logged here as well as inside
        /// DecompressAssetsFile, then rethrown.
        /// </summary>
        public static void DecompressAssetsDirectory(byte[] data, string outPath)
        {
            try
            {
                using (var inFile = new MemoryStream(data))
                {
                    var readBytes = -1;
                    var filePath = "";

                    while (readBytes != 0)
                    {
                        readBytes =DecompressAssetsFile(outPath, inFile,out filePath);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("Decompress Exception:" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Unpacks every record through DecompressAssetsFileAsync and reports the running share of
        /// bytes consumed, clamped to 0..1. The final call returns 0, so the last value is reported
        /// twice. For example, records of 120 and 180 bytes in a 300-byte file report 0.4, 1.0 and
        /// 1.0.
        /// </summary>
        public static async Task DecompressAssetsDirectoryAsync(string compFilePath, string outPath, Action<float> progress)
        {
            try
            {
                Debug.LogError("Start Decompress");
                using (Stream stream = File.OpenRead(compFilePath))
                {
                    int readSize = -1;
                    var totalSize = stream.Length;
                    var readBytes = 0L;
                    while (readSize != 0)
                    {
                        readSize = await DecompressAssetsFileAsync(outPath, stream);
                        readBytes += readSize;
                        progress?.Invoke(Mathf.Clamp01((float)readBytes / (float)totalSize));
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("Decompress Exception:" + ex.Message);
                throw;
            }
        }


        /// <summary>
        /// Byte-array form of the method above. Progress divides by data.Length, and null data
        /// fails when the MemoryStream is built, which is logged and rethrown.
        /// </summary>
        public static async Task DecompressAssetsDirectoryAsync(byte[] data, string outPath, Action<float> progress)
        {
            try
            {
                Debug.LogError("Start Decompress");
                using (Stream stream = new MemoryStream(data))
                {
                    int readSize = -1;
                    var totalSize = data.Length;
                    var readBytes = 0L;
                    while (readSize != 0)
                    {
                        readSize = await DecompressAssetsFileAsync(outPath, stream);
                        readBytes += readSize;
                        progress?.Invoke(Mathf.Clamp01((float)readBytes / (float)totalSize));
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("Decompress Exception:" + ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Returns Path.Combine(outPutPath, fileName) unchanged, but only after checking that its
        /// fully resolved form lies under the resolved output directory. Otherwise it throws
        /// AssetsCompressException, and the record is not written.
        /// </summary>
        private static string CombineOutputPath(string outPutPath, string fileName)
        {
            var outFilePath = Path.Combine(outPutPath, fileName);
            // An empty output path is resolved as the current directory, matching how Path.Combine
            // treats an empty first part.
            var basePath = Path.GetFullPath(string.IsNullOrEmpty(outPutPath) ? "." : outPutPath);
            // The trailing separator makes the prefix test match whole folder names; without it,
            // base "/data/out" would also accept "/data/out2/x".
            if (!basePath.EndsWith(Path.DirectorySeparatorChar.ToString()))
            {
                basePath += Path.DirectorySeparatorChar;
            }

            var fullPath = Path.GetFullPath(outFilePath);
            // Rejects names such as "../x", which resolve outside the base, and rooted names, for
            // which Path.Combine returns the name itself.
            if (!fullPath.StartsWith(basePath, StringComparison.Ordinal))
            {
                throw new AssetsCompressException("Invalid file path in archive: " + fileName);
            }

            return outFilePath;
        }

        /// <summary>
        /// Encodes the text as UTF-8, then gzips it; DecompressString(byte[]) reverses both steps.
        /// </summary>
        public static byte[] CompressString(string text)
        {
            return CompressBuffer(System.Text.Encoding.UTF8.GetBytes(text));
        }

        public static byte[] CompressBuffer(byte[] bytes)
        {

            // leaveOpen keeps memstream usable after the gzip stream is disposed. Disposing is
            // what flushes the final block and footer, so ToArray must come after the using block.
            var memstream = new MemoryStream();
            using (var gzipStream = new GZipStream(memstream, CompressionMode.Compress, true))
            {
                // Uses a fixed timestamp in the gzip header, so the output for the same bytes does
                // not depend on the clock.
                gzipStream.LastModified = new DateTime(0);
                gzipStream.Write(bytes, 0, bytes.Length);
            }

            return memstream.ToArray();
        }

        public static string DecompressString(byte[] bytes)
        {
            return System.Text.Encoding.UTF8.GetString(DecompressBuffer((bytes)));
        }

        public static async Task<string> DecompressStringAsync(byte[] bytes)
        {
            var result = await DecompressBufferAsync((bytes));
            return System.Text.Encoding.UTF8.GetString(result);
        }

        //解压ZIP数据
        public static string DecompressString(string data)
        {
            // Expects Base64 text of gzip data. Bad Base64 makes Convert throw FormatException,
            // which is not wrapped in AssetsCompressException.
            return DecompressString(Convert.FromBase64String(data));
        }

        /// <summary>
        /// Gunzips a whole buffer in 1024-byte steps. Any failure is logged and rethrown as
        /// AssetsCompressException carrying only the original message.
        /// </summary>
        public static byte[] DecompressBuffer(byte[] bytes)

        { 

            try
            {
                using (var inStream = new GZipStream(new MemoryStream(bytes), CompressionMode.Decompress, true))
                {
                    inStream.LastModified = new DateTime(0);
                    var working = new byte[1024];
                    using (var outStream = new MemoryStream())
                    {
                        int bytesRead;
                        while ((bytesRead = inStream.Read(working, 0, working.Length)) != 0)
                        {
                            outStream.Write(working, 0, bytesRead);
                        }

                        return outStream.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("Decompress Exception:" + ex.Message);
                throw new AssetsCompressException(ex.Message);
            }

        }

        /// <summary>
        /// Streams gzip data from inStream's current position into outStream. leaveOpen is true, so
        /// both streams stay with the caller, and outStream is left positioned after the written
        /// data.
        /// </summary>
        public static void DecompressBuffer(Stream inStream,Stream outStream)
        {
            try
            {
                using (var zipStream = new GZipStream(inStream, CompressionMode.Decompress, true))
                {
                    zipStream.LastModified = new DateTime(0);
                    var working = new byte[1024];
                    int bytesRead;
                    while ((bytesRead = zipStream.Read(working, 0, working.Length)) != 0)
                    {
                        outStream.Write(working, 0, bytesRead);
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("Decompress Exception:" + ex.Message);
                throw new AssetsCompressException(ex.Message);
            }

        }

        /// <summary>
        /// Reads from the gzip stream synchronously; only the writes into the MemoryStream are
        /// awaited, so the decompression itself is not asynchronous.
        /// </summary>
        public static async Task<byte[]> DecompressBufferAsync(byte[] bytes)
        {
            try
            {
                using (var zipStream = new GZipStream(new MemoryStream((bytes)), CompressionMode.Decompress, true))
                {
                    zipStream.LastModified = new DateTime(0);
                    var working = new byte[1024];
                    using (var output = new MemoryStream())
                    {
                        int bytesRead;
                        while ((bytesRead = zipStream.Read(working, 0, working.Length)) != 0)
                        {
                            await output.WriteAsync(working, 0, bytesRead);
                        }

                        return output.ToArray();
                    }
                }
            }
            catch (Exception ex)
            {
                Debug.LogError("Decompress Exception:" + ex.Message);
                throw new AssetsCompressException(ex.Message);
            }

        }
    }
}
