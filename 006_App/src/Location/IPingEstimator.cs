/*
 * Route contract that pairs entry and exit server locations under an integer Id, with Clone and
 * three item interfaces.
 */
namespace Location {
    using Localization;
    using OtTHHbiab6HPlT3P4b2;
    using FXa7H7iIFFcj4tT5Qoj;
    using SAOPNpiclLdVxoJqfOe;
    using i6S8oTi8jd81n2f0bQc;
    using System.Windows;

    public interface ILocationRoute : INotifyingItem, IValidatingItem, ISelectableItem {
        ServerLocation Entry { get; }
        ServerLocation Exit { get; }
        int Id { get; }

        ILocationRoute Clone();
    }
}
