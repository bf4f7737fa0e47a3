/*
 * Renders the Swiss QR bill panel on admin order pages for orders paid with this plugin's payment
 * method. InvokeAsync runs a chain of guards first: the additional data must be an OrderModel with
 * a positive id, the user needs ManageOrders, vendors are excluded, and the order must exist, not
 * be deleted and carry this plugin's system name. The buttons zone gets a model holding only the
 * download and resend links. The info-block zone also builds the bill, fills in its formatted
 * details or a localized error, and reads the admin's hide-block preference. Any exception is
 * logged and the widget renders nothing.
 */
using MelveVo.Plugin.Payments.SwissQRBillPayment.Domain;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Helpers;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Models;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Services.Common;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Models.Orders;
using Nop.Web.Framework.Components;
using Nop.Web.Framework.Infrastructure;
using System;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment.Components
{
    [ViewComponent(Name = "SwissQRBillAdminOrder")]
    public class SwissQRBillAdminOrderViewComponent : NopViewComponent
    {
        /// <summary>
        /// Generic attribute key stored on the current customer that records whether the block is
        /// hidden. The same key is passed to the view through HideBlockAttributeName.
        /// </summary>
        private const string HideBlockAttrName = "SwissQRBillPayment.OrderPage.HideQRBillBlock";

        private readonly IGenericAttributeService _genericAttributeService;
        private readonly ILocalizationService _localizationService;
        private readonly ILogger _logger;
        private readonly IOrderService _orderService;
        private readonly IPermissionService _permissionService;
        private readonly ISwissQRBillService _swissQRBillService;
        private readonly IWorkContext _workContext;

        public SwissQRBillAdminOrderViewComponent(
            IGenericAttributeService genericAttributeService,
            ILocalizationService localizationService,
            ILogger logger,
            IOrderService orderService,
            IPermissionService permissionService,
            ISwissQRBillService swissQRBillService,
            IWorkContext workContext)
        {
            _genericAttributeService = genericAttributeService;
            _localizationService = localizationService;
            _logger = logger;
            _orderService = orderService;
            _permissionService = permissionService;
            _swissQRBillService = swissQRBillService;
            _workContext = workContext;
        }

        public async Task<IViewComponentResult> InvokeAsync(string widgetZone, object additionalData)
        {
            try
            {
                // The pattern check fails on null and on any other model type, so zones that pass
                // something other than an OrderModel get no output.
                if (additionalData is not OrderModel orderModel || orderModel.Id <= 0)
                    return Content("");
                if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageOrders))
                    return Content("");
                // Vendors are turned away even when they hold ManageOrders, so only store-level
                // admins see the block.
                if (await _workContext.GetCurrentVendorAsync() != null)
                    return Content("");

                var order = await _orderService.GetOrderByIdAsync(orderModel.Id);
                if (order is null || order.Deleted)
                    return Content("");
                // This is a case-insensitive match on the payment system name, so orders paid any
                // other way get no block.
                if (!string.Equals(order.PaymentMethodSystemName, PluginInfo.SystemName, StringComparison.InvariantCultureIgnoreCase))
                    return Content("");

                var model = new AdminOrderQRBillModel
                {
                    OrderId = order.Id,
                    DownloadUrl = Url.Action("DownloadPdf", "SwissQRBillPaymentSettings", new { area = "Admin", id = order.Id }),
                    ResendUrl = Url.Action("ResendEmail", "SwissQRBillPaymentSettings", new { area = "Admin", id = order.Id }),
                    CanResend = await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageOrders),
                    IsPaid = order.PaymentStatus == Nop.Core.Domain.Payments.PaymentStatus.Paid
                };

                // The buttons zone returns before BuildBillAsync, so rendering the buttons never
                // triggers a bill build and never shows a build error.
                if (string.Equals(widgetZone, AdminWidgetZones.OrderDetailsButtons, StringComparison.InvariantCultureIgnoreCase))
                    return View(PluginInfo.Folder + "/Views/AdminOrderActions.cshtml", model);

                // Full bill details only appear / get computed on the info-block widget.
                var data = await _swissQRBillService.BuildBillAsync(order, settings: null);
                // On failure only Error is set, with the service's message as {0} in the localized
                // BuildError format. The bill fields keep their defaults, and the block is still
                // rendered so the admin sees the error.
                if (data.HasError)
                {
                    model.Error = string.Format(
                        await _localizationService.GetResourceAsync(SwissQRBillDefaults.AdminResourcePrefix + "BuildError"),
                        data.Error);
                }
                else
                {
                    model.Iban = _swissQRBillService.FormatIban(data.Iban);
                    model.Reference = _swissQRBillService.FormatReference(data.Reference, data.ReferenceTypeCode);
                    model.ReferenceTypeCode = data.ReferenceTypeCode;
                    // The currency code and the service-formatted amount are joined with a single
                    // space.
                    model.AmountText = data.Currency + " " + _swissQRBillService.FormatAmount(data.Amount);
                    model.Language = SwissQRBillLanguageHelper.GetDisplayName(data.Language);
                    model.Message = data.Message;
                    model.CreditorLines = data.CreditorLines;
                }

                var customer = await _workContext.GetCurrentCustomerAsync();
                model.HideBlockAttributeName = HideBlockAttrName;
                // The flag is read for the signed-in admin rather than the order's customer, so
                // hiding the block is a per-admin preference. An unset attribute reads as false,
                // which shows the block.
                model.HideBlock = await _genericAttributeService.GetAttributeAsync<bool>(customer, HideBlockAttrName);

                return View(PluginInfo.Folder + "/Views/AdminOrderQRBillBlock.cshtml", model);
            }
            catch (Exception exc)
            {
                // The exception is logged with the widget zone and then swallowed, so a failure
                // here leaves the rest of the admin order page intact.
                await _logger.ErrorAsync($"{PluginInfo.SystemName} SwissQRBillAdminOrder::GetBillData({widgetZone})-Exception: {exc.Message}", exc);
                return Content("");
            }
        }
    }
}
