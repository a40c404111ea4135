/*
 * Server-selection contract: a location, a parent server group, a connect command and a settable
 * custom server string.
 */
namespace ServerSelection {
    using OtTHHbiab6HPlT3P4b2;
    using a5MSSkiEUyhvJQrvVcd;
    using System.Windows;
    using System.Windows.Input;

    public interface IServerSelectionViewModel{
        ServerLocation Location { get; }
        ServerGroup Parent { get; }
        ICommand CommandConnect { get; }
        string CustomServer { get; set; }
    }
}
