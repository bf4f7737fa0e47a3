/*
 * Whether PDF output is a full A4 sheet or the bill alone.
 */
namespace MelveVo.Plugin.Payments.SwissQRBillPayment.Domain
{
    public enum PdfOutputSize
    {
        A4Sheet = 0,
        QrBillOnly = 1
    }
}
