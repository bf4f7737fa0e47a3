using System.Collections.Generic;
using Codecrete.SwissQRBill.Generator;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment.Domain
{
    /// <summary>
    /// Data for a prepared Swiss QR Bill.
    /// </summary>
    public class SwissQRBillData
    {
        public SwissQRBillData()
        {
            CreditorLines = new List<string>();
            Warnings = new List<string>();
        }

        /// <summary>
        /// The Swiss QR Bill itself.
        /// </summary>
        public Bill Bill { get; set; }

        /// <summary>
        /// Order ID.
        /// </summary>
        public int OrderId { get; set; }

        /// <summary>
        /// Order GUID.
        /// </summary>
        public System.Guid OrderGuid { get; set; }

        /// <summary>
        /// Custom order number.
        /// </summary>
        public string CustomOrderNumber { get; set; }

        /// <summary>
        /// IBAN used.
        /// </summary>
        public string Iban { get; set; }

        /// <summary>
        /// Indicates whether the IBAN is a QR-IBAN.
        /// </summary>
        public bool IsQrIban { get; set; }

        /// <summary>
        /// Payment reference.
        /// </summary>
        public string Reference { get; set; }

        /// <summary>
        /// Reference type.
        /// </summary>
        public ReferenceType ReferenceType { get; set; }

        /// <summary>
        /// Reference type code for Swiss QR Bill: QRR, SCOR or NON.
        /// </summary>
        public string ReferenceTypeCode { get; set; }

        /// <summary>
        /// Payment amount.
        /// </summary>
        public decimal Amount { get; set; }

        /// <summary>
        /// Currency code, for example CHF or EUR.
        /// </summary>
        public string Currency { get; set; }

        /// <summary>
        /// Bill language.
        /// </summary>
        public Language Language { get; set; }

        /// <summary>
        /// Payment message.
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// Creditor lines.
        /// </summary>
        public IList<string> CreditorLines { get; set; }

        /// <summary>
        /// QR text.
        /// </summary>
        public string QrText { get; set; }

        /// <summary>
        /// PDF output size.
        /// </summary>
        public PdfOutputSize PdfOutputSize { get; set; }

        /// <summary>
        /// Warnings.
        /// </summary>
        public IList<string> Warnings { get; set; }

        /// <summary>
        /// Error message.
        /// </summary>
        public string Error { get; set; }

        public bool HasError
        {
            get { return !string.IsNullOrEmpty(Error) || Bill == null; }
        }
    }
}
