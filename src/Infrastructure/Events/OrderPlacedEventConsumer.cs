/*
 * Handles a placed order only when it is paid with this plugin's payment method. It loads the
 * store's settings, builds the QR-Bill data and records the result as order notes hidden from the
 * customer. A non-empty reference is saved on the order before the summary note is written.
 * Depending on the settings, it then emails the bill and writes a debug log line. Build errors
 * leave a note and a warning, and any exception is caught and logged so placing the order is never
 * interrupted.
 */
using MelveVo.Plugin.Payments.SwissQRBillPayment.Services;
using Nop.Core.Domain.Orders;
using Nop.Services.Events;
using Nop.Services.Logging;
using Nop.Services.Orders;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment.Infrastructure.Events;

/// <summary>
/// Represents the plugin event consumer on order placed event to generate the reference and send the QR-Bill email.
/// </summary>
public class OrderPlacedEventConsumer : IConsumer<OrderPlacedEvent>
{
    private readonly ILogger _logger;
    private readonly IOrderService _orderService;
    private readonly ISwissQRBillMessageService _swissQRBillMessageService;
    private readonly ISwissQRBillService _swissQRBillService;
    private readonly ZENDATRALogger _zendatraLogger;

    #region Ctor
    public OrderPlacedEventConsumer(
        ILogger logger,
        IOrderService orderService,
        ISwissQRBillMessageService swissQRBillMessageService,
        ISwissQRBillService swissQRBillService,
        ZENDATRALogger zendatraLogger)
    {
        _logger = logger;
        _orderService = orderService;
        _swissQRBillMessageService = swissQRBillMessageService;
        _swissQRBillService = swissQRBillService;
        _zendatraLogger = zendatraLogger;
    }
    #endregion

    #region Methods
    /// <summary>
    /// Adds an order note.
    /// </summary>
    /// <param name="order">The order.</param>
    /// <param name="note">The note.</param>
    /// <returns>A task that represents the asynchronous operation.</returns>
    private async Task AddOrderNoteAsync(Order order, string note)
    {
        // Every note added here is hidden from the customer and stamped with the current UTC time.
        await _orderService.InsertOrderNoteAsync(new OrderNote
        {
            OrderId = order.Id,
            Note = note,
            DisplayToCustomer = false,
            CreatedOnUtc = DateTime.UtcNow
        });
    }

    /// <summary>
    /// Handles the order placed event.
    /// </summary>
    /// <param name="eventMessage">The event</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task HandleEventAsync(OrderPlacedEvent eventMessage)
    {
        //check if our plugin is active
        if (eventMessage?.Order is not Order order || !string.Equals(order.PaymentMethodSystemName, PluginInfo.SystemName, StringComparison.InvariantCultureIgnoreCase))
            return;

        // Declared outside the try so the catch block can still read showDebugInfo; if loading the
        // settings throws, it stays null and the null-conditional check skips the debug log.
        SwissQRBillPaymentSettings? swissQrBillPaymentSettings = null;

        try
        {
            swissQrBillPaymentSettings = await _swissQRBillService.LoadSettingsAsync(order.StoreId);

            //build the QR-Bill data
            var data = await _swissQRBillService.BuildBillAsync(order, swissQrBillPaymentSettings);

            // A build error ends handling early, so no reference is stored and no email is sent;
            // only a note and a warning remain.
            if (data.HasError)
            {
                await AddOrderNoteAsync(order, $"{SwissQRBillDefaults.SystemName} - {data.Error}");

                await _logger.WarningAsync(
                    $"{SwissQRBillDefaults.SystemName}: order #{order.Id} - {data.Error}");

                return;
            }

            //store the referenz in AuthorizationTransactionId
            if (!string.IsNullOrEmpty(data.Reference))
            {
                // Skipped when the reference is empty, so any earlier AuthorizationTransactionId
                // is left unchanged.
                order.AuthorizationTransactionId = data.Reference;
                await _orderService.UpdateOrderAsync(order);
            }

            // With no reference the note shows "-"; otherwise it shows the reference type code, a
            // space, and the reference formatted for that type.
            var displayReference = string.IsNullOrEmpty(data.Reference)
                ? "-"
                : $"{data.ReferenceTypeCode} {_swissQRBillService.FormatReference(data.Reference, data.ReferenceTypeCode)}";

            await AddOrderNoteAsync(order,
                $"{SwissQRBillDefaults.SystemName} - {data.Currency} {_swissQRBillService.FormatAmount(data.Amount)} " +
                $"IBAN: {_swissQRBillService.FormatIban(data.Iban)} | {displayReference}");

            //send the invoice with QR-Bill attachment, if configured so
            if (swissQrBillPaymentSettings.SendQrBillEmail)
                await _swissQRBillMessageService.SendQrBillEmailAsync(order);

            // Reached only if sending the email did not throw, because a failure there jumps
            // straight to the catch block.
            if (swissQrBillPaymentSettings.showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync(
                    $"{SwissQRBillDefaults.SystemName}: OrderId: {order.Id}, reference: {data.Reference}, " +
                    $"amount: {data.Amount} {data.Currency}, QREmail: {swissQrBillPaymentSettings.SendQrBillEmail}");
            }
        }
        catch (Exception exc)
        {
            //NEVER break the checkout process for a plugin error
            try
            {
                // Wrapped in its own try with an empty catch, so a failing logger cannot let an
                // exception escape the handler.
                await _logger.ErrorAsync(
                    $"{SwissQRBillDefaults.SystemName}: unable to generate QR-Bill for order #{order.Id}: {exc.Message}", exc);

                if (swissQrBillPaymentSettings?.showDebugInfo == true)
                {
                    await _zendatraLogger.LogMessageAsync(
                    $"{SwissQRBillDefaults.SystemName}: OrderId: {order.Id} - {exc}");
                }
            }
            catch
            {
            }
        }
    }
    #endregion
}
