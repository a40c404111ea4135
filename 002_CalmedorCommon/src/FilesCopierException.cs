/*
 * Exception thrown by FilesCopier that carries a FilesCopierFailure reason, so callers can tell
 * Verify, Lock and Rollback failures apart without parsing the message.
 */
namespace Calmedor.Common
{
    using System;

    [Serializable]
    public class FilesCopierException : Exception
    {
        #region Properties

        private readonly FilesCopierFailure reason;

        public FilesCopierFailure Reason
        {
            get
            {
                return this.reason;
            }
        }

        #endregion

        #region Constructors

        public FilesCopierException(string message, FilesCopierFailure reason)
            : base(message)
        {
            this.reason = reason;
        }

        #endregion
    }
}
