/*
 * Maps the JSON "success" flag onto Status; a response without that key leaves it false.
 */
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace StatusModels
{
	internal class StatusResponse
	{
		private bool status;

		[JsonProperty("success")]
		public bool Status
		{
			[MethodImpl(MethodImplOptions.NoInlining)]
			get
			{
				return status;
			}
			[MethodImpl(MethodImplOptions.NoInlining)]
			set
			{
				status = value;
			}
		}
	}
}
