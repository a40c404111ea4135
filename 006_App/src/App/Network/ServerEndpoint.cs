/*
 * Holds one server's host, address, label and last-seen time.
 */
using System;
using System.Net;

namespace App.Network
{
    internal class ServerEndpoint
    {
        public string Host { get; set; }

        public IPAddress IPAddress { get; set; }

        public string Label { get; set; }

        public DateTime LastSeen { get; set; }

        /// <summary>
        /// Joins the four values with newlines; a null IPAddress gives an empty line, and LastSeen
        /// uses the format returned by qoHncRmNvC(28878).
        /// </summary>
        public override string ToString() => this.Host + "\n" + this.IPAddress?.ToString() + "\n" + this.Label + "\n" + this.LastSeen.ToString(ResourceHost.ResourceStrings.qoHncRmNvC(28878));
    }
}
