/*
 * Caches one ServiceContext per caller in a process-wide dictionary, keyed by the WCF caller's
 * Windows identity name when one exists and by the given id otherwise. GetOrCreateContext looks up
 * that key and, on a miss, builds a context through ContextFactory and stores it, all under a lock
 * on the dictionary.
 */
using Calmedor.Common.Logging;
using Calmedor.VpnLib;
using System;
using System.Collections.Generic;
using System.ServiceModel;

namespace ServiceContextCache {
    internal abstract class ServiceContextRegistry {
        private static readonly ILogger s_logger;
        private static readonly IDictionary<string, ServiceContext> s_Store;

        private static Func<ServiceContext> s_ContextProvider;

        /// <summary>
        /// Must be assigned before the first miss in GetOrCreateContext, which invokes it directly.
        /// </summary>
        public static Func<ServiceContext> ContextFactory {
            get { return s_ContextProvider; }
            set { s_ContextProvider = value; }
        }

        static ServiceContextRegistry() {
            s_logger = LoggerFactory.Get(typeof(ServiceContextRegistry).ToString());
            s_Store = new Dictionary<string, ServiceContext>();
        }

        private static ServiceContext GetOrDefault(string id) {
            ServiceContext context;
            // GetOrCreateContext calls this while already holding the same lock, which works
            // because C# locks are reentrant on one thread.
            lock (s_Store)
                return s_Store.TryGetValue(GetUser(id), out context) ? context : null;
        }

        public static ServiceContext GetOrCreateContext(string id, out bool created) {
            created = false;
            lock (s_Store) {
                var context = GetOrDefault(id);

                if (context == null) {
                    s_logger.Debug($"new context for {id}");
                    created = true;
                    // The factory runs inside the lock, so two concurrent first calls for one key
                    // cannot create two contexts.
                    context = ContextFactory();
                    s_Store[GetUser(id)] = context;
                }

                return context;
            }
        }

        public static ServiceContext FindAnyContext() {
            lock (s_Store) {
                // Returns whichever entry Dictionary enumerates first, an unspecified order, or
                // null when the store is empty.
                foreach (var context in s_Store) {
                    return context.Value;
                }
            }
            return null;
        }

        private static string GetUser(string defaultValue) {
            string name = null;
            var context = OperationContext.Current;
            if (context != null) {
                var securityContext = context.ServiceSecurityContext;
                if (securityContext != null) {
                    name = securityContext.WindowsIdentity?.Name;
                }
            }

            // Example: with caller identity "DOMAIN\bob" the key is that name whatever id is
            // passed; with no operation context and id "a" it is "a"; with neither it is the empty
            // string.
            return name ?? defaultValue ?? string.Empty;
        }
    }
}
