/*
 * Pairs a template name with its PortOptions, mapped from the JSON keys "template" and "options";
 * the options object nests the port range.
 */
using Newtonsoft.Json;
using Networking;

namespace Templates
{
	internal class TemplateConfig
	{
		private string template;
		private PortOptions options;
		
		[JsonProperty("template")]
		public string Template
		{
			get { return template; }
			set { template = value; }
		}
		
		[JsonProperty("options")]
		public PortOptions Options
		{
			get { return options; }
			set { options = value; }
		}
	}
}
