using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using DriverInstall;
using InstallErrors;
using OpenVpnClient;
using RelayClient;
using Xunit;

namespace Calmedor.Tests.VpnLib
{
    [Collection("Fake tools")]
    public class OpenVpnTests
    {
        [Fact]
        public void VersionNumberIsTheFieldAfterItsPrefix()
        {
            // "#22880" is the placeholder the hidden prefix gives here.
            Assert.Equal(7, OpenVpnConnection.ParseVersionNumber("OpenVPN 2.5.9 #228807 x86_64"));
            Assert.Null(OpenVpnConnection.ParseVersionNumber("OpenVPN 2.5.9 x86_64"));
        }

        [Fact]
        public void DriverInstallerDrainsAToolThatFillsBothPipes()
        {
            string dir = TempDir.Create();
            string tool = Path.Combine(dir, "tapinstall.exe");
            File.WriteAllText(tool, "#!/bin/sh\nhead -c 300000 /dev/zero | tr '\\0' e 1>&2\nhead -c 300000 /dev/zero | tr '\\0' o\nexit 1\n");
            Process.Start("chmod", "+x \"" + tool + "\"").WaitForExit();
            var run = Task.Run(() => Assert.Throws<InstallerException>(() => new NetworkDriverInstaller(dir, dir).Execute()));
            Assert.True(run.Wait(15000));
        }

        [Fact]
        public void ManagementChannelSendsLinesAndAnswersTelnetOptions()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            using (var relay = new RelayConnection(IPAddress.Loopback, port))
            using (var server = listener.AcceptTcpClient())
            {
                var stream = server.GetStream();
                Assert.True(relay.SendRequest("state"));
                var buffer = new byte[6];
                int read = 0;
                while (read < buffer.Length)
                    read += stream.Read(buffer, read, buffer.Length - read);
                Assert.Equal("state\n", Encoding.ASCII.GetString(buffer));

                // IAC DO SUPPRESS-GO-AHEAD and IAC DO ECHO around the text.
                var reply = new byte[] { 255, 253, 3, (byte)'o', (byte)'k', 255, 253, 1 };
                stream.Write(reply, 0, reply.Length);
                Thread.Sleep(200);
                Assert.Equal("ok", relay.ReadResponse());

                var answers = new byte[6];
                read = 0;
                while (read < answers.Length)
                    read += stream.Read(answers, read, answers.Length - read);
                Assert.Equal(new byte[] { 255, 251, 3, 255, 252, 1 }, answers);
            }
            listener.Stop();
        }
    }
}
