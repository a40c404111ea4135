/*
 * Nested RavenClient subclass splits reporting into two steps: Build turns a SentryEvent into a
 * JsonPacket tagged with the client's project ID, and Serialize hands a built packet to the
 * inherited Send.
 */
using System;
using System.ServiceModel;
using ComLib;
using SharpRaven;
using SharpRaven.Data;

namespace Calmedor.Common
{
    public partial class SentryLogger : IDisposable
    {
        class CalmeDorRavenClient : RavenClient
        {
            /// <summary>
            /// Static, so one factory is shared by every client instance.
            /// </summary>
            private static readonly JsonPacketFactory PacketFactory = new JsonPacketFactory();

            public JsonPacket Build(SentryEvent evt)
            {
                if (evt == null)
                {
                    throw new ArgumentNullException(nameof(evt));
                }

                // The project ID is read from CurrentDsn each time Build runs.
                return PacketFactory.Create(CurrentDsn.ProjectID, evt);
            }

            public string Serialize(JsonPacket packet)
            {
                if (packet == null)
                {
                    throw new ArgumentNullException(nameof(packet));
                }

                // The packet goes through RavenClient.Send, and its string result is returned.
                return Send(packet);
            }
        }
    }
}
