using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.ServiceModel.Channels;
using Calmedor.ComLib;

namespace Calmedor.Tests.Service
{
    /// <summary>
    /// The client end a service sees through OperationContext: under Mono, GetCallbackChannel hands back the
    /// context's channel, so this one records what the service calls back.
    /// </summary>
    internal sealed class FakeChannel : FakeCommunicationObject, IContextChannel, ILogCallback, IConnectionCallback
    {
        public readonly BlockingCollection<LogEntry> Logged = new BlockingCollection<LogEntry>();
        public readonly BlockingCollection<ConnectionStateChanged> States = new BlockingCollection<ConnectionStateChanged>();

        public static FakeChannel Enter()
        {
            var channel = new FakeChannel();
            OperationContext.Current = new OperationContext(channel);
            return channel;
        }

        public void MessagesLogged(LogEntry[] messages) { foreach (var m in messages) Logged.Add(m); }
        public void ConnectionStateChanged(ConnectionStateChanged state) => States.Add(state);
        public void SoftEtherVpnUpdated(string hash) { }
        public void NetworkDisabled() { }
        public void TrafficUpdate(TrafficInfo info) { }
        public void OnHideFirewallException() { }
        public void OnNetworkChange(NetworkChangeInfo info) { }
        public IPAddress[] ApiResolve(string hostname, AddressFamily family) => new IPAddress[0];

        public bool AllowOutputBatching { get; set; }
        public EndpointAddress LocalAddress => null;
        public EndpointAddress RemoteAddress => null;
        public TimeSpan OperationTimeout { get; set; }
        public string SessionId => "test";
        public IInputSession InputSession => null;
        public IOutputSession OutputSession => null;
        public IExtensionCollection<IContextChannel> Extensions => null;
        public T GetProperty<T>() where T : class => null;
    }
}
