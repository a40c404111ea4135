using System;
using System.IO;
using System.Text;
using Calmedor.MessagingHost.Contracts;
using MessageModels;
using MessagingHostLauncher;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using StatusMessaging;

namespace MessagingHost
{
    /// <summary>
    /// Started by the browser for its extension: reads native-messaging requests from standard input and writes
    /// one answer each to standard output, both as a 4-byte little-endian length followed by UTF-8 JSON.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            var launcher = new HostLauncher();
            Serve(Console.OpenStandardInput(), Console.OpenStandardOutput(), () => launcher.GetChannel()?.Service);
        }

        /// <summary>
        /// Answers requests until the browser closes the input.
        /// </summary>
        internal static void Serve(Stream input, Stream output, Func<IMessagingHostService> channel)
        {
            string request;
            while ((request = ReadMessage(input)) != null)
            {
                var answer = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Answer(request, channel)));
                output.Write(BitConverter.GetBytes(answer.Length), 0, 4);
                output.Write(answer, 0, answer.Length);
                output.Flush();
            }
        }

        /// <summary>
        /// A request is {"command": one of the five operations, "locationId": n for Connect}. Any failure
        /// becomes an error StatusMessage with its text.
        /// </summary>
        internal static object Answer(string request, Func<IMessagingHostService> channel)
        {
            try
            {
                var json = JObject.Parse(request);
                var service = channel() ?? throw new InvalidOperationException("The VPN client cannot be reached.");
                switch ((string)json["command"])
                {
                    case nameof(IMessagingHostService.GetConnectionStatus):
                        return new ResponseMessage { Message = service.GetConnectionStatus() };
                    case nameof(IMessagingHostService.GetUser):
                        return service.GetUser();
                    case nameof(IMessagingHostService.GetServers):
                        return service.GetServers();
                    case nameof(IMessagingHostService.Connect):
                        service.Connect((int)json["locationId"]);
                        return new StatusMessage { Status = ResultStatus.Success };
                    case nameof(IMessagingHostService.Disconnect):
                        service.Disconnect();
                        return new StatusMessage { Status = ResultStatus.Success };
                    default:
                        throw new NotSupportedException("Unknown command " + json["command"]);
                }
            }
            catch (Exception e)
            {
                return new StatusMessage { Message = e.Message };
            }
        }

        /// <summary>
        /// Returns null at the end of the input.
        /// </summary>
        private static string ReadMessage(Stream input)
        {
            var length = ReadExactly(input, 4);
            if (length == null)
                return null;
            var body = ReadExactly(input, BitConverter.ToInt32(length, 0));
            return body == null ? null : Encoding.UTF8.GetString(body);
        }

        private static byte[] ReadExactly(Stream input, int count)
        {
            var buffer = new byte[count];
            for (int offset = 0, read; offset < count; offset += read)
            {
                read = input.Read(buffer, offset, count - offset);
                if (read <= 0)
                    return null;
            }
            return buffer;
        }
    }
}
