/*
 * Exception that passes its message string unchanged to the base Exception.
 */
using System;

namespace ErrorMessages
{
    class ReportedException : Exception
    {
        public ReportedException(string message)
            : base(message)
        {
        }
    }
}
