/*
 * Holds an expiration DateTime and a type string, which Json.NET fills from the keys "expiration"
 * and "type".
 */
using System;
using Newtonsoft.Json;

namespace r0EPCfCJbTLFiNNnXfa
{
	internal class ExpirationInfo
	{
		private System.DateTime expiration;
		private string type;
		
		[JsonProperty("expiration")]
		public DateTime Expiration
		{
			get { return expiration; }
			set { expiration = value; }
		}
		
		[JsonProperty("type")]
		public string Type
		{
			get { return type; }
			set { type = value; }
		}
	}
}
