using Calmedor.ComLib;
using System;
using System.Windows.Input;

namespace VpnApp.Theme.Contracts.SettingsPage
{
    /// <summary>
    /// Disposable view model for one protocol; callers should dispose it when it is no longer
    /// needed.
    /// </summary>
    public interface IVpnProtocolVM: IDisposable
    {
        VpnProtocol Protocol { get; }
        string Name { get; }

        /// <summary>
        /// Indicates whether the given network protocol is available under current conditions.
        /// </summary>
        /// <value>
        /// <c>true</c> if enable; otherwise, <c>false</c>.
        /// </value>
        bool Enable { get; }

        string Description { get; }

        /// <summary>
        /// Offers an upgrade, which fits protocols whose Enable is false.
        /// </summary>
        ICommand CommandUpgradeToPaid { get; }
    }
}
