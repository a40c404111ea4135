using System.IO;
using System.Runtime.Serialization;
using Calmedor.ComLib;
using Xunit;

namespace Calmedor.Tests.ComLib
{
    public class DataContractTests
    {
        [Fact]
        public void StateChangeCrossesTheServiceBoundaryUnderEitherName()
        {
            var sent = new ConnectionStateChanged(ConnectionState.DISCONNECTING) { ForceMode = ConnectionStateForceMode.Down, DisconnectReason = DisconnectReason.UserRequested };
            var serializer = new DataContractSerializer(typeof(ConnectionStateChanged));
            var stream = new MemoryStream();
            serializer.WriteObject(stream, sent);
            stream.Position = 0;

            var received = (ConnectionStateChanged)serializer.ReadObject(stream);

            Assert.Equal(ConnectionState.Disconnecting, received.State);
            Assert.Equal(ConnectionStateForceMode.Server, received.ForceMode);
            Assert.Equal(DisconnectReason.User, received.DisconnectReason);
            Assert.True(VpnProtocol.IKEv2.IsRasProtocol());
        }
    }
}
