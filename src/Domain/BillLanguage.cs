/*
 * Languages available for the bill's text.
 */
namespace MelveVo.Plugin.Payments.SwissQRBillPayment.Domain
{
    public enum BillLanguage
    {
        German = 0,
        French = 1,
        Italian = 2,
        English = 3
    }
}
