using System;
using System.Collections.Generic;
using System.IO;
using Configuration;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Calmedor.Tests.Common
{
    public class GlobalConfigTests
    {
        [Fact]
        public void ReadsTheFileShippedBesideTheProgram()
        {
            var file = JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, GlobalConfig.FileName)));

            Assert.Equal((string)file["VersionName"], GlobalConfig.Get("VersionName"));
            Assert.Throws<KeyNotFoundException>(() => GlobalConfig.Get("no.such.key"));
        }
    }
}
