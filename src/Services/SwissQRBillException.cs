/*
 * Defines a serializable exception type derived from Exception, offering the usual parameterless,
 * message, and message-with-inner-exception constructors.
 */
using System;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment.Services
{
    /// <summary>
    /// Exception type for Swiss QR-Bill specific errors.
    /// </summary>
    [Serializable]
    public class SwissQRBillException : Exception
    {
        public SwissQRBillException()
        {
        }

        public SwissQRBillException(string message)
            : base(message)
        {
        }

        /// <summary>
        /// Keeps the causing exception as InnerException so its details survive being wrapped and
        /// rethrown.
        /// </summary>
        public SwissQRBillException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
