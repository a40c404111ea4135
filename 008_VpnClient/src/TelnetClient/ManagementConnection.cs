/*
 * Talks to a management port over TCP using a minimal Telnet layer. SendLine and Write turn each
 * "\n" into CRLF and send ASCII bytes. ReadResponse collects incoming text by calling ParseTelnet,
 * which strips Telnet commands and answers option negotiation on the same stream. Suppress Go
 * Ahead is the only option accepted. All other options are declined.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace TelnetClient
{
	internal class ManagementConnection : IDisposable
	{
		private const int Iac = 255;

		private const int Will = 251;

		private const int Wont = 252;

		private const int Do = 253;

		private const int Dont = 254;

		private const int SuppressGoAhead = 3;

		private readonly TcpClient client;

		public ManagementConnection(IPAddress address, int port)
		{
			client = new TcpClient(address.ToString(), port);
		}

		public bool SendLine(string line)
		{
			// SendLine adds "\n", which Write then turns into "\r\n".
			string text = line + "\n";
			return Write(text);
		}

		private bool Write(string text)
		{
			if (!client.Connected)
			{
				return false;
			}
			byte[] array = Encoding.ASCII.GetBytes(text.Replace("\n", "\r\n"));
			client.GetStream().Write(array, 0, array.Length);
			return true;
		}

		public string ReadResponse()
		{
			if (!client.Connected)
			{
				return null;
			}
			StringBuilder stringBuilder = new StringBuilder();
			// Sleeping 100 ms and checking Available again means reading stops only after a 100 ms
			// pause with no new data. If nothing is waiting, the result is an empty string.
			do
			{
				ParseTelnet(stringBuilder);
				Thread.Sleep(100);
			}
			while (client.Available > 0);
			return stringBuilder.ToString();
		}

		public bool IsConnected
		{
			get { return client.Connected; }
		}

		private void ParseTelnet(StringBuilder output)
		{
			while (client.Available > 0)
			{
				int input = client.GetStream().ReadByte();
				if (input == -1)
				{
					continue;
				}
				if (input != Iac)
				{
					output.Append((char)input);
					continue;
				}
				int verb = client.GetStream().ReadByte();
				if (verb == -1)
				{
					continue;
				}
				// The option is accepted for Suppress Go Ahead and refused for everything else.
				// For example, IAC DO 3 gets the reply IAC WILL 3, and IAC WILL 1 gets IAC DONT 1.
				if (verb >= Will && verb <= Dont)
				{
					int option = client.GetStream().ReadByte();
					if (option == -1)
					{
						continue;
					}
					client.GetStream().WriteByte(Iac);
					if (option == SuppressGoAhead)
					{
						client.GetStream().WriteByte(verb == Do ? (byte)Will : (byte)Do);
					}
					else
					{
						client.GetStream().WriteByte(verb == Do ? (byte)Wont : (byte)Dont);
					}
					client.GetStream().WriteByte((byte)option);
				}
				else if (verb == Iac)
				{
					output.Append(verb);
				}
			}
		}

		public void Dispose()
		{
			if (client != null)
			{
				client.Dispose();
			}
		}
	}
}
