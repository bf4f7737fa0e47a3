/*
 * Kinds of payment reference a bill can carry, including none.
 */
namespace MelveVo.Plugin.Payments.SwissQRBillPayment.Domain
{
    public enum ReferenceType
    {
        QrReference = 0,
        CreditorReference = 1,
        NoReference = 2
    }
}
