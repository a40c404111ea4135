/*
 * Holds the settings for one tunnel session as plain read-write properties, and declares three
 * exception types: one that carries a command-line parameter object and two that carry only a
 * message. Nothing is validated and no defaults are assigned, so references stay null and the
 * split-tunnel mode stays at its enum's zero value until they are set.
 */
using System;
using Calmedor.ComLib;

namespace Tunnel.Settings
{
    internal class TunnelSettings
    {
        private SoftEtherVpnConfiguration vpnConfiguration;
        private System.Net.NetworkCredential credentials;
        /// <summary>
        /// The setters store the caller's array itself rather than a copy, so later edits to that
        /// array show through these properties.
        /// </summary>
        private System.Net.IPAddress[] dnsServers;
        private System.Net.IPAddress[] dnsServersV6;
        private SplitTunnelMode splitTunnelMode;

        public SoftEtherVpnConfiguration VpnConfiguration
        {
            get => vpnConfiguration;
            set => vpnConfiguration = value;
        }

        public System.Net.NetworkCredential Credentials
        {
            get => credentials;
            set => credentials = value;
        }

        public System.Net.IPAddress[] DnsServers
        {
            get => dnsServers;
            set => dnsServers = value;
        }

        public System.Net.IPAddress[] DnsServersV6
        {
            get => dnsServersV6;
            set => dnsServersV6 = value;
        }

        public SplitTunnelMode SplitTunnelMode
        {
            get => splitTunnelMode;
            set => splitTunnelMode = value;
        }
    }
}

namespace CommandLine.Exceptions
{
    internal class CommandLineException : Exception
    {
        private readonly CommandLineParams parameters;

        /// <summary>
        /// The base constructor is called without a message, so Message is the framework's default
        /// text and the parameters are the only detail carried.
        /// </summary>
        public CommandLineException(CommandLineParams parameters)
        {
            this.parameters = parameters;
        }

        public CommandLineParams Parameters => parameters;
    }
}

namespace Errors.Messages
{
    internal class MessageException : Exception
    {
        public MessageException(string message)
        : base(message)
        {
        }
    }
}

namespace Runtime.Exceptions
{
    internal class RuntimeException : Exception
    {
        public RuntimeException(string message)
        : base(message)
        {
        }
    }
}
