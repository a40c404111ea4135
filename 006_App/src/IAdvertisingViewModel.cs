/*
 * Exposes a busy flag, an advertisement message, and start-now and back commands for binding.
 */
using System.Windows.Input;
using ComLib.Entities;
using Calmedor.Core.Backend.Api;
using VpnApp.Backend.Contracts;

public interface IAdvertisingViewModel
{
    bool IsBusy { get; }
    string AdvertiseMessage { get; }
    ICommand CommandStartNow { get; }
    ICommand CommandBack { get; }
}
