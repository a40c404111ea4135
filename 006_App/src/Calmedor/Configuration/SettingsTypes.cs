using Newtonsoft.Json;

namespace Calmedor.Configuration
{
	// The settings types the user settings model and its callers name in Calmedor.Configuration;
	// members are the ones the built code uses.

	/// <summary>What auto-connect does when a network of one kind is joined.</summary>
	internal enum AutoConnectDefaultAction
	{
		Ask,
		EnableVpn,
		DisableVpn,
		IgnoreNetwork
	}

	internal enum CustomScriptVisibility
	{
		Visible,
		Hidden
	}

	internal enum CustomScriptInvokeAs
	{
		User,
		Admin
	}

	internal enum BestLocationMode
	{
		BestPing,
		NearestLocation
	}

	internal class OpenVpnSettings
	{
		[JsonProperty("Adapter")] public Calmedor.ComLib.OpenVpnAdapter Adapter { get; set; }
		[JsonProperty("Protocol")] public Calmedor.ComLib.OpenVpnProtocol Protocol { get; set; }
		[JsonProperty("Port")] public int Port { get; set; }
		[JsonProperty("ChooseRandomPort")] public bool ChooseRandomPort { get; set; }
	}

	/// <summary>SoftEther options sent with a connect request, and the driver version last installed.</summary>
	internal class SoftEtherVpnSettings
	{
		[JsonProperty("MaxConnection")] public uint MaxConnection { get; set; } = 1;
		[JsonProperty("AdditionalConnectionInterval")] public uint AdditionalConnectionInterval { get; set; } = 1;
		[JsonProperty("HalfConnection")] public bool HalfConnection { get; set; }
		[JsonProperty("DisableUdpAcceleration")] public bool DisableUdpAcceleration { get; set; }
		[JsonProperty("LatestVersion")] public string LatestVersion { get; set; }
		[JsonProperty("SavedUpdateVersion")] public string SavedUpdateVersion { get; set; }
	}

	/// <summary>IKEv2 options sent with a connect request.</summary>
	internal class IKEv2Settings
	{
		[JsonProperty("DisableStealthMode")] public bool DisableStealthMode { get; set; }
		[JsonProperty("UseCustomPorts")] public bool UseCustomPorts { get; set; }
		[JsonProperty("IKE_SA_Port")] public int IKE_SA_Port { get; set; }
		[JsonProperty("IPSec_SA_Port")] public int IPSec_SA_Port { get; set; }
	}
}
