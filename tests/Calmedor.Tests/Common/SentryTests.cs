using System;
using System.IO;
using System.Net;
using System.Threading;
using Calmedor.ComLib;
using Calmedor.Common.Sentry;
using Configuration;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Calmedor.Tests.Common
{
    public class SentryTests
    {
        [Fact]
        public void AnEventReachesTheStoreEndpointOfTheDsn()
        {
            var dsn = new Uri(GlobalConfig.Get("SentryDsn"));
            using (var listener = new HttpListener())
            {
                listener.Prefixes.Add($"http://{dsn.Host}:{dsn.Port}/");
                listener.Start();
                var text = "failed " + Guid.NewGuid();
                var message = new SentryMessage { Exception = new InvalidOperationException("boom"), Message = text, Level = LogLevel.Error };

                SentryLogger.Me.EnqueueSentryMessage(message);

                // Other events may arrive first; each gets an answer until ours comes.
                JObject body;
                HttpListenerContext context;
                do
                {
                    var next = listener.GetContextAsync();
                    Assert.True(next.Wait(10000));
                    context = next.Result;
                    using (var reader = new StreamReader(context.Request.InputStream))
                        body = JObject.Parse(reader.ReadToEnd());
                    var answer = System.Text.Encoding.UTF8.GetBytes("{\"id\":\"" + body["event_id"] + "\"}");
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
                while ((string)body["message"]["formatted"] != text);

                Assert.Equal("/api" + dsn.AbsolutePath + "/store/", context.Request.Url.AbsolutePath);
                Assert.Contains("sentry_key=" + dsn.UserInfo.Split(':')[0], context.Request.Headers["X-Sentry-Auth"]);
                Assert.Equal("error", (string)body["level"]);
                Assert.Equal("InvalidOperationException", (string)body["exception"]["values"][0]["type"]);
                for (var i = 0; i < 50 && message.EventId == null; i++)
                    Thread.Sleep(100);
                Assert.Equal((string)body["event_id"], message.EventId);
            }
        }
    }
}
