using System;
using System.IO;

namespace Calmedor.Tests
{
    internal static class TempDir
    {
        public static string Create()
        {
            var dir = Path.Combine(Path.GetTempPath(), "calmedor-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
