/*
 * Holds one TCP connection for a line-based text exchange, opened in the constructor and closed by
 * Dispose. Requests go out as ASCII, and responses are read by polling the socket. While reading,
 * Telnet option negotiation from the server is answered on the same stream.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace RelayClient
{
    internal class RelayConnection : IDisposable
    {
        private readonly TcpClient client;

        public RelayConnection(IPAddress address, int port)
        {
            this.client = new TcpClient(address.ToString(), port);
        }

        public bool SendRequest(string request)
        {
            return this.Write(request + "\r\n");
        }

        private bool Write(string text)
        {
            if (!this.client.Connected)
                return false;

            // The CRLF added by SendRequest becomes a bare LF here. Encoding.ASCII turns
            // characters outside ASCII into '?'.
            byte[] buffer = Encoding.ASCII.GetBytes(text.Replace("\r\n", "\n"));
            this.client.GetStream().Write(buffer, 0, buffer.Length);
            return true;
        }

        public string ReadResponse()
        {
            if (!this.client.Connected)
                return null;

            StringBuilder response = new StringBuilder();
            // A response counts as finished once no bytes are waiting after a 100 ms pause. With
            // nothing buffered, this returns an empty string.
            do
            {
                this.ReadAvailable(response);
                Thread.Sleep(100);
            }
            while (this.client.Available > 0);

            return response.ToString();
        }

        public bool IsConnected
        {
            get { return this.client.Connected; }
        }

        private void ReadAvailable(StringBuilder output)
        {
            NetworkStream stream = this.client.GetStream();
            while (this.client.Available > 0)
            {
                int input = stream.ReadByte();
                if (input == -1)
                    continue;

                if (input != 255)
                {
                    // Each data byte becomes the char with the same code, so 128–255 map to
                    // Latin-1.
                    output.Append((char)input);
                    continue;
                }

                int verb = stream.ReadByte();
                if (verb == -1)
                    continue;

                // The server's 255, verb, option gets a three-byte reply. Option 3 is accepted and
                // any other option is refused. For example, 255 253 24 is answered with 255 252
                // 24.
                if (verb >= 251 && verb <= 254)
                {
                    int option = stream.ReadByte();
                    if (option == -1)
                        continue;

                    stream.WriteByte(255);
                    if (option == 3)
                        stream.WriteByte(verb == 253 ? (byte)251 : (byte)253);
                    else
                        stream.WriteByte(verb == 253 ? (byte)252 : (byte)254);
                    stream.WriteByte((byte)option);
                }
                else if (verb == 255)
                {
                    // A doubled 255 is one literal 255 data byte. Other verbs are dropped.
                    output.Append((char)verb);
                }
            }
        }

        public void Dispose()
        {
            TcpClient current = this.client;
            if (current != null)
                current.Dispose();
        }
    }
}
