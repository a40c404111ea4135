// Stand-in for the SharpRaven Sentry client (not served by any registry here), written from the calls in
// Calmedor.Common/Sentry: it builds the event JSON and POSTs it to the store endpoint the DSN names.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;
using SharpRaven.Data;
using SharpRaven.Data.Context;

namespace SharpRaven
{
    /// <summary>
    /// A DSN such as "https://public:secret@host:port/path/42": keys from the user part, the project id from
    /// the last path segment.
    /// </summary>
    public class Dsn
    {
        public Dsn(string dsn)
        {
            var uri = new Uri(dsn);
            var keys = uri.UserInfo.Split(':');
            PublicKey = keys[0];
            SecretKey = keys.Length > 1 ? keys[1] : null;
            var path = uri.AbsolutePath.TrimEnd('/');
            var slash = path.LastIndexOf('/');
            ProjectID = path.Substring(slash + 1);
            SentryUri = new Uri(uri.GetLeftPart(UriPartial.Authority) + path.Substring(0, slash) + "/api/" + ProjectID + "/store/");
        }

        public string ProjectID { get; }

        public string PublicKey { get; }

        public string SecretKey { get; }

        public Uri SentryUri { get; }
    }

    public class RavenClient
    {
        public RavenClient(string dsn)
        {
            CurrentDsn = new Dsn(dsn);
        }

        public Dsn CurrentDsn { get; }

        public string Release { get; set; }

        public Func<Requester, Requester> BeforeSend { get; set; }

        /// <summary>
        /// Returns the event id the server gave, or null when the send failed.
        /// </summary>
        protected virtual string Send(JsonPacket packet)
        {
            try
            {
                return new Requester(packet, this).Request();
            }
            catch (Exception)
            {
                return null;
            }
        }
    }

    public class Requester
    {
        private readonly RavenClient client;

        public Requester(JsonPacket packet, RavenClient client)
        {
            this.client = client;
            Packet = packet;
            if (packet.Release == null)
                packet.Release = client.Release;
        }

        public JsonPacket Packet { get; }

        /// <summary>
        /// Posts the packet; a refused request throws WebException. Returns the id from the server's answer.
        /// </summary>
        public string Request()
        {
            var dsn = client.CurrentDsn;
            var request = (HttpWebRequest)WebRequest.Create(dsn.SentryUri);
            request.Method = "POST";
            request.ContentType = "application/json";
            request.Timeout = 15000;
            request.Headers["X-Sentry-Auth"] = "Sentry sentry_version=7, sentry_client=SharpRaven/2.4, sentry_timestamp="
                + DateTimeOffset.UtcNow.ToUnixTimeSeconds() + ", sentry_key=" + dsn.PublicKey
                + (dsn.SecretKey == null ? "" : ", sentry_secret=" + dsn.SecretKey);
            var body = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(Packet));
            using (var stream = request.GetRequestStream())
                stream.Write(body, 0, body.Length);
            using (var response = request.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream()))
                return (string)JObject.Parse(reader.ReadToEnd())["id"];
        }
    }
}

namespace SharpRaven.Data
{
    [JsonConverter(typeof(StringEnumConverter), true)]
    public enum ErrorLevel
    {
        Error,
        Warning,
        Info,
        Debug
    }

    /// <summary>
    /// The event's message; "formatted" is the field a Sentry server shows.
    /// </summary>
    public class SentryMessage
    {
        public SentryMessage(string message)
        {
            Message = message;
        }

        public string Message { get; }

        [JsonProperty("formatted")]
        public string Formatted => Message;

        public static implicit operator SentryMessage(string message) => message == null ? null : new SentryMessage(message);

        public override string ToString() => Message;
    }

    public class SentryEvent
    {
        public SentryEvent(Exception exception)
        {
            Exception = exception;
            Message = exception?.Message;
        }

        public SentryEvent(SentryMessage message)
        {
            Message = message;
        }

        public Exception Exception { get; }

        public SentryMessage Message { get; set; }

        public ErrorLevel Level { get; set; } = ErrorLevel.Error;

        public IList<string> Fingerprint { get; } = new List<string>();

        public object Extra { get; set; }

        public Contexts Contexts { get; } = new Contexts();
    }

    /// <summary>
    /// The event as the server receives it.
    /// </summary>
    public class JsonPacket
    {
        [JsonProperty("event_id")]
        public string EventID { get; set; }

        [JsonProperty("project")]
        public string Project { get; set; }

        [JsonProperty("timestamp")]
        public DateTime TimeStamp { get; set; }

        [JsonProperty("platform")]
        public string Platform { get; set; } = "csharp";

        [JsonProperty("level")]
        public ErrorLevel Level { get; set; }

        [JsonProperty("release")]
        public string Release { get; set; }

        [JsonProperty("message")]
        public SentryMessage Message { get; set; }

        [JsonProperty("exception", NullValueHandling = NullValueHandling.Ignore)]
        public JObject Exception { get; set; }

        [JsonProperty("extra", NullValueHandling = NullValueHandling.Ignore)]
        public object Extra { get; set; }

        [JsonProperty("fingerprint", NullValueHandling = NullValueHandling.Ignore)]
        public List<string> Fingerprint { get; set; }

        [JsonProperty("contexts")]
        public Contexts Contexts { get; set; }
    }

    public class JsonPacketFactory
    {
        public JsonPacket Create(string project, SentryEvent @event)
        {
            return new JsonPacket
            {
                EventID = Guid.NewGuid().ToString("N"),
                Project = project,
                TimeStamp = DateTime.UtcNow,
                Level = @event.Level,
                Message = @event.Message,
                Exception = @event.Exception == null ? null : new JObject(new JProperty("values", Values(@event.Exception))),
                Extra = @event.Extra,
                Fingerprint = @event.Fingerprint.Count == 0 ? null : new List<string>(@event.Fingerprint),
                Contexts = @event.Contexts
            };
        }

        /// <summary>
        /// One entry per exception of the chain, innermost first, as the server expects.
        /// </summary>
        private static JArray Values(Exception exception)
        {
            var values = new JArray();
            for (var e = exception; e != null; e = e.InnerException)
            {
                var frames = new JArray();
                var trace = new StackTrace(e, true).GetFrames() ?? new StackFrame[0];
                for (var i = trace.Length - 1; i >= 0; i--)
                {
                    var method = trace[i].GetMethod();
                    frames.Add(new JObject(
                        new JProperty("function", method?.Name),
                        new JProperty("module", method?.DeclaringType?.FullName),
                        new JProperty("filename", trace[i].GetFileName()),
                        new JProperty("lineno", trace[i].GetFileLineNumber())));
                }
                values.Insert(0, new JObject(
                    new JProperty("type", e.GetType().Name),
                    new JProperty("value", e.Message),
                    new JProperty("module", e.GetType().Namespace),
                    new JProperty("stacktrace", new JObject(new JProperty("frames", frames)))));
            }
            return values;
        }
    }
}

namespace SharpRaven.Data.Context
{
    public class Contexts
    {
        [JsonProperty("device")]
        public Device Device { get; set; } = new Device();

        [JsonProperty("app")]
        public App App { get; set; } = new App();

        [JsonProperty("os")]
        public OperatingSystem OperatingSystem { get; set; } = new OperatingSystem();

        [JsonProperty("runtime")]
        public Runtime Runtime { get; set; } = new Runtime();
    }

    /// <summary>The running program's version.</summary>
    public class App
    {
        [JsonProperty("app_version")]
        public string Version { get; set; } = System.Reflection.Assembly.GetEntryAssembly()?.GetName().Version?.ToString();
    }

    /// <summary>The operating system the program runs on.</summary>
    public class OperatingSystem
    {
        [JsonProperty("raw_description")]
        public string RawDescription { get; set; } = System.Environment.OSVersion.VersionString;
    }

    /// <summary>The .NET runtime the program runs on.</summary>
    public class Runtime
    {
        [JsonProperty("raw_description")]
        public string RawDescription { get; set; } = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription;
    }

    public class Device
    {
        [JsonProperty("arch")]
        public string Architecture { get; set; }
    }
}
