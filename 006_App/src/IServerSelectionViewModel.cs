using System.Windows.Input;
using ComLib.Entities;
using Calmedor.Core.Backend.Api;

#nullable enable

/// <summary>Represents a VPN location.</summary>
public interface IServerSelectionViewModel
{
    /// <summary>Represents country (for pro users and direct locations) or cluster (for free users and universal locations).</summary>
    ServerLocation Location { get; }

    /// <summary>
    /// The search view model this location belongs to.
    /// </summary>
    SearchViewModel Parent { get; }

    /// <summary>Connects to the VPN using this instance.</summary>
    ICommand CommandConnect { get; }
    /// <summary>
    /// Writable server entry for binding, alongside the chosen location.
    /// </summary>
    string CustomServer { get; set; }
}
