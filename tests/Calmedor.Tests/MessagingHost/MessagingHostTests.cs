using System;
using System.Collections.Generic;
using System.IO;
using System.ServiceModel;
using System.Text;
using Calmedor.MessagingHost.Contracts;
using Configuration;
using MessagingHostLauncher;
using Newtonsoft.Json.Linq;
using Xunit;
using Program = MessagingHost.Program;

namespace Calmedor.Tests.MessagingHost
{
    public class MessagingHostTests
    {
        private class FakeService : IMessagingHostService
        {
            public readonly List<string> Calls = new List<string>();
            public string GetConnectionStatus() { Calls.Add("status"); return "connected"; }
            public User GetUser() => new User { Name = "ann" };
            public List<Server> GetServers() => new List<Server>();
            public void Disconnect() => Calls.Add("disconnect");
            public void Connect(int locationId) => Calls.Add("connect " + locationId);
        }

        private static List<JObject> Exchange(IMessagingHostService service, params string[] requests)
        {
            var input = new MemoryStream();
            foreach (var request in requests)
            {
                var bytes = Encoding.UTF8.GetBytes(request);
                input.Write(BitConverter.GetBytes(bytes.Length), 0, 4);
                input.Write(bytes, 0, bytes.Length);
            }
            input.Position = 0;
            var output = new MemoryStream();

            Program.Serve(input, output, () => service);

            var answers = new List<JObject>();
            var reader = new BinaryReader(new MemoryStream(output.ToArray()));
            while (reader.BaseStream.Position < reader.BaseStream.Length)
                answers.Add(JObject.Parse(Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadInt32()))));
            return answers;
        }

        [Fact]
        public void EachRequestReachesItsOperationAndIsAnsweredLengthPrefixed()
        {
            var service = new FakeService();

            var answers = Exchange(service, "{\"command\":\"Connect\",\"locationId\":7}", "{\"command\":\"GetConnectionStatus\"}", "{\"command\":\"GetUser\"}");

            Assert.Equal(new[] { "connect 7", "status" }, service.Calls);
            Assert.Equal("success", (string)answers[0]["status"]);
            Assert.Equal("connected", (string)answers[1]["message"]);
            Assert.Equal("ann", (string)answers[2]["Name"]);
        }

        [Fact]
        public void AMalformedRequestGetsAnErrorStatusAndTheLoopGoesOn()
        {
            var service = new FakeService();

            var answers = Exchange(service, "not json", "{\"command\":\"Format\"}", "{\"command\":\"Disconnect\"}");

            Assert.Equal("error", (string)answers[0]["status"]);
            Assert.Equal("error", (string)answers[1]["status"]);
            Assert.Contains("Format", (string)answers[1]["message"]);
            Assert.Equal("success", (string)answers[2]["status"]);
            Assert.Equal(new[] { "disconnect" }, service.Calls);
        }

        [Fact]
        public void AFaultedChannelMakesTheLauncherStartTheHostAndConnectAgain()
        {
            // No GUI runs here, so the launcher starts the host executable beside it: a script that notes its start.
            var folder = Path.GetDirectoryName(typeof(HostLauncher).Assembly.Location);
            var started = Path.Combine(folder, "host-started.txt");
            var host = Path.Combine(folder, GlobalConfig.Get("MessagingHostExecutablePath"));
            Assert.False(File.Exists(host), "xunit's shadow copy keeps the launcher apart from any real host executable");
            File.WriteAllText(host, "#!/bin/sh\necho \"$@\" > '" + started + "'\n");
            System.Diagnostics.Process.Start("chmod", "+x \"" + host + "\"").WaitForExit();
            File.Delete(started);
            var launcher = new HostLauncher();
            var faulted = new FakeCommunicationObject { State = CommunicationState.Faulted };
            faulted.Faulted += launcher.Connect;

            // Mono cannot make a named-pipe channel, so under Mono the new channel itself fails after the restart.
            var error = Record.Exception(() => faulted.Fault());

            Assert.True(error == null || error is InvalidOperationException);
            Assert.True(faulted.Closed);
            Assert.False(faulted.Hooked);
            Assert.Equal("enableFileLog", File.ReadAllText(started).Trim());
            File.Delete(host);
        }
    }
}
