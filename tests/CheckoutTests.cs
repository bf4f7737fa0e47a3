/*
 * Checks the payment method as the checkout sees it: whether it is offered, the fee it adds, the
 * state and notes of the order it places, and the results of the operations it does not carry out.
 * Most tests start from a store that the helper has installed or configured, and read the checkout
 * pages as HTML.
 */
using MelveVo.Plugin.Payments.SwissQRBillPayment;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Payments;
using Nop.Services.Plugins;

namespace SwissQRBillPayment.Tests;

/// <summary>
/// The payment method at the checkout and the order it places.
/// </summary>
public class CheckoutTests
{
    /// <summary>
    /// This is the payment-method page's text when no method is offered, so its presence means the
    /// QR-bill method is hidden.
    /// </summary>
    private const string Hidden = "No payment method is available.";

    [Fact]
    public async Task PaymentMethod_IsHiddenUntilConfiguredAndForOtherCurrencies()
    {
        using var store = await new Store().InstallAsync();
        Assert.Contains(Hidden, await store.GetAsync("/Checkout/PaymentMethod"));

        await store.ConfigureAsync();
        var page = await store.GetAsync("/Checkout/PaymentMethod");
        Assert.DoesNotContain(Hidden, page);
        Assert.Contains("Pay by Swiss QR-bill", page);

        // Currency 2 keeps the method on offer, while currency 3 hides it.
        await store.PostAsync("/Home/SetCurrency", ("currencyId", "2"));
        Assert.DoesNotContain(Hidden, await store.GetAsync("/Checkout/PaymentMethod"));

        await store.PostAsync("/Home/SetCurrency", ("currencyId", "3"));
        Assert.Contains(Hidden, await store.GetAsync("/Checkout/PaymentMethod"));
    }

    [Theory]
    [InlineData(false, "5.00")]
    [InlineData(true, "10.00")]
    public async Task Fee_IsFixedOrAPercentOfTheSubtotal(bool percentage, string fee)
    {
        // With a fee of 5 and a subtotal of 200, the fixed fee shows as 5.00 and the percentage
        // fee as 5% of 200, which is 10.00.
        using var store = await new Store().ConfigureAsync(s => (s.AdditionalFee, s.AdditionalFeePercentage) = (5, percentage));

        Assert.Contains($"<span class=\"fee\">{fee}</span>", await store.GetAsync("/Checkout/PaymentMethod?subTotal=200"));
    }

    [Fact]
    public async Task ConfirmedOrder_IsPendingWithItsReferenceAndNote()
    {
        using var store = await new Store().ConfigureAsync();

        var order = await store.PlaceOrderAsync(149.90M);

        Assert.Equal(PaymentStatus.Pending, order.PaymentStatus);
        // The reference is RF, two check digits and the order ID. Cutting out the characters at
        // index 2 and 3 therefore leaves RF followed by the ID.
        Assert.Equal("RF" + order.Id, order.AuthorizationTransactionId[..2] + order.AuthorizationTransactionId[4..]);
        Assert.Contains(store.Table<OrderNote>(), n => n.OrderId == order.Id && n.Note.Contains("CHF 149.90 IBAN: CH93 0076 2011 6238 5295 7"));
    }

    [Fact]
    public async Task OrderWithoutBill_GetsTheErrorAsNoteAndNoReference()
    {
        using var store = await new Store().ConfigureAsync();

        // A zero total gives no bill, so the order gets no reference and its note carries the
        // error instead.
        var order = await store.PlaceOrderAsync(0);

        Assert.Null(order.AuthorizationTransactionId);
        Assert.Contains(store.Table<OrderNote>(), n => n.OrderId == order.Id && n.Note.Contains("outside the range of a QR-bill"));
    }

    [Fact]
    public async Task CaptureRefundVoidAndRecurring_AnswerWithTheirErrors()
    {
        using var store = await new Store().InstallAsync();
        using var scope = store.Services.CreateScope();
        var method = (IPaymentMethod)scope.ServiceProvider.GetRequiredService<BasePlugin>();

        // Each of the five operations returns an unsuccessful result for an empty request.
        Assert.False((await method.CaptureAsync(new CapturePaymentRequest())).Success);
        Assert.False((await method.RefundAsync(new RefundPaymentRequest())).Success);
        Assert.False((await method.VoidAsync(new VoidPaymentRequest())).Success);
        Assert.False((await method.ProcessRecurringPaymentAsync(new ProcessPaymentRequest())).Success);
        Assert.False((await method.CancelRecurringPaymentAsync(new CancelRecurringPaymentRequest())).Success);
    }
}
