using System;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Domain;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Core.Domain.Orders;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment.Controllers;

/// <summary>
/// Storefront endpoints that serve the rendered Swiss QR-bill PDF and SVG for an order.
/// </summary>
public class SwissQRBillPaymentController : BasePluginController
{
    #region Fields

    private readonly ILogger _logger;
    private readonly IOrderService _orderService;
    private readonly ISwissQRBillService _swissQRBillService;
    private readonly bool _showDebugInfo;
    private readonly ZENDATRALogger _zendatraLogger;

    #endregion

    #region Ctor

    public SwissQRBillPaymentController(ILogger logger,
        IOrderService orderService,
        ISwissQRBillService swissQRBillService,
        SwissQRBillPaymentSettings swissQRBillPaymentSettings,
        ZENDATRALogger zendatraLogger)
    {
        _logger = logger;
        _orderService = orderService;
        _swissQRBillService = swissQRBillService;
        _showDebugInfo = swissQRBillPaymentSettings.showDebugInfo;
        _zendatraLogger = zendatraLogger;
    }

    #endregion

    #region Methods

    /// <summary>Downloads the QR-bill as a PDF.</summary>
    public async Task<IActionResult> Pdf(Guid orderGuid)
    {
        var order = await GetOrderAsync(orderGuid);
        if (order == null)
            return NotFound();

        try
        {
            var data = await _swissQRBillService.BuildBillAsync(order);
            if (data.HasError)
            {
                await _logger.WarningAsync($"SwissQRBillPayment: order #{order.Id} cannot produce a bill ({data.Error}).");
                return NotFound();
            }

            var pdf = _swissQRBillService.RenderPdf(data);
            await LogMessageAsync($"SwissQRBillPayment: served PDF for order #{order.Id} ({pdf.Length} bytes).");

            SetCacheHeaders();
            return File(pdf, MimeTypes.ApplicationPdf, _swissQRBillService.GetPdfFileName(order));
        }
        catch (Exception exc)
        {
            await _logger.WarningAsync($"SwissQRBillPayment: PDF for order #{order.Id} could not be rendered: {exc.Message}", exc);
            return NotFound();
        }
    }

    /// <summary>Displays the QR-bill as an SVG.</summary>
    public async Task<IActionResult> Svg(Guid orderGuid)
    {
        var order = await GetOrderAsync(orderGuid);
        if (order == null)
            return NotFound();

        try
        {
            var data = await _swissQRBillService.BuildBillAsync(order);
            if (data.HasError)
            {
                await _logger.WarningAsync($"SwissQRBillPayment: order #{order.Id} cannot produce a bill ({data.Error}).");
                return NotFound();
            }

            var svg = _swissQRBillService.RenderSvg(data);
            await LogMessageAsync($"SwissQRBillPayment: served SVG for order #{order.Id} ({svg.Length} bytes).");

            SetCacheHeaders();
            Response.Headers[SwissQRBillDefaults.HeaderContentDisposition] = SwissQRBillDefaults.DispositionInline;
            return File(svg, MimeTypes.ImageSvgXml);
        }
        catch (Exception exc)
        {
            await _logger.WarningAsync($"SwissQRBillPayment: SVG for order #{order.Id} could not be rendered: {exc.Message}", exc);
            return NotFound();
        }
    }

    #endregion

    #region Private methods

    /// <summary>
    /// Loads the order and verifies it is addressed to this plugin. Returns null when the GUID is unknown
    /// or the order is not a Swiss QR-bill order, so the actions can answer with 404.
    /// </summary>
    private async Task<Order> GetOrderAsync(Guid orderGuid)
    {
        var order = orderGuid == Guid.Empty ? null : await _orderService.GetOrderByGuidAsync(orderGuid);

        return order is { Deleted: false } &&
            string.Equals(order.PaymentMethodSystemName, PluginInfo.SystemName, StringComparison.InvariantCultureIgnoreCase)
                ? order
                : null;
    }

    /// <summary>Applies the cache headers shared by both endpoints.</summary>
    private void SetCacheHeaders()
    {
        Response.Headers[SwissQRBillDefaults.HeaderCacheControl] = SwissQRBillDefaults.CacheControl;
        Response.Headers[SwissQRBillDefaults.HeaderVary] = SwissQRBillDefaults.VaryAcceptEncoding;
    }

    /// <summary>
    /// Logs the message through the plugin's ZENDATRALogger if debug info is enabled.
    /// </summary>
    /// <param name="message">The message to be logged.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    private async Task LogMessageAsync(string message)
    {
        if (_showDebugInfo && _zendatraLogger != null)
            await _zendatraLogger.LogMessageAsync(message);
    }

    #endregion
}
