/*
 * Hosts a set of WCF services over named pipes on one base address and keeps them alive. A
 * subclass supplies the service descriptions. CreateHosts builds one ServiceHost per description,
 * StartHosts opens them and StopHosts closes them, so CreateHosts must run first. Each host is
 * paired with its description in a list guarded by one lock. That pairing lets a faulted or closed
 * host be rebuilt from its description.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
namespace Calmedor.Common.Rpc
{
	public abstract class ServiceInterfacesManager : IDisposable
	{
		private readonly Uri _addressBase;

		/// <summary>
		/// Each host paired with the description it was built from, so a replacement host can be
		/// made from it.
		/// </summary>
		private readonly List<Tuple<ServiceHost, ServiceDesc>> _hosts;

		private readonly object _hostsLock;

		/// <summary>
		/// Set by StartHosts and cleared by StopHosts; decides whether a host rebuilt after a fault
		/// is opened.
		/// </summary>
		private bool _running;

		/// <summary>
		/// Kept from CreateHosts so StartHosts can rebuild closed hosts; null until CreateHosts
		/// runs.
		/// </summary>
		private Func<ServiceDesc, ServiceHost> _createHost;

		protected ServiceInterfacesManager(string baseAddress)
		{
			if (baseAddress == null)
			{
				throw new ArgumentNullException("baseAddress");
			}
			this._addressBase = new Uri(baseAddress);
			this._hosts = new List<Tuple<ServiceHost, ServiceDesc>>();
			this._hostsLock = new object();
		}

		protected abstract IEnumerable<ServiceDesc> GetServices();

		public static Binding GetServicesBinding()
		{
			NetNamedPipeBinding netNamedPipeBinding = new NetNamedPipeBinding();
			// MaxValue keeps idle pipe connections from being dropped by the receive timeout.
			netNamedPipeBinding.ReceiveTimeout = TimeSpan.MaxValue;
			ReliableSessionBindingElement item = new ReliableSessionBindingElement();
			netNamedPipeBinding.CreateBindingElements().Add(item);
			return netNamedPipeBinding;
		}

		public void CreateHosts()
		{
			Binding binding = ServiceInterfacesManager.GetServicesBinding();
			// Declared before the fault handler so the handler's closure can call it once it is
			// assigned below.
			Func<ServiceDesc, ServiceHost> createHost = null;
			EventHandler onHostFaulted = delegate(object sender, EventArgs e)
			{
				object hostsLock = this._hostsLock;
				bool lockTaken = false;
				try
				{
					Monitor.Enter(hostsLock, ref lockTaken);
					ServiceHost faultedHost = (ServiceHost)sender;
					Tuple<ServiceHost, ServiceDesc> faultedEntry = this._hosts.Find((Tuple<ServiceHost, ServiceDesc> t) => t.Item1 == faultedHost);
					// The old pairing is removed here because createHost adds the new pairing to
					// the list itself.
					this._hosts.Remove(faultedEntry);
					faultedHost.Abort();
					ServiceHost newHost = createHost(faultedEntry.Item2);
					// A host that faults after StopHosts is replaced but left unopened, for the
					// next StartHosts to open.
					if (this._running)
					{
						newHost.Open();
					}
				}
				finally
				{
					if (lockTaken)
					{
						Monitor.Exit(hostsLock);
					}
				}
			};
			createHost = delegate(ServiceDesc service)
			{
				ServiceHost host = new ServiceHost(service.ServiceType, new Uri[] { this._addressBase });
				host.AddServiceEndpoint(service.Contract, binding, service.Address);
				host.Faulted += onHostFaulted;
				this._hosts.Add(new Tuple<ServiceHost, ServiceDesc>(host, service));
				return host;
			};
			this._createHost = createHost;
			foreach (ServiceDesc serviceDesc in this.GetServices())
			{
				createHost(serviceDesc);
			}
		}

		public void StartHosts()
		{
			this._running = true;
			object hostsLock = this._hostsLock;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(hostsLock, ref lockTaken);
				// Iterates a copy because closed hosts are removed and replaced in the list inside
				// the loop.
				using (List<Tuple<ServiceHost, ServiceDesc>>.Enumerator enumerator = new List<Tuple<ServiceHost, ServiceDesc>>(this._hosts).GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						ServiceHost item = enumerator.Current.Item1;
						// A closed ServiceHost cannot be reopened, so after StopHosts each host is
						// rebuilt from its description before Open.
						if (item.State == CommunicationState.Closed)
						{
							this._hosts.Remove(enumerator.Current);
							item = this._createHost(enumerator.Current.Item2);
						}
						item.Open();
					}
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(hostsLock);
				}
			}
		}

		public void StopHosts()
		{
			this._running = false;
			object hostsLock = this._hostsLock;
			bool lockTaken = false;
			try
			{
				Monitor.Enter(hostsLock, ref lockTaken);
				using (List<Tuple<ServiceHost, ServiceDesc>>.Enumerator enumerator = this._hosts.GetEnumerator())
				{
					while (enumerator.MoveNext())
					{
						Tuple<ServiceHost, ServiceDesc> tuple = enumerator.Current;
						// Only opened hosts are closed; hosts that are created or faulted are left
						// as they are.
						if (tuple.Item1.State == CommunicationState.Opened)
						{
							tuple.Item1.Close();
						}
					}
				}
			}
			finally
			{
				if (lockTaken)
				{
					Monitor.Exit(hostsLock);
				}
			}
		}

		public void Dispose()
		{
			this.Dispose(true);
		}

		protected virtual void Dispose(bool disposing)
		{
			// With disposing false nothing is done; hosts are closed only on explicit disposal.
			if (!disposing)
			{
				return;
			}
			this.StopHosts();
		}
	}
}
