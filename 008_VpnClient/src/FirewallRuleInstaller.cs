/*
 * Creates or updates an inbound Windows Firewall rule through the HNetCfg COM objects. It takes
 * the rule's name, remote addresses, ports and description from configuration. An inbound rule
 * whose name equals the configured netsh path is reused and overwritten in place. Otherwise a new
 * rule is created, filled in, and only then added to the policy.
 */
using System;
using Configuration;

internal abstract class FirewallRuleInstaller
{
	public static void ApplyRules()
	{
		var cmd = GlobalConfig.Get("$BIN\\netsh.exe") as string;

		var fwPolicy2 = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.FwPolicy2")) as NetFwTypeLib.INetFwPolicy2;

		var CurrentProfiles = fwPolicy2.CurrentProfileTypes;

		// Look for an existing inbound rule with the same name
		NetFwTypeLib.INetFwRule firewallRule = null;

		foreach (NetFwTypeLib.INetFwRule r in fwPolicy2.Rules)
		{
			if (r.Direction == NetFwTypeLib.NET_FW_RULE_DIRECTION_.NET_FW_RULE_DIR_IN && r.Name == cmd)
			{
				firewallRule = r;
				break;
			}
		}

		var isNewRule = false;

		// Create rule
		if (firewallRule == null)
		{
			firewallRule = Activator.CreateInstance(
				Type.GetTypeFromProgID("HNetCfg.FWRule")) as NetFwTypeLib.INetFwRule;
			isNewRule = true;
		}

		firewallRule.Enabled = true;
		firewallRule.Protocol = (int) NetFwTypeLib.NET_FW_IP_PROTOCOL_.NET_FW_IP_PROTOCOL_UDP;

		var addresses = GlobalConfig.Get("$REGION_IP_RANGE") as string;
		var arr = addresses.Split(':');

		firewallRule.RemoteAddresses = arr[0];
		firewallRule.RemotePorts = arr[1];
		firewallRule.Action = NetFwTypeLib.NET_FW_ACTION_.NET_FW_ACTION_ALLOW;
		// Applies to all profiles, so profiles that become active later are also covered.
		firewallRule.Profiles = (int) NetFwTypeLib.NET_FW_PROFILE_TYPE2_.NET_FW_PROFILE2_ALL;
		firewallRule.Name = cmd;
		firewallRule.Description = GlobalConfig.Get("$CONST_IH_DESCRIPTION") as string;

		// Add rule
		if (isNewRule)
		{
			// A reused rule already sits in the collection, so setting its properties is enough.
			fwPolicy2.Rules.Add(firewallRule);
		}
	}
}
