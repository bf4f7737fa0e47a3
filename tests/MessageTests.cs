/*
 * Checks the e-mail and the tokens that a QR-bill order produces. Placing an order queues one
 * e-mail from the plug-in's template with the bill PDF attached. The token provider adds the
 * plug-in's tokens only for orders of this payment method, and the template editor lists those
 * tokens. A setting of the configured store decides whether the e-mail is sent at all.
 */
using MelveVo.Plugin.Payments.SwissQRBillPayment;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Services.Messages;

namespace SwissQRBillPayment.Tests;

/// <summary>
/// The QR-bill e-mail and the message tokens of QR-bill orders.
/// </summary>
public class MessageTests
{
    [Fact]
    public async Task PlacedOrder_QueuesTheQrBillEmailWithThePdfAndTheTokensReplaced()
    {
        using var store = await new Store().ConfigureAsync();
        // The creditor token is appended to the template body, so the e-mail shows the creditor
        // address with its lines joined by <br />.
        store.Table<MessageTemplate>().Single().Body += $"%{SwissQRBillDefaults.TokenCreditor}%";

        var order = await store.PlaceOrderAsync();

        var email = Assert.Single(store.Table<QueuedEmail>());
        Assert.Equal("susan@example.com", email.To);
        Assert.Contains("CH93 0076 2011 6238 5295 7", email.Body);
        Assert.Contains("Demo AG<br />Bahnhofstrasse 1<br />", email.Body);
        // The reference is expected in groups of four characters, the way a creditor reference is
        // formatted.
        Assert.Contains(string.Join(" ", order.AuthorizationTransactionId.Chunk(4).Select(c => new string(c))), email.Body);
        // No IBAN token may remain unreplaced in the body.
        Assert.DoesNotContain("%MelveVo.SwissQRBill.OrderPlaced.StoreOwnerNotification.IBAN%", email.Body);
        Assert.Equal($"QR_{order.CustomOrderNumber}.pdf", email.AttachmentFileName);
        // The attachment is written as a file in a folder named swiss-qrbills, and its content
        // starts with the PDF header.
        Assert.Equal("swiss-qrbills", Path.GetFileName(Path.GetDirectoryName(email.AttachmentFilePath)));
        Assert.StartsWith("%PDF", File.ReadAllText(email.AttachmentFilePath));
        Assert.Contains(store.Table<OrderNote>(), n => n.OrderId == order.Id && n.Note.Contains("has been sent with the PDF attached to susan@example.com"));
        Assert.Contains("susan@example.com", await store.GetAsync("/Home/QueuedEmails"));
    }

    [Fact]
    public async Task NoEmail_WhenSendQrBillEmailIsOff()
    {
        using var store = await new Store().ConfigureAsync(s => s.SendQrBillEmail = false);

        await store.PlaceOrderAsync();

        Assert.Empty(store.Table<QueuedEmail>());
    }

    [Fact]
    public async Task OrderMessage_CarriesThePluginTokensOfAQrBillOrderOnly()
    {
        using var store = await new Store().ConfigureAsync();
        var order = await store.PlaceOrderAsync();
        using var scope = store.Services.CreateScope();
        var tokenProvider = scope.ServiceProvider.GetRequiredService<IMessageTokenProvider>();

        var tokens = new List<Token>();
        await tokenProvider.AddOrderTokensAsync(tokens, order, 1);
        Assert.Equal("CH93 0076 2011 6238 5295 7", tokens.Single(t => t.Key == SwissQRBillDefaults.TokenIban).Value);
        Assert.Equal("CHF", tokens.Single(t => t.Key == SwissQRBillDefaults.TokenCurrency).Value);
        Assert.EndsWith($"/MelveVo/SwissQRBillPayment/Pdf/{order.OrderGuid}.pdf", (string)tokens.Single(t => t.Key == SwissQRBillDefaults.TokenPdfUrl).Value);

        var otherTokens = new List<Token>();
        // An order of another payment method gets none of the plug-in's tokens.
        await tokenProvider.AddOrderTokensAsync(otherTokens, new Order { PaymentMethodSystemName = "Payments.CheckMoneyOrder" }, 1);
        Assert.DoesNotContain(otherTokens, t => t.Key == SwissQRBillDefaults.TokenIban);
    }

    [Fact]
    public async Task TemplateEditor_IsOfferedTheTokensAsTheTemplateWritesThem()
    {
        using var store = await new Store().InstallAsync();

        var page = await store.GetAsync("/Admin/MessageTemplate/List");

        Assert.Contains($"<h2>{SwissQRBillDefaults.MessageTemplateName}</h2>", page);
        // The token must appear in the editor's token list, which is the part of the page after
        // the tokens class. It must also appear in the template body in the same %...% form.
        Assert.Contains("%MelveVo.SwissQRBill.OrderPlaced.StoreOwnerNotification.IBAN%", page[page.IndexOf("class=\"tokens\"")..]);
        Assert.Contains("%MelveVo.SwissQRBill.OrderPlaced.StoreOwnerNotification.IBAN%", SwissQRBillDefaults.MessageTemplateBody);
    }
}
