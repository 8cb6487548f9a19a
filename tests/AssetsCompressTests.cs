/*
 * Round-trips a folder through AssetsCompress and checks that a crafted pack cannot write outside
 * its target folder. The first test packs two files, unpacks the pack once from its path and once
 * asynchronously from its bytes, waits for the task with Host.RunUntil, and then compares both
 * output folders and the last progress value. The second test writes a pack by hand whose only
 * record climbs out of the target.
 */
using System.IO;
using System.Threading.Tasks;
using UnityEngine;
using Xunit;

namespace Blocks.Tests
{
    public class AssetsCompressTests : TestHost
    {
        [Fact]
        public void PackedFolderUnpacksTheSameFilesSyncAndAsync()
        {
            Write("in/a.txt", "alpha");
            Write("in/sub/b.bytes", new string('b', 5000));
            var pack = Path.Combine(Dir, "pack.zip");
            AssetsCompress.CompressDirectory(Path.Combine(Dir, "in"), pack);

            AssetsCompress.DecompressAssetsDirectory(pack, Path.Combine(Dir, "out1"));
            float last = 0;
            var task = AssetsCompress.DecompressAssetsDirectoryAsync(File.ReadAllBytes(pack), Path.Combine(Dir, "out2"), p => last = p);
            Assert.True(Host.RunUntil(() => task.IsCompleted, 10));

            foreach (var outDir in new[] { "out1", "out2" })
            {
                Assert.Equal("alpha", File.ReadAllText(Path.Combine(Dir, outDir, "a.txt")));
                Assert.Equal(new string('b', 5000), File.ReadAllText(Path.Combine(Dir, outDir, "sub/b.bytes")));
            }
            // The callback overwrites last on every report, so this checks only the final value
            // the asynchronous unpack reported, which must be exactly 1.
            Assert.Equal(1f, last);
        }

        [Fact]
        public void RecordThatClimbsOutOfTheTargetIsRefused()
        {
            var pack = Path.Combine(Dir, "evil.zip");
            using (var f = File.Create(pack))
            {
                // Builds a one-record pack in the layout the unpacker reads: a four-byte length,
                // the compressed name, a four-byte length, then the compressed data. The name
                // leads one level above the output folder, so the unpack must throw and no file
                // may appear beside it.
                var name = AssetsCompress.CompressString("../escaped.txt");
                var data = AssetsCompress.CompressBuffer(new byte[] { 1, 2, 3 });
                f.Write(System.BitConverter.GetBytes(name.Length)); f.Write(name);
                f.Write(System.BitConverter.GetBytes(data.Length)); f.Write(data);
            }
            Assert.ThrowsAny<System.Exception>(() => AssetsCompress.DecompressAssetsDirectory(File.ReadAllBytes(pack), Path.Combine(Dir, "out")));
            Assert.False(File.Exists(Path.Combine(Dir, "escaped.txt")));
        }
    }
}
