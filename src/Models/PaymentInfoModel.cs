using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment.Models;

/// <summary>
/// Represents a SwissQRBill payment info model
/// </summary>
public record PaymentInfoModel : BaseNopModel
{
    #region Properties
    /// <summary>
    /// Gets or sets the desciption text
    /// </summary>
    public string? DescriptionText { get; set; }
    /// <summary>
    /// Gets or sets the payment warnings (for example when billing country is not supported for QR-Bill)
    /// </summary>
    public IList<string> Warnings { get; set; }
    #endregion

    public PaymentInfoModel()
    {
        Warnings = new List<string>();
    }
}
