/*
 * List screen that combines split-tunneling, change notification and add/remove commands with an
 * emptiness flag.
 */
using System.ComponentModel;
using App.Common;
using App.SplitTunneling;

public interface IListScreen : ISplitTunnelingViewModel, INotifyPropertyChanged, IAddRemoveCommands
{
    bool IsEmptyList { get; }
}
