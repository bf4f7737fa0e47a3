/*
 * Gives the plug-in's fixed identity values: its system name, three more names, its module folder,
 * a release version and a release date. Each property builds its value anew on every read.
 */
namespace MelveVo.Plugin.Payments.SwissQRBillPayment
{
    public static class PluginInfo
    {
        public static string SystemName => "Payments.SwissQRBillPayment";
        public static string SystemName2 { get { return "SwissShipmentPaymentMsg"; } }
        public static string SystemName2All { get { return "Dormefen.SwissShipmentPaymentMsg"; } }
        public static string SystemName3 {get { return "SwissShipmentPaymentComplete"; } }


        /// <summary>
        /// Program.cs builds the same folder path from "Modules" and "Payments.SwissQRBillPayment"
        /// when it reads plugin.json and loads the plug-in assembly.
        /// </summary>
        public static string Folder => "Modules/Payments.SwissQRBillPayment";
        public static string ReleaseVersion => "1.0.0.0";
        public static DateTime NopCommerceReleaseDate => new DateTime(2025, 10, 20);
    }
}
