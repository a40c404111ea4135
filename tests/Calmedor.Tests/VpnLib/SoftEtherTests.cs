using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Calmedor.VpnLib.Vpn.SoftEtherVpn;
using Vpn;
using Xunit;

namespace Calmedor.Tests.VpnLib
{
    // Tests that write a tool and start it run one at a time: a process started meanwhile elsewhere would
    // hold the tool file open and its start would fail.
    [Collection("Fake tools")]
    public class SoftEtherTests
    {
        // A stand-in for the vpncmd tool that speaks the client's line protocol: the ready line, then for
        // each command its echo and reply lines, closed by the success line or an error line. The markers are
        // the placeholders the hidden strings give here.
        private static string FakeVpnCmd(string dir)
        {
            string path = Path.Combine(dir, "vpncmd.sh");
            File.WriteAllText(path, string.Join("\n",
                "#!/bin/sh",
                "echo \"#22826" + dir + "#22880\"",
                "while read -r line; do",
                "  cmd=\"${line%%#782*}\"",
                "  if [ \"$cmd\" = \"#886\" ]; then exit 0; fi",
                "  echo \"#22888$cmd#22914\"",
                "  case \"$cmd\" in",
                "    \"#22534\") printf 'Account|acc\\nBroken|a|b\\nAccount|last\\n#23050\\n' ;;",
                "    \"#22588\") echo 'no such account'; echo '#22990 failed#231237#23152' ;;",
                "    *) echo '#23050' ;;",
                "  esac",
                "done", ""));
            Process.Start("chmod", "+x \"" + path + "\"").WaitForExit();
            return path;
        }

        [Fact]
        public void VpnCmdRepliesAreParsedUntilTheirEndLine()
        {
            string dir = TempDir.Create();
            using (var client = new VpnCommandClient(FakeVpnCmd(dir), dir))
            using (var exited = new ManualResetEventSlim())
            {
                client.Exited += (s, e) => exited.Set();
                client.Connect("password");
                Assert.True(client.IsConnected);

                var account = client.AccountGet("acc");
                Assert.Equal("last", account["Account"]);
                Assert.Single(account);

                Assert.Empty(client.AccountStatusGet("acc"));
                Assert.True(client.NicCreate("VPN").IsEncrypted());

                client.Disconnect();
                Assert.True(exited.Wait(TimeSpan.FromSeconds(10)));
            }
        }

        [Fact]
        public void UpdaterInstallsAPackageWhoseHashMatches()
        {
            string dir = TempDir.Create();
            string package = Path.Combine(dir, "package.bin");
            var raw = new MemoryStream();
            var data = Encoding.UTF8.GetBytes("new client");
            raw.Write(BitConverter.GetBytes(11), 0, 4);
            raw.Write(Encoding.Unicode.GetBytes("vpnsoft.exe"), 0, 22);
            raw.Write(BitConverter.GetBytes(data.Length), 0, 4);
            raw.Write(data, 0, data.Length);
            using (var fs = File.Create(package))
            using (var gz = new GZipStream(fs, CompressionMode.Compress))
                raw.WriteTo(gz);
            string hash;
            using (var sha = SHA256.Create())
                hash = BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(package))).Replace("-", "");

            var target = Path.Combine(dir, "bin");
            Directory.CreateDirectory(target);
            var updater = new SoftEtherVpnUpdater { TargetDirectory = target };
            using (var updated = new ManualResetEventSlim())
            {
                string version = null;
                updater.Updated += (s, v) => { version = v; updated.Set(); };

                updater.BeginUpdate(new Uri(package).AbsoluteUri, "00" + hash.Substring(2));
                SpinWait.SpinUntil(() => !updater.IsUpdateAvailable(), TimeSpan.FromSeconds(10));
                Assert.False(File.Exists(Path.Combine(target, "vpnsoft.exe")));

                updater.BeginUpdate(new Uri(package).AbsoluteUri, hash);

                Assert.True(updated.Wait(TimeSpan.FromSeconds(10)));
                Assert.Equal(hash, version);
                Assert.Equal("new client", File.ReadAllText(Path.Combine(target, "vpnsoft.exe")));
            }
        }
    }
}
