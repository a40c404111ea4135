/*
 * Json.NET model of one saved Wi-Fi network: its SSID, whether it is encrypted, and its
 * AutoConnectDefaultAction.
 */
using System;
using Calmedor.Configuration;
using Newtonsoft.Json;

namespace WifiNetworks
{
	internal class WifiNetwork
	{
		[JsonProperty("Ssid")] public string Ssid { get; set; }

		[JsonProperty("IsEncrypted")] public bool IsEncrypted { get; set; }

		[JsonProperty("Action")] public AutoConnectDefaultAction Action { get; set; }
	}
}
