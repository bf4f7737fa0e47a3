/*
 * Character set options a bill can be restricted to.
 */
namespace MelveVo.Plugin.Payments.SwissQRBillPayment.Domain
{
    public enum BillCharacterSet
    {
        Latin1Subset = 0,
        ExtendedLatin = 1
    }
}
