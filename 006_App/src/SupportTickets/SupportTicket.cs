/*
 * Plain data holder for one support ticket: urgency, an advanced-diagnostics flag, subject,
 * message, email and ticket type. Urgency and subject use get/set methods while the rest are
 * properties, and no setter validates its value.
 */
using Calmedor.Services;

namespace SupportTickets
{
    internal class SupportTicket
    {
        /// <summary>
        /// The bool fields start false and the string fields start null until a setter runs.
        /// </summary>
        private bool _urgent;
        private bool _advancedDiagnostics;
        private string _subject;
        private string _message;
        private string _email;
        private SupportTicketType _ticketType;

        public bool GetUrgent()
        {
            return _urgent;
        }

        public void SetUrgent(bool value)
        {
            _urgent = value;
        }

        public bool AdvancedDiagnostics
        {
            set => _advancedDiagnostics = value;
            get => _advancedDiagnostics;
        }

        public string GetSubject()
        {
            return _subject;
        }

        public void SetSubject(string value)
        {
            _subject = value;
        }

        public string Message
        {
            get => _message;
            set => _message = value;
        }

        public string Email
        {
            get => _email;
            set => _email = value;
        }

        public SupportTicketType TicketType
        {
            get => _ticketType;
            set => _ticketType = value;
        }
    }
}
