using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using Calmedor.Common;
using Xunit;

namespace Calmedor.Tests.Common
{
    public class UnpackerTests : IDisposable
    {
        private readonly string dir = TempDir.Create();

        public void Dispose() => Directory.Delete(dir, true);

        /// <summary>
        /// Writes the package format: gzip of [int path length][UTF-16 path][int size][bytes] records.
        /// </summary>
        private string Package(params (string path, string text)[] files)
        {
            var raw = new MemoryStream();
            foreach (var (path, text) in files)
            {
                var data = Encoding.UTF8.GetBytes(text);
                raw.Write(BitConverter.GetBytes(path.Length), 0, 4);
                raw.Write(Encoding.Unicode.GetBytes(path), 0, path.Length * 2);
                raw.Write(BitConverter.GetBytes(data.Length), 0, 4);
                raw.Write(data, 0, data.Length);
            }
            var file = Path.Combine(dir, "package.bin");
            using (var fs = File.Create(file))
            using (var gz = new GZipStream(fs, CompressionMode.Compress))
                raw.WriteTo(gz);
            return file;
        }

        [Fact]
        public void UnpacksEveryFileUnderTheDestination()
        {
            var package = Package(("a.txt", "alpha"), (Path.Combine("sub", "b.txt"), "beta"));
            var target = Path.Combine(dir, "out");

            Assert.True(Unpacker.Unpack(package, target));
            Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
        }

        [Fact]
        public void RefusesAPathThatLeavesTheDestination()
        {
            var package = Package((Path.Combine("..", "evil.txt"), "x"));

            Assert.False(Unpacker.Unpack(package, Path.Combine(dir, "out")));
            Assert.False(File.Exists(Path.Combine(dir, "evil.txt")));
        }

        [Fact]
        public void FailsOnATruncatedPackage()
        {
            var package = Package(("a.txt", new string('z', 100000)));
            var bytes = File.ReadAllBytes(package);
            File.WriteAllBytes(package, bytes.Take(bytes.Length / 2).ToArray());

            Assert.False(Unpacker.Unpack(package, Path.Combine(dir, "out")));
        }

        [Fact]
        public void ReadsEachFieldFullyWhenTheStreamReturnsFewerBytes()
        {
            var package = Package(("a.txt", "alpha"), (Path.Combine("sub", "b.txt"), "beta"));
            var raw = new OneByteStream();
            using (var gz = new GZipStream(File.OpenRead(package), CompressionMode.Decompress))
                gz.CopyTo(raw);
            raw.Position = 0;
            var target = Path.Combine(dir, "out");
            var next = typeof(Unpacker).GetMethod("UnpackNextFile", BindingFlags.NonPublic | BindingFlags.Static);

            while ((bool)next.Invoke(null, new object[] { target, raw })) { }

            Assert.Equal("alpha", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal("beta", File.ReadAllText(Path.Combine(target, "sub", "b.txt")));
        }

        /// <summary>
        /// Hands out one byte per read, as a decompressor may at its buffer boundaries.
        /// </summary>
        private class OneByteStream : MemoryStream
        {
            public override int Read(byte[] buffer, int offset, int count) => base.Read(buffer, offset, Math.Min(count, 1));
        }
    }
}
