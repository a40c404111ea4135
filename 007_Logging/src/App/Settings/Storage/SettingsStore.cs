/*
 * Reads and writes one user's configuration string in the shared application settings, loading the
 * settings again and matching the entry by exact user name on each call.
 */
using System.Linq;
using Calmedor.VpnLib.Settings;
using SettingsStorage;

namespace App.Settings.Storage;

internal class SettingsStore : IConfigurationStore
{
    public SettingsStore(string user)
    {
        _user = user;
    }

    public void Save(string value)
    {
        var settings = AppSettings.Load();
        var entry = settings.Users.FirstOrDefault(u => u.User == _user);
        // An unknown user gets no new entry, so the value is dropped and nothing is written.
        if (entry is not null)
        {
            entry.Data = value;
            AppSettings.Save(settings);
        }
    }

    public string Load()
    {
        var settings = AppSettings.Load();
        var entry = settings.Users.FirstOrDefault(u => u.User == _user);
        if (entry is not null)
            return entry.Data;
        // Null means no entry matched this user.
        return null;
    }

    private readonly string _user;
}
