/*
 * Hosts four WCF services on one named-pipe base address, all sharing one binding. The constructor
 * builds a ServiceHost for each GetServices entry and keeps host and descriptor pairs in a list
 * guarded by hostsLock. Start opens every host and Stop closes the opened ones. A faulted host is
 * aborted and replaced by a fresh host for the same service, which is opened only while running.
 */
using System;
using System.Collections.Generic;
using vpnlib.IXRIRA;

using System.ServiceModel;
using ComLib.Extentions;
using System.ServiceModel.Channels;
using vpnlib;

namespace ServiceEngine
{
    class ServiceHostManager : IDisposable
    {
        /// <summary>
        /// Pairs each host with the descriptor it was built from, so a faulted host can be rebuilt
        /// for the same service.
        /// </summary>
        readonly List<Tuple<ServiceHost, IService>> serviceHosts = new List<Tuple<ServiceHost, IService>>();
        readonly object hostsLock = new object();

        public static IEnumerable<IService> GetServices()
        {
            yield return new IService(typeof(ServicePresenter), typeof(IServicePresenter), vpnsvc.Properties.Resources.IxriraServicePresenter);
            yield return new IService(typeof(ServiceWcfPresenter), typeof(IServiceWcfPresenter), vpnsvc.Properties.Resources.IxriraServiceWcfPresenter);
            yield return new IService(typeof(ServiceModel), typeof(IServiceModel), vpnsvc.Properties.Resources.IxriraServiceModel);
            yield return new IService(typeof(ServiceWcfModel), typeof(IServiceWcfModel), vpnsvc.Properties.Resources.IxriraServiceWcfModel);
        }

        public static Binding CreateBinding()
        {
            // A maximum ReceiveTimeout keeps idle sessions from being dropped by the receive
            // timeout.
            var result = new NetNamedPipeBinding { ReceiveTimeout = TimeSpan.MaxValue };
            result.CreateBindingElements().Add(new ReliableSessionBindingElement());
            return result;
        }

        public ServiceHostManager()
        {
            var binding = CreateBinding();
            // Declared null first so the fault handler can call the factory assigned after it.
            Func<IService, ServiceHost> createHost = null;
            EventHandler onFault = (sender, e) =>
            {
                lock (hostsLock)
                {
                    var host = (ServiceHost)sender;
                    Tuple<ServiceHost, IService> kvp = serviceHosts.Find(tuple => tuple.Item1 == host);
                    serviceHosts.Remove(kvp);
                    host.Abort();
                    // createHost adds the replacement to the list and attaches this same handler,
                    // so it can be replaced again.
                    host = createHost(kvp.Item2);
                    if (isRunning)
                        host.Open();
                }
            };
            createHost = service =>
            {
                var host = new ServiceHost(service.type, new Uri(vpnsvc.Properties.Resources.NamedPipeAddress));
                host.AddServiceEndpoint(service.contract, binding, service.endpoint);
                host.Faulted += onFault;
                serviceHosts.Add(new Tuple<ServiceHost, IService>(host, service));
                return host;
            };
            foreach (var service in GetServices())
                createHost(service);
        }

        /// <summary>
        /// Read by the fault handler to decide whether a replacement opens now or waits for Start.
        /// </summary>
        bool isRunning;
        public void Start()
        {
            isRunning = true;
            lock (hostsLock)
            {
                foreach (var kvp in serviceHosts)
                    kvp.Item1.Open();
            }
        }

        public void Stop()
        {
            isRunning = false;
            lock (hostsLock)
            {
                // Hosts that are not opened are skipped.
                foreach (var kvp in serviceHosts)
                    if (kvp.Item1.State == CommunicationState.Opened)
                        kvp.Item1.Close();
            }
        }
        public void Dispose()
        {
            Dispose(true);
        }
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
                Stop();
        }
    }
}
