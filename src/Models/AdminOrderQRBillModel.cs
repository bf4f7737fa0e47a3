/*
 * Mutable record deriving from BaseNopModel that holds one order's QR bill data: links, payment
 * details, creditor address lines and display flags.
 */
using Nop.Web.Framework.Models;
using System.Collections.Generic;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment.Models
{
    public record AdminOrderQRBillModel : BaseNopModel
    {
        #region Properties
        public int OrderId { get; set; }
        /// <summary>
        /// The default! initializer only silences nullable warnings, so these strings stay null at
        /// runtime until they are assigned.
        /// </summary>
        public string DownloadUrl { get; set; } = default!;
        public string ResendUrl { get; set; } = default!;
        public bool CanResend { get; set; }
        public string Error { get; set; } = default!;
        public string Iban { get; set; } = default!;
        public string Reference { get; set; } = default!;
        public string ReferenceTypeCode { get; set; } = default!;
        public string AmountText { get; set; } = default!;
        public string Language { get; set; } = default!;
        public string Message { get; set; } = default!;
        /// <summary>
        /// Starts as an empty list, so lines can be added without a null check unless the list is
        /// replaced.
        /// </summary>
        public IList<string> CreditorLines { get; set; } = new List<string>();
        public bool IsPaid { get; set; }
        public string HideBlockAttributeName { get; set; } = default!;
        public bool HideBlock { get; set; }
        #endregion
    }
}
