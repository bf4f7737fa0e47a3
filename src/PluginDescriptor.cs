/*
 * Fixed prefixes for this payment plug-in's resource names: an admin prefix, a public prefix, and
 * a mask without the trailing dot.
 */
namespace MelveVo.Plugin.Payments.SwissQRBillPayment
{
    public static class PluginDescriptor
    {
        public static string AdminResourcePrefix => "Admin.MelveVo.Plugin.Payments.SwissQRBillPayment.";
        public static string PublicResourcePrefix => "MelveVo.Plugin.Payments.SwissQRBillPayment.";
        public static string ResourceMask => "MelveVo.Plugin.Payments.SwissQRBillPayment";
    }
}
