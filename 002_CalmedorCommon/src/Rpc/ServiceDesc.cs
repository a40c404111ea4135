/*
 * Immutable description of one hosted service: the implementation type, the contract interface it
 * is exposed under, and its endpoint address, which is resolved against the manager's base URI.
 */
using System;
namespace Calmedor.Common.Rpc
{
	public class ServiceDesc
	{
		private readonly Type _serviceType;

		private readonly Type _contract;

		private readonly string _address;
		public Type ServiceType
		{
			get
			{
				return this._serviceType;
			}
		}
		public Type Contract
		{
			get
			{
				return this._contract;
			}
		}
		public string Address
		{
			get
			{
				return this._address;
			}
		}
		public ServiceDesc(Type serviceType, Type contract, string address)
		{
			this._serviceType = serviceType;
			this._contract = contract;
			this._address = address;
		}
	}
}
