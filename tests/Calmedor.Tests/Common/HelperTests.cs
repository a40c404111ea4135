using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Resources;
using System.ServiceModel;
using System.Threading.Tasks;
using Calmedor.ComLib;
using Calmedor.Common;
using Calmedor.Common.Localization;
using Calmedor.Common.Rpc;
using Xunit;

namespace Calmedor.Tests.Common
{
    public class HelperTests
    {
        [Fact]
        public void ServiceMethodTurnsEveryFailureIntoAServiceFault()
        {
            var fault = Assert.Throws<ServiceFaultException>(() => ServiceMethod.Run(
                () => throw new FaultException<ExceptionDetail>(new ExceptionDetail(new InvalidOperationException("inner")), "outer")));
            Assert.Equal("outer", fault.Message);
            Assert.Contains("inner", fault.InnerException.Message);
            Assert.True(fault.LogToSentry);

            var timeout = Assert.Throws<ServiceFaultException>(() => ServiceMethod.Run(() => throw new TimeoutException("slow")));
            Assert.IsType<TimeoutException>(timeout.InnerException);
            Assert.False(timeout.LogToSentry);
        }

        [Fact]
        public void JsonRoundTripKeepsTheSettingsButNotTheClientPart()
        {
            var settings = new ServiceSettings { BindVpn = true, ClientSettings = "private", VpnAdapterMtu = 1400, KillSwitchWhitelist = new[] { "example.org" } };
            settings.FirewallParams.Mode = SplitTunnelMode.Whitelisted;

            var copy = JsonHelper.DeserializeFromString<ServiceSettings>(JsonHelper.SerializeToString(settings));

            Assert.True(copy.BindVpn);
            Assert.Null(copy.ClientSettings);
            Assert.Equal(1400, copy.VpnAdapterMtu);
            Assert.Equal(new[] { "example.org" }, copy.KillSwitchWhitelist);
            Assert.Equal(SplitTunnelMode.Inclusive, copy.FirewallParams.Mode);
        }

        [Fact]
        public void ProcessHelperCapturesBothStreamsAndTheExitCode()
        {
            var output = ProcessHelper.Start("/bin/sh", "-c \"echo out; echo err 1>&2; exit 3\"");
            Assert.Null(output.Exception);
            Assert.Equal(new[] { "out", "err" }, output.Output.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
            Assert.Equal(3, output.ExitCode);

            Assert.NotNull(ProcessHelper.Start("/no/such/program", "").Exception);

            var loudErrors = Task.Run(() => ProcessHelper.Start("/bin/sh", "-c \"yes err | head -c 300000 1>&2; echo out\""));
            Assert.True(loudErrors.Wait(15000));
            Assert.StartsWith("out", loudErrors.Result.Output);
        }

        [Fact]
        public void InitLanguagesListsEachCompiledDictionaryAsItsCulture()
        {
            var resources = new MemoryStream();
            var writer = new ResourceWriter(resources);
            writer.AddResource("localization/languages/en-us.baml", new byte[0]);
            writer.AddResource("localization/languages/fr-fr.baml", new byte[0]);
            writer.Generate();

            XamlLocalization.InitLanguages(new ResourcesAssembly(resources.ToArray()));

            Assert.Equal(new[] { "en-US", "fr-FR" }, XamlLocalization.Languages.Select(c => c.Name).OrderBy(name => name));
        }

        /// <summary>
        /// An assembly that holds only the given compiled WPF resources.
        /// </summary>
        private class ResourcesAssembly : Assembly
        {
            private readonly byte[] resources;

            public ResourcesAssembly(byte[] resources) => this.resources = resources;

            public override AssemblyName GetName() => new AssemblyName("Dictionaries");

            public override Stream GetManifestResourceStream(string name) => name == "Dictionaries.g.resources" ? new MemoryStream(resources) : null;
        }
    }
}
