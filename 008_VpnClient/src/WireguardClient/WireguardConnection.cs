/*
 * Generates a fresh Curve25519 key pair and sends the public key to the VPN server API, which
 * returns the peer settings. Those settings are written as a DPAPI-protected config file, and a
 * helper process is launched on that file. A background task polls the helper over a named pipe
 * until the tunnel reports a connected state, registering the tunnel's network adapter along the
 * way. The shared flag m_started, set after launch and cleared when the process exits, stops the
 * polling and shutdown loops. The exit handler deletes the config file, calls the disconnect API
 * and raises the final state change.
 */
using Configuration;
using Connections2;
using RegistryTools;
using Calmedor.Common;
using Calmedor.ComLib;
using Calmedor.VpnLib.Vpn.Wireguard;
using NetworkAdapters;
using Protocols;
using Resources;
using SplitTunneling;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Tunneling;
using VpnClient2;

namespace WireguardClient
{
  internal class WireguardConnection : VpnConnectionBase
  {
    /// <summary>
    /// Native Curve25519 helpers. Both write into caller-supplied 32-byte arrays and take no
    /// lengths, so buffers must be exactly that size.
    /// </summary>
    [DllImport("curve25519.dll", EntryPoint = "curve25519_generate_public", CallingConvention = CallingConvention.Cdecl)]
    private static extern void curve25519_generate_public_dll(byte[] a_Pubkey, byte[] a_Privkey);
    [DllImport("curve25519.dll", EntryPoint = "curve25519_clamp_secret", CallingConvention = CallingConvention.Cdecl)]
    private static extern void curve25519_clamp_secret_dll(byte[] a_key);
    /// <summary>
    /// Reason recorded by stopDLL before shutdown. It stays null when the helper exits on its own,
    /// and the exit handler then reports ClosedExternally.
    /// </summary>
    private DisconnectReason? m_closeReason;
    /// <summary>
    /// True only between a successful process start and its Exited event. The pipe polling loops
    /// stop as soon as it turns false.
    /// </summary>
    private bool m_started = false;
    /// <summary>
    /// Holds the helper Process as object; shutdownTunnel casts it back to Process to kill it.
    /// </summary>
    private object m_proc;
    private static readonly string s_interfaceName = GlobalConfig.Get(StringResources.GetString(28320));
    /// <summary>
    /// The pipe name is the interface name with a resource prefix, so each configured interface
    /// name gets its own pipe.
    /// </summary>
    private static readonly string s_pipeName = StringResources.GetString(28356) + s_interfaceName;

    internal WireguardConnection(Calmedor.Common.Logging.ILogger logger, VpnContext.IVpnEnvironment connection)
      : base(logger, connection)
    {
    }

    public override VpnProtocol Protocol
    {
      get
      {
        return VpnProtocol.WireGuardDll;
      }
    }

    /// <summary>
    /// Returns right after launching the helper. The Connected or Disconnected outcome is reported
    /// later from the polling task or the Exited handler, not from this method.
    /// </summary>
    internal void StartConnection(SplitTunnelConfig splitTunnel)
    {
      // Captured by both the API call below and the later Exited handler's disconnect call. Each
      // of them overwrites it before raising it.
      ConnectionStateChanged StateChangeEvent;
      m_closeReason = null;
      m_started = false;
      SetState(ConnectionState.Connecting);

      var privateKey = new byte[32];
      var publicKey = new byte[32];
      using (var rngCsp = RandomNumberGenerator.Create())
      {
        rngCsp.GetBytes(privateKey);
      }
      // Clamping must come before deriving the public key so the public key matches the clamped
      // private key written to the config.
      curve25519_clamp_secret_dll(privateKey);
      curve25519_generate_public_dll(publicKey, privateKey);

      var privKeyBase64 = Convert.ToBase64String(privateKey);
      // The public key goes to the server under the name ServerId; the private key never leaves
      // this method except in the encrypted config file.
      string ServerId = Convert.ToBase64String(publicKey);

      GetLogger().Info(StringResources.GetString(28464) + ServerId);
      VpnServerApi.ConnectResponse connect = Connection.VpnApi.HandleAPI<VpnServerApi.ConnectResponse>(
        () => ((VpnServerApi)Connection.VpnApi).DoConnect(ServerId),
        StringResources.GetString(28538), out StateChangeEvent, null);

      // A null response means HandleAPI failed and filled StateChangeEvent with the state to
      // report, so no key file or process is created.
      if (connect == null)
      {
        OnConnectionStateChanged(StateChangeEvent);
        return;
      }

      GetLogger().Info(string.Format(StringResources.GetString(28570), connect.PublicKey, ((VpnServerApi)Connection.VpnApi).Port));

      // Integer division by 10^9 truncates, e.g. 25000000000 gives 25 and 999999999 gives 0.
      ulong time = connect.PersistentKeepalive / 1000000000;

      // The route list written to the config depends only on whether split tunneling is disabled.
      string tunnelRoutes = splitTunnel.TunnelMode == SplitTunnelMode.Disabled
        ? StringResources.GetString(28760)
        : StringResources.GetString(28686);

      var dnsList = new List<string>();
      // The given DNS addresses, IPv4 first and then IPv6, replace the server's DNS list;
      // the server list is used only when both yield nothing.
      if (splitTunnel.DnsAddresses != null)
      {
        foreach (IPAddress address in splitTunnel.DnsAddresses)
        {
          if (address != null)
            dnsList.Add(address.ToString());
        }
      }
      if (splitTunnel.DnsAddressesV6 != null)
      {
        foreach (IPAddress address in splitTunnel.DnsAddressesV6)
        {
          if (address != null)
            dnsList.Add(address.ToString());
        }
      }

      IPAddress endpointAddress;
      // Only an endpoint that parses as an IPv6 literal counts as IPv6. A hostname or any
      // unparsable value takes the IPv4 branch.
      bool isIPv6 = IPAddress.TryParse(connect.Endpoint.IP, out endpointAddress) && endpointAddress.AddressFamily == AddressFamily.InterNetworkV6;
      // The MTU is 1200 for an IPv6 endpoint and 1392 otherwise.
      int mtu = isIPv6 ? 1200 : 1392;

      string ConfigFilePath = Path.Combine(Path.GetTempPath(), s_interfaceName + StringResources.GetString(28794));
      GetLogger().Info(StringResources.GetString(28820) + ConfigFilePath);

      var wgQuickLines = new List<string> {
          StringResources.GetString(28866),
          StringResources.GetString(28892) + privKeyBase64,
          StringResources.GetString(28922) + string.Join(StringResources.GetString(28946), connect.AllowedIPs),
          StringResources.GetString(28952) + string.Join(StringResources.GetString(28946), dnsList.Count > 0 ? dnsList.ToArray() : connect.DNS)
        };
      wgQuickLines.Add(string.Format(StringResources.GetString(28968), mtu));
      wgQuickLines.Add(StringResources.GetString(28986));
      wgQuickLines.Add(StringResources.GetString(29002) + connect.PublicKey);
      wgQuickLines.Add(StringResources.GetString(29030) + connect.PresharedKey);
      wgQuickLines.Add(StringResources.GetString(29064) + tunnelRoutes);
      // The endpoint line uses a different format string per address family, so an IPv6 address
      // can be written in a different form from IPv4.
      wgQuickLines.Add(isIPv6
        ? string.Format(StringResources.GetString(29134), connect.Endpoint.IP, connect.Endpoint.Port)
        : string.Format(StringResources.GetString(29094), connect.Endpoint.IP, connect.Endpoint.Port));
      wgQuickLines.Add(string.Format(StringResources.GetString(29178), time));
      string wgQuickData = string.Join(StringResources.GetString(25858), wgQuickLines);

      try
      {
        // The text is encoded as UTF-16 and encrypted with machine scope, so the private key is
        // not stored as plain text and the helper must decrypt with the same scope.
        var protet = ProtectedData.Protect(Encoding.Unicode.GetBytes(wgQuickData), null, DataProtectionScope.LocalMachine);
        File.WriteAllBytes(ConfigFilePath, protet);
      }
      catch (Exception ex)
      {
        // If encryption or writing fails, Disconnected with Error is reported and no process is
        // started.
        OnConnectionStateChanged(new ConnectionStateChanged(ConnectionState.Disconnected)
        { DisconnectReason = DisconnectReason.Error, Message = StringResources.GetString(29232) + ex.Message });
        return;
      }

      GetLogger().Info(StringResources.GetString(29320));
      string AppDirectory = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
      // The suffix follows the operating system's bitness, not the current process's, so a 32-bit
      // client on 64-bit Windows still launches the 64-bit helper.
      string ArchitectureSuffix = Environment.Is64BitOperatingSystem ? StringResources.GetString(6362) : StringResources.GetString(6352);

      Process VpnProcess = new Process();
      VpnProcess.StartInfo.Environment.Add(StringResources.GetString(29360), StringResources.GetString(29380));
      VpnProcess.StartInfo.FileName = Path.Combine(AppDirectory, StringResources.GetString(29392) + ArchitectureSuffix + StringResources.GetString(18986));
      // The path is quoted so a temp directory containing spaces stays one argument.
      VpnProcess.StartInfo.Arguments = "\"" + ConfigFilePath + "\"";
      VpnProcess.StartInfo.CreateNoWindow = true;
      VpnProcess.StartInfo.UseShellExecute = false;
      VpnProcess.StartInfo.RedirectStandardOutput = true; // Redirect standard output
      VpnProcess.StartInfo.RedirectStandardError = true; // Redirect standard error
      VpnProcess.StartInfo.StandardOutputEncoding = Encoding.UTF8;
      VpnProcess.StartInfo.StandardErrorEncoding = Encoding.UTF8; // Set the encoding
      // Without this the Exited handler below would never run, and neither cleanup nor the final
      // state change would happen.
      VpnProcess.EnableRaisingEvents = true;

      VpnProcess.OutputDataReceived += VpnProcess_OutputDataReceived;
      // Standard error shares the same parser, so both streams are logged by level prefix.
      VpnProcess.ErrorDataReceived += VpnProcess_OutputDataReceived;
      VpnProcess.Exited += (p_Sender, p_Args) =>
      {
        m_started = false;
        // ExitCode is read before Dispose, because it cannot be read after the process object is
        // disposed.
        int exitCode = VpnProcess.ExitCode;
        VpnProcess.OutputDataReceived -= VpnProcess_OutputDataReceived;
        VpnProcess.ErrorDataReceived -= VpnProcess_OutputDataReceived;
        VpnProcess.Dispose();

        GetLogger().Debug(string.Format(StringResources.GetString(32490), exitCode));
        // The config file holds the private key, so it is removed on every exit. Deletion errors
        // are swallowed.
        Try.Catch(() => { File.Delete(ConfigFilePath); });

        // Exit code 5 alone is reported as AppIssue, with command-line parameters in Extra built
        // from the app directory and resource paths. No disconnect API call is made in that case.
        if (exitCode == 5)
        {
          string resourcesDir = Path.Combine(AppDirectory, StringResources.GetString(10328), StringResources.GetString(7230));
          string confArgs = Path.Combine(resourcesDir, StringResources.GetString(32550) + ArchitectureSuffix + StringResources.GetString(32568));
          string confException = Path.Combine(AppDirectory, StringResources.GetString(25096));
          OnConnectionStateChanged(new ConnectionStateChanged(ConnectionState.Disconnected)
          {
            DisconnectReason = DisconnectReason.AppIssue,
            Message = StringResources.GetString(32580),
            Extra = JsonHelper.SerializeToString(new CommandLineParams()
            {
              FileName = confException,
              Args = StringResources.GetString(22040) + confArgs + StringResources.GetString(22040),
              WorkingDirectory = resourcesDir
            })
          });
        }
        else
        {
          Task.Run(() =>
          {
            var api = (VpnServerApi)Connection.VpnApi;
            // The disconnect reason is whatever stopDLL recorded, or ClosedExternally if the
            // helper ended without a requested stop.
            api.HandleAPI<string>(api.DoDisconnect, StringResources.GetString(32644), out StateChangeEvent, m_closeReason ?? DisconnectReason.ClosedExternally);
            // A stale token clears AccessToken in the reported event.
            if (api.IsTokenStale)
              StateChangeEvent.AccessToken = string.Empty;
            OnConnectionStateChanged(StateChangeEvent);
          });
        }
      };

      VpnProcess.Start();

      VpnProcess.BeginOutputReadLine();
      VpnProcess.BeginErrorReadLine();
      // m_started is set only after both reads begin, which lets the polling task below start
      // looping.
      m_started = true;
      m_proc = VpnProcess;

      Task.Run(() =>
      {
        NetworkAdapter route = null;
        // Allows at most 25 polls, each followed by a 200 ms sleep, plus up to 1 s of pipe-connect
        // timeout per poll. That is roughly 5 to 30 seconds before giving up.
        int retry = 25;
        while (m_started && retry-- > 0)
        {
          Dictionary<string, List<string>> values = GetFromPipeServer(StringResources.GetString(32682));
          // The loop keeps polling until the reply has the status key with a value other than the
          // compared resource string. shutdownTunnel treats the same key equal to that string as
          // already stopped.
          if (values == null || !values.ContainsKey(StringResources.GetString(29558))
            || values[StringResources.GetString(29558)][0] != StringResources.GetString(29572))
          {
            Thread.Sleep(200);
            continue;
          }

          // The adapter is registered once. If construction throws, route stays null and the next
          // poll tries again.
          if (route == null)
          {
            if (!values.ContainsKey(StringResources.GetString(32696)))
            {
              shutdownTunnel();
              OnConnectionStateChanged(new ConnectionStateChanged(ConnectionState.Disconnected)
              { DisconnectReason = DisconnectReason.Error, Message = StringResources.GetString(32726) });
              return;
            }
            try
            {
              route = new NetworkAdapter(values[StringResources.GetString(32696)][0]);
              route.Refresh();
              Connection.NetworkAdapters.Add(route);
              // Started in the background with the adapter's GUID, so a slow launch does not delay
              // the connection polling.
              Task.Run(() => new OpenVpnLauncher(StringResources.GetString(10328)).StartProcessWithRetry(route.AdapterGuid(), LogSeverity.None, LogCategory.All));
            }
            catch (Exception ex)
            {
              GetLogger().Error(StringResources.GetString(32774) + ex.Message, null);
            }
          }

          // Connected is reported, and polling ends, only when this second key is present with a
          // value other than the compared string.
          if (values.ContainsKey(StringResources.GetString(32858))
            && values[StringResources.GetString(32858)][0] != StringResources.GetString(29572))
          {
            OnConnectionStateChanged(new ConnectionStateChanged(ConnectionState.Connected));
            return;
          }

          Thread.Sleep(200);
        }

        // The loop ran out of retries while the process was still running. The tunnel is shut down
        // and reported as closed externally. If the process has already exited, the Exited handler
        // reports instead.
        if (m_started)
        {
          shutdownTunnel();
          OnConnectionStateChanged(new ConnectionStateChanged(ConnectionState.Disconnected)
          { DisconnectReason = DisconnectReason.ClosedExternally, Message = StringResources.GetString(32908) });
        }
      });
    }

    protected override void Dispose(bool p_bDisposing)
    {
      // Base disposal runs first, then the disconnect. Disconnect errors are swallowed so the
      // registry scan for the interface name still runs.
      base.Dispose(p_bDisposing);

      if (p_bDisposing)
      {
        Try.Catch(() => { Disconnect(false); });
        DnsLookup.ScanRegistryViews(s_interfaceName);
      }
    }

    public override void Disconnect(bool p_IsExternalCall)
    {
      if (GetState() == ConnectionState.Disconnected)
        return;

      // An internal call (p_IsExternalCall false) also raises Disconnecting before shutdown
      // begins.
      stopDLL(DisconnectReason.UserRequested, !p_IsExternalCall);
      // While the helper is running, the Exited handler raises the final Disconnected event, so it
      // is not raised here too.
      if (m_started)
        return;

      OnConnectionStateChanged(new ConnectionStateChanged(ConnectionState.Disconnected) { DisconnectReason = DisconnectReason.UserRequested });
    }

    /// <summary>
    /// Shutdown runs on a worker thread, so callers return at once; m_closeReason is set first so
    /// the exit handler can read it.
    /// </summary>
    private void stopDLL(DisconnectReason reason, bool api = false)
    {
      GetLogger().Debug(string.Format(StringResources.GetString(29416), reason));
      m_closeReason = reason;
      if (api)
        OnConnectionStateChanged(new ConnectionStateChanged(ConnectionState.Disconnecting));
      Task.Run(() => shutdownTunnel());
    }

    private void shutdownTunnel()
    {
      GetLogger().Debug(StringResources.GetString(29488));
      // The stop command is sent up to 5 times, 200 ms apart. If the helper never reports the
      // stopped value, the process is killed, with kill errors ignored.
      int retry = 5;
      while (m_started && retry-- > 0)
      {
        Dictionary<string, List<string>> values = GetFromPipeServer(StringResources.GetString(29544));
        if (values != null && values.ContainsKey(StringResources.GetString(29558))
          && values[StringResources.GetString(29558)][0] == StringResources.GetString(29572))
          return;
        Thread.Sleep(200);
      }
      Try.Catch(() =>
      {
        ((Process)m_proc).Kill();
      });
    }

    private void VpnProcess_OutputDataReceived(object sender, DataReceivedEventArgs e)
    {
      if (e.Data == null)
        return;

      // The line is split at the first colon only. Text without a colon, or with nothing on one
      // side, is logged whole at Debug.
      string[] split = e.Data.Split(new[] { ':' }, 2, StringSplitOptions.RemoveEmptyEntries);
      if (split.Length != 2)
      {
        GetLogger().Debug(e.Data);
        return;
      }

      // Everything after the colon loses its first 21 characters before logging. An unknown level
      // logs the raw line instead.
      string message = split[1].Substring(21);
      string level = split[0];
      if (level == StringResources.GetString(29578))
        GetLogger().Debug(message);
      else if (level == StringResources.GetString(29380))
        GetLogger().Info(message);
      else if (level == StringResources.GetString(29592))
        GetLogger().Error(message, null);
      else
        GetLogger().Debug(e.Data);
    }

    /// <summary>
    /// Sends one command per connection and reads key=value lines until the server closes the pipe.
    /// Returns null only when the connection cannot be made within 1 s.
    /// </summary>
    private static Dictionary<string, List<string>> GetFromPipeServer(string command)
    {
      var message = new Dictionary<string, List<string>>();

      using (NamedPipeClientStream client = new NamedPipeClientStream(StringResources.GetString(14532), s_pipeName, PipeDirection.InOut, PipeOptions.None))
      {
        try
        {
          client.Connect(1000);
        }
        catch (IOException)
        {
          return null;
        }
        catch (TimeoutException)
        {
          return null;
        }

        // Both writer and reader leave the pipe open, so the reply can be read after the writer is
        // disposed.
        using (StreamWriter sw = new StreamWriter(client, Encoding.ASCII, 1024, true))
        {
          sw.AutoFlush = true;
          sw.Write(command + StringResources.GetString(25858));
        }
        using (StreamReader sr = new StreamReader(client, Encoding.ASCII, false, 1024, true))
        {
          string line;
          while ((line = sr.ReadLine()) != null)
          {
            string[] split = line.Split(new[] { '=' }, 2, StringSplitOptions.RemoveEmptyEntries);

            // Because empty entries are removed, "k=" and "=v" both leave one part and are skipped
            // like lines without '='. For example, "a=1" and "a=2" give a → [1, 2].
            if (split.Length < 2) continue;

            List<string> items;
            if (!message.TryGetValue(split[0], out items))
            {
              message.Add(split[0], items = new List<string>());
            }
            // Lines with no '=' are skipped above; repeated keys accumulate their values in order.
            items.Add(split[1]);
          }
        }
      }

      return message;
    }
  }
}
