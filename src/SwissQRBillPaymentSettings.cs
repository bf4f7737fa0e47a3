using MelveVo.Plugin.Payments.SwissQRBillPayment.Domain;
using Nop.Core.Configuration;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment
{
    /// <summary>
    /// Represent plugin settings.
    /// </summary>
    public class SwissQRBillPaymentSettings : ISettings
    {
        #region General

        /// <summary>
        /// Creditor IBAN.
        /// </summary>
        public string Iban { get; set; }

        /// <summary>
        /// Creditor name (person or company name).
        /// </summary>
        public string CreditorName { get; set; }

        /// <summary>
        /// Creditor street.
        /// </summary>
        public string CreditorStreet { get; set; }

        /// <summary>
        /// Creditor house number (e.g. "12" or "12a").
        /// </summary>
        public string CreditorHouseNumber { get; set; }

        /// <summary>
        /// Creditor postal code.
        /// </summary>
        public string CreditorPostalCode { get; set; }

        /// <summary>
        /// Creditor town.
        /// </summary>
        public string CreditorTown { get; set; }

        /// <summary>
        /// Creditor country code (ISO 3166-1 alpha-2, e.g. "CH").
        /// </summary>
        public string CreditorCountryCode { get; set; }

        /// <summary>
        /// Reference type.
        /// </summary>
        public ReferenceType ReferenceType { get; set; }

        /// <summary>
        /// Prefix added to the payment reference number.
        /// </summary>
        public string ReferencePrefix { get; set; }

        /// <summary>
        /// Unstructured message template.
        /// </summary>
        public string MessageTemplate { get; set; }

        #endregion

        #region Language & Output

        /// <summary>
        /// Default bill language.
        /// </summary>
        public BillLanguage DefaultBillLanguage { get; set; }

        /// <summary>
        /// Character set / alphabet.
        /// </summary>
        public BillCharacterSet CharacterSet { get; set; }

        /// <summary>
        /// PDF output size.
        /// </summary>
        public PdfOutputSize PdfOutputSize { get; set; }

        #endregion

        #region Features

        /// <summary>
        /// Whether to send the QR-Bill by email.
        /// </summary>
        public bool SendQrBillEmail { get; set; }

        /// <summary>
        /// Whether to show the inline QR-Bill on the checkout completed page.
        /// </summary>
        public bool ShowOnCheckoutCompleted { get; set; }

        /// <summary>
        /// Whether to show the inline QR-Bill on the order detail page.
        /// </summary>
        public bool ShowOnOrderDetails { get; set; }

        /// <summary>
        /// Optional description text.
        /// </summary>
        public string DescriptionText { get; set; }

        /// <summary>
        /// Whether to skip the payment info step.
        /// </summary>
        public bool SkipPaymentInfo { get; set; }

        /// <summary>
        /// An additional fee to apply when this payment method is selected.
        /// </summary>
        public decimal AdditionalFee { get; set; }

        /// <summary>
        /// Whether the <see cref="AdditionalFee"/> value is specified in percents.
        /// </summary>
        public bool AdditionalFeePercentage { get; set; }

        /// <summary>
        /// Whether debug logging is enabled.
        /// </summary>
        public bool showDebugInfo { get; set; }

        /// <summary>
        /// Serial number of the plugin.
        /// </summary>
        public string SerialNumber { get; set; }

        #endregion
    }
}
