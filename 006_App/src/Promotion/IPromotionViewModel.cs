/*
 * Promotion screen contract: an advertising message, a busy flag, and start-now and back commands.
 */
namespace Promotion {
    using System.Windows.Input;

    public interface IPromotionViewModel {
        bool IsBusy { get; }
        string AdvertiseMessage { get; }
        ICommand CommandStartNow { get; }
        ICommand CommandBack { get; }
    }
}
