/*
 * Describes a message entry: its title and raw text, read, deletable and unknown flags, a settable
 * check state and a mark-read command.
 */
using System.Windows.Input;

namespace Messages
{
    public interface IMessageItem
    {
        ICommand CommandMarkRead { get; }
        string Title { get; }
        string RawText { get; }
        bool IsRead { get; }
        bool CanMarkRead { get; }
        bool CanDelete { get; }
        bool IsUnknown { get; }
        bool IsChecked { get; set; }
    }
}
