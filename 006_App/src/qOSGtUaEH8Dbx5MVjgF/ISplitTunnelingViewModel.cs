/*
 * Adds to the split-tunneling base a raw text field for excluded IP ranges, visibility flags and
 * three settable mode checks.
 */
using System.ComponentModel;
using daNcYkxVv14t8pV792M;

namespace qOSGtUaEH8Dbx5MVjgF;

public interface ISplitTunnelingViewModel : ISplitTunnelingBaseViewModel, INotifyPropertyChanged
{
    string ExcludeIPRangesRaw { get; set; }

    bool IsAppsVisible { get; }

    bool IsEmptyBlacklistedVisible { get; }

    bool IsEmptyWhitelistedVisible { get; }

    bool IsModeNoneChecked { get; set; }

    bool IsModeWhitelistedChecked { get; set; }

    bool IsModeBlacklistedChecked { get; set; }
}
