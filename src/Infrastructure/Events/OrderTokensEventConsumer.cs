using MelveVo.Plugin.Payments.SwissQRBillPayment.Services;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Services.Events;
using Nop.Services.Logging;
using Nop.Services.Messages;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment.Infrastructure.Events;

/// <summary>
/// Represents the message token event consumer that provides dynamic message tokens for the QR-Bill creditor, reference and amount
/// </summary>
public class OrderTokensEventConsumer :
    IConsumer<EntityTokensAddedEvent<Order, Token>>,
    IConsumer<AdditionalTokensAddedEvent>
{
    private readonly ILogger _logger;
    private readonly ISwissQRBillMessageService _swissQRBillMessageService;
    private readonly ISwissQRBillService _swissQRBillService;

    #region Ctor
    public OrderTokensEventConsumer(
        ILogger logger,
        ISwissQRBillMessageService swissQRBillMessageService,
        ISwissQRBillService swissQRBillService)
    {
        _logger = logger;
        _swissQRBillMessageService = swissQRBillMessageService;
        _swissQRBillService = swissQRBillService;
    }
    #endregion

    #region Methods
    /// <summary>
    /// Handles the EntityTokensAddedEvent<Order, Token> event to add dynamic message tokens for the generated QR-Bill data based on order entity
    /// </summary>
    /// <param name="eventMessage">The event</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public async Task HandleEventAsync(EntityTokensAddedEvent<Order, Token> eventMessage)
    {
        if (eventMessage?.Entity is not Order order || eventMessage.Tokens is not IList<Token> tokens)
            return;

        //is the order handled by our plugin?
        if (!string.Equals(order.PaymentMethodSystemName, PluginInfo.SystemName, StringComparison.InvariantCultureIgnoreCase))
            return;

        //are the plugin tokens already added?
        if (tokens.Any(token => string.Equals(token.Key, SwissQRBillDefaults.TokenIban, StringComparison.Ordinal)))
            return;

        try
        {
            var data = await _swissQRBillService.BuildBillAsync(order);

            foreach (var token in await _swissQRBillMessageService.GetPluginTokensAsync(order, data))
                tokens.Add(token);
        }
        catch (Exception exc)
        {
            //a token error must not break the message creation
            await _logger.ErrorAsync(
                $"{SwissQRBillDefaults.SystemName}: unable to create message tokens for order #{order.Id}: {exc.Message}", exc);
        }
    }

    /// <summary>
    /// Handles the AdditionalTokensAddedEvent event to expose the plugin token names in the token lists of the message template editor
    /// </summary>
    /// <param name="eventMessage">The event</param>
    /// <returns>A task that represents the asynchronous operation</returns>
    public Task HandleEventAsync(AdditionalTokensAddedEvent eventMessage)
    {
        if (eventMessage == null)
            return Task.CompletedTask;

        var tokenGroups = eventMessage.TokenGroups?.ToList();
        if (tokenGroups == null || !tokenGroups.Any() || tokenGroups.Contains(TokenGroupNames.OrderTokens))
            eventMessage.AddTokens(SwissQRBillDefaults.AllTokens);

        return Task.CompletedTask;
    }
    #endregion
}
