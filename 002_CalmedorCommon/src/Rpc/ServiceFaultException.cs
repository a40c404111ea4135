/*
 * Exception carrying an inner cause plus a flag telling handlers whether to report it to Sentry,
 * which is on by default.
 */
using System;
namespace Calmedor.Common.Rpc
{
	[Serializable]
	public class ServiceFaultException : Exception
	{
		private readonly bool _logToSentry;
		public bool LogToSentry
		{
			get
			{
				return this._logToSentry;
			}
		}
		public ServiceFaultException(string message, Exception e, bool logToSentry = true) : base(message, e)
		{
			this._logToSentry = logToSentry;
		}
	}
}
