/*
 * Wraps one VPN protocol for the settings page with its display name, description, sort weight and
 * whether it can be enabled. The constructor and each language change build a ProtocolInfo
 * snapshot from localized resources, and Name, Description and SortOrder read only that snapshot.
 * The upgrade command forwards to the pricing pages' primary action.
 */
using System;
using System.Windows.Input;
using App.Localization.Components;
using App.Servers;
using Calmedor.Common.Localization;
using Calmedor.ComLib;
using Calmedor.Configuration;
using Calmedor.Localization;
using VpnApp.Theme.Contracts.SettingsPage;

namespace VpnProtocolSettings
{
	internal class VpnProtocolViewModel : LocalizedComponent, IVpnProtocolVM, IDisposable
	{
		private readonly ICommand upgradeToPaidCommand;

		private readonly VpnProtocol protocol;

		/// <summary>
		/// Not readonly because OnLanguageChanged replaces it with text in the new language.
		/// </summary>
		private ProtocolInfo protocolInfo;

		/// <summary>
		/// Names and describes one protocol; a protocol the plan does not include offers the
		/// upgrade through the pricing pages.
		/// </summary>
		public VpnProtocolViewModel(VpnProtocol protocol, App.Shell.INavigationService navigation) : base(navigation.Context)
		{
			this.protocol = protocol;
			protocolInfo = CreateProtocolInfo(protocol);
			upgradeToPaidCommand = new App.Commands.RelayCommand(o => navigation.PricingPages.OnPrimaryAction());
		}

		public ICommand CommandUpgradeToPaid => upgradeToPaidCommand;

		public VpnProtocol Protocol => protocol;

		public string Name => protocolInfo.Name;

		public string Description => protocolInfo.Description;

		public bool Enable
		{
			get
			{
				// WireGuard UDP is the only protocol that is conditionally enabled; it depends on
				// a flag in the current server details, read through a chain of casts that throws
				// if the settings objects are of other types.
				if (Protocol != VpnProtocol.WIREGUARD_UDP)
				{
					return true;
				}
				return ((ServerDetails)((Settings)((AppConfiguration.IAppConfiguration)Context.AppSettings).Settings).ServerDetails).HasQuinaryFlag;
			}
		}

		protected override void OnLanguageChanged(object sender, EventArgs args)
		{
			// The snapshot is rebuilt before the change notifications, so bindings that re-read
			// the text get the new language.
			protocolInfo = CreateProtocolInfo(Protocol);
			RaisePropertyChanged(ResourceLoader.StringResources.GetString(4614));
			RaisePropertyChanged(ResourceLoader.StringResources.GetString(7410));
		}

		private ProtocolInfo CreateProtocolInfo(VpnProtocol protocol)
		{
			switch (protocol)
			{
			case VpnProtocol.Auto:
				// Sort weights are 1000 for Auto, 100 for IKEv2, 50 each for OpenVPN TCP,
				// SoftEther and WireGuard, 1 for SSTP, and 0 for anything else.
				return new ProtocolInfo(ResourceNames.VpnProtocol_Auto.ToString(), ResourceNames.VpnProtocol_AutoDescription, 1000);
			case VpnProtocol.IKEv2:
				return new ProtocolInfo(ResourceLoader.StringResources.GetString(7422), ResourceNames.VpnProtocol_IKEv2Description, 100);
			case VpnProtocol.SSTP:
				return new ProtocolInfo(ResourceLoader.StringResources.GetString(7436), ResourceNames.VpnProtocol_SSTPDescription, 1);
			case VpnProtocol.OpenVPN_TCP:
				return new ProtocolInfo(ResourceLoader.StringResources.GetString(7448), ResourceNames.VpnProtocol_OPENVPNDescription, 50);
			case VpnProtocol.SoftEtherVPN:
				return new ProtocolInfo(ResourceLoader.StringResources.GetString(7468), ResourceNames.VpnProtocol_SOFTETHERVPNDescription, 50);
			case VpnProtocol.WIREGUARD_UDP:
				return new ProtocolInfo(ResourceLoader.StringResources.GetString(7496), ResourceNames.VpnProtocol_WIREGUARDDescription, 50);
			default:
				// Unlisted protocols fall back to the enum name, a null description and weight 0.
				return new ProtocolInfo(protocol.ToString(), null, 0);
			}
		}

		public int SortOrder()
		{
			return protocolInfo.GetSortOrder();
		}

		private class ProtocolInfo
		{
			private readonly string name;

			private readonly string description;

			private readonly int sortOrder;

			public string Name => name;

			public string Description => description;

			public ProtocolInfo(string name, ResourceName description, int sortOrder = 0)
			{
				this.name = name;
				// The null-conditional call keeps a null resource as a null description instead of
				// throwing.
				this.description = description?.ToString();
				this.sortOrder = sortOrder;
			}

			public int GetSortOrder()
			{
				return sortOrder;
			}
		}
	}
}
