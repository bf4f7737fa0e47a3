using Nop.Web.Framework.Models;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment.Models;

/// <summary>
/// Represents a SwissQRBill model
/// </summary>
public record OrderQRBillModel : BaseNopModel
{
    #region Properties
    /// <summary>
    /// Gets or sets the Nop order id
    /// </summary>
    public int OrderId { get; set; }
    /// <summary>
    /// Gets or sets the custom order number
    /// </summary>
    public string? CustomOrderNumber { get; set; }
    /// <summary>
    /// Gets or sets the resource for the Qr-Bill title
    /// </summary>
    public string? Title { get; set; }
    /// <summary>
    /// Gets or sets the resource for the Qr-Bill intro text
    /// </summary>
    public string? Intro { get; set; }
    /// <summary>
    /// Gets or sets the url to fetch the SVG Qr-Bill
    /// </summary>
    public string? SvgUrl { get; set; }
    /// <summary>
    /// Gets or sets the url to fetch the PDF Qr-Bill
    /// </summary>
    public string? PdfUrl { get; set; }
    /// <summary>
    /// Gets or sets the IBAN/QR-IBAN text
    /// </summary>
    public string? Iban { get; set; }
    /// <summary>
    /// Gets or sets the reference text
    /// </summary>
    public string? Reference { get; set; }
    /// <summary>
    /// Gets or sets the creditor information text lines
    /// </summary>
    public IList<string> CreditorLines { get; set; }
    /// <summary>
    /// Gets or sets the amount text
    /// </summary>
    public string? AmountText { get; set; }
    /// <summary>
    /// Gets or sets the additional message text
    /// </summary>
    public string? Message { get; set; }
    /// <summary>
    /// Gets or sets a value indicating whether the QR-Bill block should render in print mode
    /// </summary>
    public bool PrintMode { get; set; }
    #endregion

    public OrderQRBillModel()
    {
        CreditorLines = new List<string>();
    }
}
