/*
 * Extends the split-tunneling base view model with a flag for an empty list.
 */
using System.ComponentModel;
using daNcYkxVv14t8pV792M;

namespace bOeXtWx6CQXlhbO2Pf4
{
    public interface IStatusViewModel : ISplitTunnelingBaseViewModel, INotifyPropertyChanged
    {
        bool IsEmptyList { get; }
    }
}
