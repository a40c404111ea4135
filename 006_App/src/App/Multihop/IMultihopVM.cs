/*
 * Multihop settings contract that adds a feedback command, an emptiness flag and a selectable list
 * of entry-exit connections to the inherited add/remove commands.
 */
using System.Collections.ObjectModel;
using System.Windows.Input;
using App.Common;
using App.Connections;

namespace App.Multihop
{
    public interface IMultihopVM : IAddRemoveCommands
    {
        ICommand CommandFeedback { get; }
        bool IsEmptyList { get; }
        ObservableCollection<IConnectionEntry> Connections { get; }
        IConnectionEntry SelectedConnection { get; set; }
    }
}
