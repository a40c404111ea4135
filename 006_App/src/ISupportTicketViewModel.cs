using System;
using System.Collections;
using System.Windows.Input;

/// <summary>Represents the "help & support" content page view model.</summary>
public interface ISupportTicketViewModel
{
    /// <summary>Starts submitting ticket.</summary>
    ICommand CommandSubmit { get; }

    /// <summary>Runs assistant.</summary>
    ICommand CommandAssistant { get; }

    /// <summary>Cancels the process.</summary>
    ICommand CommandCancel { get; }

    /// <summary><see langword="true"/> when submitting a ticket.</summary>
    bool Submitting { get; }

    /// <summary>Current submitting status.</summary>
    string SubmitStatus { get; }

    /// <summary>Represents the submitting progress.</summary>
    int Progress { get; }

    /// <summary>True when the submitting status can be changed; false when status has been fixed.</summary>
    bool CanChangeTicketType { get; set; }

    /// <summary>True when logs can be sent; false when logs cannot be sent.</summary>
    bool SendLogs { get; set; }

    /// <summary>True when creating advanced diagnostics report is desired; false when user doesn't want to produce advanced diagnostic report.</summary>
    bool AdvancedDiagnostics { get; set; }

    /// <summary>True when user can run advanced diagnostics; false when user cannot run advanced diagnostics.</summary>
    bool CanRunAdvancedDiagnostics { get; }

    /// <summary>
    /// Extra detail shown alongside SubmitStatus while submitting.
    /// </summary>
    string SubmitStatusExtra { get; }
    /// <summary>
    /// Contact address and ticket body entered by the user; both writable for binding.
    /// </summary>
    string Email { get; set; }
    string Message { get; set; }

    /// <summary>Currently selected ticket type.</summary>
    Enum TicketType { get; set; }

    /// <summary>Available ticket types.</summary>
    IEnumerable AvailableTicketTypes { get; }
}
