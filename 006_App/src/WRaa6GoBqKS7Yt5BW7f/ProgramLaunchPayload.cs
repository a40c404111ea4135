/*
 * Carries a custom script setting through JSON: path, on/off flag, visibility and invoke-as
 * choice, each keyed by its property name.
 */
using Calmedor.Configuration;
using Newtonsoft.Json;

namespace WRaa6GoBqKS7Yt5BW7f
{
	internal class ProgramLaunchPayload
	{
		private string path;
		private bool enable;
		private CustomScriptVisibility visibility;
		private CustomScriptInvokeAs invokeAs;

		/// <summary>
		/// A missing key leaves Enable false and each enum at its zero value.
		/// </summary>
		public ProgramLaunchPayload()
		{
		}

		[JsonProperty("Path")]
		public string Path { get => path; set { path = value; } }

		[JsonProperty("Enable")]
		public bool Enable { get => enable; set { enable = value; } }

		[JsonProperty("Visibility")]
		public CustomScriptVisibility Visibility { get => visibility; set { visibility = value; } }

		[JsonProperty("InvokeAs")]
		public CustomScriptInvokeAs InvokeAs { get => invokeAs; set { invokeAs = value; } }
	}
}
