/*
 * Contract for the QR-bill workflow, from per-store settings and their validation to building bill
 * data and rendering it. An order or a sample in a chosen language produces bill data. That data
 * feeds SVG and PDF rendering, saving the PDF to disk, and the formatting helpers.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
using Nop.Core.Domain.Orders;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Domain;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment.Services
{
    public interface ISwissQRBillService
    {
        Task<SwissQRBillPaymentSettings> LoadSettingsAsync(int storeId);

        Task<IList<string>> ValidateSettingsAsync(SwissQRBillPaymentSettings settings);

        /// <summary>
        /// The view component checks this before IsSupportedCurrency and warns when it is false.
        /// </summary>
        bool IsConfigured(SwissQRBillPaymentSettings settings);

        bool IsSupportedCurrency(string currencyCode);

        /// <summary>
        /// Derives a reference string from the settings and an order id.
        /// </summary>
        string CreateReference(SwissQRBillPaymentSettings settings, int orderId);

        /// <summary>
        /// settings is optional and defaults to null.
        /// </summary>
        Task<SwissQRBillData> BuildBillAsync(Order order, SwissQRBillPaymentSettings settings = null);

        Task<SwissQRBillData> BuildSampleBillAsync(SwissQRBillPaymentSettings settings, BillLanguage language);

        byte[] RenderSvg(SwissQRBillData data);

        byte[] RenderPdf(SwissQRBillData data);

        Task<string> SavePdfToDiskAsync(Order order, SwissQRBillData data);

        string FormatIban(string iban);

        /// <summary>
        /// Formatting depends on the reference type code as well as the reference itself.
        /// </summary>
        string FormatReference(string reference, string referenceTypeCode);

        string FormatAmount(decimal amount);

        string GetPdfFileName(Order order);
    }
}
