using System;
using System.Threading;
using Calmedor.Common.Logging;
using Calmedor.ComLib;
using ConnectionEvents;
using VpnContext;

namespace Connections2
{
    /// <summary>
    /// Base class for VPN connection types.
    /// </summary>
    internal abstract class VpnConnectionBase : IVpnConnection
    {
        private volatile ConnectionState _state;
        private EventHandler<ConnectionStateChanged> _stateChanged;
        private readonly ILogger _logger;
        private readonly IVpnEnvironment _conn;

        /// <summary>
        /// Gets the underlying VPN protocol.
        /// </summary>
        /// <value>The protocol.</value>        
        public abstract VpnProtocol Protocol { get; }

        /// <summary>No protocol of the first commit overrides it and nothing calls it.</summary>
        public virtual void SetEnabled(bool enabled)
        {
        }

        public abstract void Disconnect(bool silent);

        /// <summary>
        /// Registers a handler for changes of the VPN connection state of this instance.
        /// </summary>
        public void AddStateChangedHandler(EventHandler<ConnectionStateChanged> handler)
        {
            // Lock-free add: build the combined delegate from a snapshot and publish it only if no
            // other thread replaced the field meanwhile; otherwise retry with the newer value so
            // no concurrent registration is lost.
            EventHandler<ConnectionStateChanged> current = _stateChanged;
            EventHandler<ConnectionStateChanged> original;
            do
            {
                original = current;
                // Delegates are immutable, so Combine returns a new list; a null original yields
                // just the handler.
                var combined = (EventHandler<ConnectionStateChanged>)Delegate.Combine(original, handler);
                current = Interlocked.CompareExchange(ref _stateChanged, combined, original);
            } while (current != original);
        }

        /// <summary>
        /// Unregisters a handler for changes of the VPN connection state of this instance.
        /// </summary>
        public void RemoveStateChangedHandler(EventHandler<ConnectionStateChanged> handler)
        {
            EventHandler<ConnectionStateChanged> current = _stateChanged;
            EventHandler<ConnectionStateChanged> original;
            do
            {
                original = current;
                // Remove drops the last matching occurrence only; removing an unregistered handler
                // leaves the list unchanged, and removing the last one yields null.
                var remaining = (EventHandler<ConnectionStateChanged>)Delegate.Remove(original, handler);
                // Same compare-and-swap retry as registration, so concurrent add and remove calls
                // never overwrite each other.
                current = Interlocked.CompareExchange(ref _stateChanged, remaining, original);
            } while (current != original);
        }

        /// <summary>
        /// Gets the VPN connection state of the instance.
        /// </summary>
        /// <returns>The VPN connection state.</returns>
        protected ConnectionState GetState()
        {
            // The field is volatile, so a state written on another thread is seen without taking a lock.
            return _state;
        }

        protected void SetState(ConnectionState state)
        {
            _state = state;
        }

        /// <summary>Takes the state as the session's own and reports it to the listeners.</summary>
        protected void OnConnectionStateChanged(ConnectionStateChanged change)
        {
            SetState(change.State);
            _stateChanged?.Invoke(this, change);
        }

        protected ILogger GetLogger()
        {
            return _logger;
        }

        /// <summary>
        /// VpnConnection Ctor.
        /// </summary>
        /// <param name="logger">The ILogger object to use in current connection</param>
        /// <param name="conn">The active <see cref="IVpnEnvironment"/></param>
        protected VpnConnectionBase(ILogger logger, IVpnEnvironment conn)
        {
            _logger = logger;
            _conn = conn;
        }

        protected IVpnEnvironment Connection => _conn;

        /// <summary>
        /// Dispose vpn connection resource
        /// </summary>
        /// <param name="disposing">if explicit call to Dispose()</param>
        protected virtual void Dispose(bool disposing)
        {
            // Only log on an explicit Dispose call; no managed work is done from a finalizer path.
            if (!disposing) return;

            GetLogger().Debug("Disposing VPN connection");
        }

        public void Dispose()
        {
            Dispose(true);
            // Dispose(true) already did the cleanup, so finalization is suppressed for this
            // instance.
            GC.SuppressFinalize(this);
        }
    }
}
