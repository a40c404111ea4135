using System;
using System.ServiceModel;
using Calmedor.Common.Logging;
using Calmedor.Common.Rpc;

namespace Lifecycle
{
    abstract class DisposableService : IDisposable
    {
        private readonly string contextName;
        private readonly ILogger logger;

        protected DisposableService(string contextName)
        {
            this.contextName = contextName;
            logger = LoggerFactory.Get(contextName);
        }

        protected ILogger GetLogger()
        {
            return logger;
        }

        /// <summary>
        /// Only logs on explicit disposal; there is no unmanaged state for a finalizer path.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                GetLogger().Debug(@"Context: " + contextName + @" disposed");
            }
        }

        public void Dispose()
        {
            Dispose(true);
            // Nothing is left for a finalizer once Dispose has run.
            GC.SuppressFinalize(this);
        }
    }
}
