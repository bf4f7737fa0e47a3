/*
 * Shows a Swiss QR bill block to shoppers on the checkout-completed page and on their order
 * details page. InvokeAsync takes the order id from a CheckoutCompletedModel or from an
 * OrderDetailsModel, which also supplies print mode. It renders only when the order exists, is not
 * deleted, uses this plugin's method, belongs to the current customer, is pending and not
 * cancelled, and the store settings enable the block for that zone. It then builds the bill and
 * fills a model with localized texts, SVG and PDF URLs keyed by the order GUID, and formatted
 * payment details. Build errors go only to the debug log, while exceptions go to the main logger.
 */
using MelveVo.Plugin.Payments.SwissQRBillPayment.Domain;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Helpers;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Models;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using Nop.Web.Models.Checkout;
using Nop.Web.Models.Order;
using System;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment.Components
{
    [ViewComponent(Name = "SwissQRBillOrder")]
    public class SwissQRBillOrderViewComponent : NopViewComponent
    {
        /// <summary>
        /// This value is copied from the injected settings once, at construction, and every debug
        /// decision in this component reads it.
        /// </summary>
        private readonly bool _showDebugInfo;
        private readonly ILocalizationService _localizationService;
        private readonly ILogger _logger;
        private readonly ZENDATRALogger _zendatraLogger;
        private readonly IOrderService _orderService;
        private readonly ISwissQRBillService _swissQRBillService;
        private readonly IWorkContext _workContext;

        public SwissQRBillOrderViewComponent(
            ILocalizationService localizationService,
            ILogger logger,
            IOrderService orderService,
            ISwissQRBillService swissQRBillService,
            IWorkContext workContext,
            SwissQRBillPaymentSettings swissQRBillPaymentSettings,
            ZENDATRALogger zendatraLogger)
        {
            _localizationService = localizationService;
            _logger = logger;
            _orderService = orderService;
            _swissQRBillService = swissQRBillService;
            _workContext = workContext;
            _showDebugInfo = swissQRBillPaymentSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        /// <summary>
        /// Logs only when debug info is enabled and the extra logger was injected. Otherwise it
        /// completes without doing anything.
        /// </summary>
        private async Task LogDebugAsync(string message)
        {
            if (_showDebugInfo && _zendatraLogger != null)
                await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Prepends the public resource prefix, so "OrderTitle" is looked up as
        /// PublicResourcePrefix followed by "OrderTitle".
        /// </summary>
        private async Task<string> GetResourceAsync(string key)
        {
            return await _localizationService.GetResourceAsync(SwissQRBillDefaults.PublicResourcePrefix + key);
        }

        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
        {
            try
            {
                var orderId = 0;
                var printMode = false;
                // Selects the visibility setting checked later: this zone uses
                // ShowOnCheckoutCompleted, and every other zone uses ShowOnOrderDetails.
                var checkoutCompleted = string.Equals(widgetZone, PublicWidgetZones.CheckoutCompletedBottom, StringComparison.InvariantCultureIgnoreCase);

                // Any other additionalData, including null, leaves orderId at 0, so the next check
                // exits.
                if (additionalData is CheckoutCompletedModel checkoutModel)
                {
                    orderId = checkoutModel.OrderId;
                }
                else if (additionalData is OrderDetailsModel orderDetailsModel)
                {
                    orderId = orderDetailsModel.Id;
                    // Print mode comes only from order details and stays false on the
                    // checkout-completed page.
                    printMode = orderDetailsModel.PrintMode;
                }

                if (orderId <= 0)
                    return Content("");

                var order = await _orderService.GetOrderByIdAsync(orderId);
                if (order is null || order.Deleted)
                    return Content("");

                // Only for Swiss QR bill orders
                if (!string.Equals(order.PaymentMethodSystemName, PluginInfo.SystemName, StringComparison.InvariantCultureIgnoreCase))
                    return Content("");

                var customer = await _workContext.GetCurrentCustomerAsync();
                // The block is shown only to the customer who placed the order. Another customer,
                // or a missing current customer, gets nothing even with a valid order id.
                if (customer is null || order.CustomerId != customer.Id)
                    return Content("");

                // Only for orders awaiting payment (pending) and not cancelled
                if (order.PaymentStatus != PaymentStatus.Pending || order.OrderStatus == OrderStatus.Cancelled)
                    return Content("");

                // Settings are loaded for the order's store rather than the current one, and the
                // same settings instance is passed on to BuildBillAsync.
                var settings = await _swissQRBillService.LoadSettingsAsync(order.StoreId);
                if (checkoutCompleted ? !settings.ShowOnCheckoutCompleted : !settings.ShowOnOrderDetails)
                    return Content("");

                var data = await _swissQRBillService.BuildBillAsync(order, settings);
                // A failed build is skipped without showing anything to the shopper and is
                // recorded only when debug logging is on.
                if (data.HasError)
                {
                    await LogDebugAsync($"{PluginInfo.SystemName} SwissQRBillOrder {widgetZone} order {order.Id} skipped: {data.Error}");
                    return Content("");
                }

                // The amount text is built once and used both in the Intro format as {0} and as
                // AmountText.
                var amountText = data.Currency + " " + _swissQRBillService.FormatAmount(data.Amount);
                // The SVG and PDF routes are addressed by OrderGuid, not by the numeric order id.
                var model = new OrderQRBillModel
                {
                    OrderId = order.Id,
                    CustomOrderNumber = order.CustomOrderNumber,
                    Title = await GetResourceAsync("OrderTitle"),
                    Intro = string.Format(await GetResourceAsync("OrderIntro"), amountText),
                    SvgUrl = Url.RouteUrl(SwissQRBillDefaults.SvgRoute, new { orderGuid = order.OrderGuid }),
                    PdfUrl = Url.RouteUrl(SwissQRBillDefaults.PdfRoute, new { orderGuid = order.OrderGuid }),
                    Iban = _swissQRBillService.FormatIban(data.Iban),
                    Reference = _swissQRBillService.FormatReference(data.Reference, data.ReferenceTypeCode),
                    CreditorLines = data.CreditorLines,
                    AmountText = amountText,
                    Message = data.Message,
                    PrintMode = printMode
                };

                // The check avoids building the interpolated message when debug info is off.
                if (_showDebugInfo)
                    await LogDebugAsync($"{PluginInfo.SystemName} SwissQRBillOrder {widgetZone} order {order.Id}: block rendered, svgUrl={model.SvgUrl}, pdfUrl={model.PdfUrl}");

                // The view path comes from ResolveViewPathHelper, unlike the admin component,
                // which uses fixed paths under PluginInfo.Folder.
                var viewPath = await ResolveViewPathHelper.GetViewPathAsync("OrderQRBillBlock");
                return View(viewPath, model);
            }
            catch (Exception exc)
            {
                // The exception is logged with the widget zone and swallowed, so the storefront
                // page still renders without the block.
                await _logger.ErrorAsync($"{PluginInfo.SystemName} SwissQRBillOrder::GetBillData({widgetZone})-Exception: {exc.Message}", exc);
                return Content("");
            }
        }
    }
}
