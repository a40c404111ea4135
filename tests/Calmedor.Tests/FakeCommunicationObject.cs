using System;
using System.ServiceModel;

namespace Calmedor.Tests
{
    /// <summary>
    /// A WCF channel's open/close surface: it opens at once, notes a close or an abort, and raises Faulted
    /// on Fault().
    /// </summary>
    internal class FakeCommunicationObject : ICommunicationObject
    {
        public bool Closed;
        public CommunicationState State { get; set; } = CommunicationState.Opened;
        public event EventHandler Faulted;
        public bool Hooked => Faulted != null;
        public void Fault() => Faulted?.Invoke(this, EventArgs.Empty);
        public void Abort() => Closed = true;
        public void Close() => Closed = true;
        public void Close(TimeSpan timeout) => Close();
        public void Open() { }
        public void Open(TimeSpan timeout) { }
        public IAsyncResult BeginClose(AsyncCallback callback, object state) => throw new NotSupportedException();
        public IAsyncResult BeginClose(TimeSpan timeout, AsyncCallback callback, object state) => throw new NotSupportedException();
        public IAsyncResult BeginOpen(AsyncCallback callback, object state) => throw new NotSupportedException();
        public IAsyncResult BeginOpen(TimeSpan timeout, AsyncCallback callback, object state) => throw new NotSupportedException();
        public void EndClose(IAsyncResult result) { }
        public void EndOpen(IAsyncResult result) { }
        event EventHandler ICommunicationObject.Closed { add { } remove { } }
        public event EventHandler Closing { add { } remove { } }
        public event EventHandler Opened { add { } remove { } }
        public event EventHandler Opening { add { } remove { } }
    }
}
