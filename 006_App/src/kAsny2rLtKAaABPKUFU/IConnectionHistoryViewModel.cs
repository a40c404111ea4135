/*
 * Connection-history contract that extends IBaseViewModel with an observable list of connections,
 * a settable selected entry, an empty-list flag and a feedback command.
 */
namespace kAsny2rLtKAaABPKUFU {
    using AM9tx310GNkrHlE3AYc;
    using qg8rT2rayxVTyu0gKpT;
    using System.Collections.ObjectModel;
    using System.Windows.Input;

    public interface IConnectionHistoryViewModel : IBaseViewModel {
        ICommand CommandFeedback { get; }
        bool IsEmptyList { get; }
        ObservableCollection<ConnectionItem> Connections { get; }
        ConnectionItem SelectedConnection { get; set; }
    }
}
