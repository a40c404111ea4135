/*
 * Server entry view-model: its location, owning server list, a connect command and editable custom
 * server text.
 */
using System.Windows.Input;
using App.Geo;
using App.Servers;

namespace App.ServerEntries
{
    public interface IServerEntryVM
    {
        ILocationItemViewModel Location { get; }
        IServerListVM Parent { get; }
        ICommand CommandConnect { get; }
        string CustomServer { get; set; }
    }
}
