using System;
using System.IO;
using System.Linq;
using Calmedor.Common;
using Xunit;

namespace Calmedor.Tests.Common
{
    public class FilesCopierTests : IDisposable
    {
        private readonly string source;
        private readonly string target;

        public FilesCopierTests()
        {
            var dir = TempDir.Create();
            source = Path.Combine(dir, "new");
            target = Path.Combine(dir, "app");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            Directory.CreateDirectory(target);
            File.WriteAllText(Path.Combine(source, "a.txt"), "new a");
            File.WriteAllText(Path.Combine(source, "sub", "c.txt"), "new c");
            File.WriteAllText(Path.Combine(target, "a.txt"), "old a");
        }

        public void Dispose() => Directory.Delete(Path.GetDirectoryName(source), true);

        [Fact]
        public void CopiesTheTreeAndDropsTheBackups()
        {
            new FilesCopier().Copy(source, target, null);

            Assert.Equal("new a", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal("new c", File.ReadAllText(Path.Combine(target, "sub", "c.txt")));
            Assert.Equal(2, Directory.GetFiles(target, "*", SearchOption.AllDirectories).Length);
        }

        [Fact]
        public void ARefusedFileStopsBeforeAnythingIsWritten()
        {
            var e = Assert.Throws<FilesCopierException>(() => new FilesCopier().Copy(source, target, file => !file.EndsWith("c.txt")));

            Assert.Equal(FilesCopierFailure.Verify, e.Reason);
            Assert.Equal("old a", File.ReadAllText(Path.Combine(target, "a.txt")));
        }

        [Fact]
        public void RollbackPutsEachFileBackUnderItsOwnName()
        {
            // A file named "sub" where the folder should go makes the second copy fail after a.txt was replaced.
            File.WriteAllText(Path.Combine(target, "sub"), "in the way");

            var e = Assert.Throws<FilesCopierException>(() => new FilesCopier().Copy(source, target, null));

            Assert.Equal(FilesCopierFailure.Rollback, e.Reason);
            Assert.Equal("old a", File.ReadAllText(Path.Combine(target, "a.txt")));
            Assert.Equal(new[] { "a.txt", "sub" }, Directory.GetFiles(target).Select(Path.GetFileName).OrderBy(name => name));
        }
    }
}
