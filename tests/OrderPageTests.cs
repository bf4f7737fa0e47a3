/*
 * Checks where the QR-bill block appears. It shows on the completed and details pages of the
 * customer's own pending QR-bill order, but not on the payment-info page. The admin order page
 * shows buttons to download the PDF and to resend the e-mail. Orders are either placed through the
 * checkout or inserted directly with one field changed, so each case differs from a qualifying
 * order in a single way.
 */
using Nop.Core.Domain.Messages;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;

namespace SwissQRBillPayment.Tests;

/// <summary>
/// The QR-bill on the customer's order pages and on the admin order page.
/// </summary>
public class OrderPageTests
{
    /// <summary>
    /// This is the start of the block's markup, so its presence on a page means the block is shown.
    /// </summary>
    private const string Block = "<section class=\"swiss-qrbill";

    /// <summary>
    /// Builds a pending QR-bill order of customer 1 in CHF with a total of 20, lets the caller
    /// change one field, and saves it.
    /// </summary>
    private static async Task<Order> InsertOrderAsync(Store store, Action<Order> change)
    {
        var order = new Order
        {
            OrderGuid = Guid.NewGuid(), StoreId = 1, CustomerId = 1, CustomerLanguageId = 1, CustomerCurrencyCode = "CHF", CurrencyRate = 1,
            OrderTotal = 20, PaymentMethodSystemName = "Payments.SwissQRBillPayment", PaymentStatus = PaymentStatus.Pending
        };
        change(order);
        await store.InsertAsync(order);
        return order;
    }

    [Fact]
    public async Task OrderPages_ShowTheBlockOfTheCustomersOwnPendingQrBillOrder()
    {
        using var store = await new Store().ConfigureAsync();
        var order = await store.PlaceOrderAsync();

        var completed = await store.GetAsync($"/Checkout/Completed/{order.Id}");
        Assert.Contains(Block, completed);
        Assert.Contains($"/MelveVo/SwissQRBillPayment/Pdf/{order.OrderGuid}.pdf", completed);
        Assert.Contains("CH93 0076 2011 6238 5295 7", await store.GetAsync($"/Order/Details/{order.Id}"));
        // With print=true the details page leaves out the PDF link.
        Assert.DoesNotContain("class=\"pdf\"", await store.GetAsync($"/Order/Details/{order.Id}?print=true"));

        var paymentInfo = await store.GetAsync("/Checkout/PaymentInfo");
        Assert.Contains("swiss-qrbill-payment-info", paymentInfo);
        Assert.DoesNotContain(Block, paymentInfo);
    }

    [Fact]
    public async Task OrderPages_ShowNothingForOtherMethodsCustomersPaidCancelledOrSwitchedOff()
    {
        // The setting is turned off so that the details page of a placed order shows no block.
        using var store = await new Store().ConfigureAsync(s => s.ShowOnOrderDetails = false);
        // The orders differ from one that shows the block by method, customer, payment status and
        // order status, in that order.
        var orders = new[]
        {
            await InsertOrderAsync(store, o => o.PaymentMethodSystemName = "Payments.CheckMoneyOrder"),
            await InsertOrderAsync(store, o => o.CustomerId = 2),
            await InsertOrderAsync(store, o => o.PaymentStatus = PaymentStatus.Paid),
            await InsertOrderAsync(store, o => o.OrderStatus = OrderStatus.Cancelled)
        };

        foreach (var order in orders)
            Assert.DoesNotContain(Block, await store.GetAsync($"/Checkout/Completed/{order.Id}"));
        Assert.DoesNotContain(Block, await store.GetAsync($"/Order/Details/{(await store.PlaceOrderAsync()).Id}"));
    }

    [Fact]
    public async Task AdminOrderPage_ShowsTheButtonsAndTheDetails()
    {
        using var store = await new Store().ConfigureAsync();
        var order = await store.PlaceOrderAsync();

        var page = await store.GetAsync($"/Admin/Order/Edit/{order.Id}");

        Assert.Contains($"href=\"/Admin/SwissQRBillPaymentSettings/DownloadPdf/{order.Id}\"", page);
        Assert.Contains($"method=\"post\" action=\"/Admin/SwissQRBillPaymentSettings/ResendEmail/{order.Id}\"", page);
        Assert.Contains("<dd class=\"iban\">CH93 0076 2011 6238 5295 7</dd>", page);
    }

    [Fact]
    public async Task AdminDownloadAndResend_GiveThePdfAndAnotherEmail()
    {
        using var store = await new Store().ConfigureAsync();
        var order = await store.PlaceOrderAsync();

        var pdf = await store.Client.GetAsync($"/Admin/SwissQRBillPaymentSettings/DownloadPdf/{order.Id}");
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType.MediaType);

        var page = await (await store.PostAsync($"/Admin/SwissQRBillPaymentSettings/ResendEmail/{order.Id}")).Content.ReadAsStringAsync();
        Assert.Contains("The QR-bill e-mail has been queued.", page);
        // One e-mail comes from placing the order and the second from the resend.
        Assert.Equal(2, store.Table<QueuedEmail>().Count());
    }

    [Fact]
    public async Task AdminDownload_OfAnOrderWithoutBill_ShowsTheError()
    {
        using var store = await new Store().ConfigureAsync();
        // A zero total gives no bill, so the download shows an error page that links back to the
        // order.
        var order = await store.PlaceOrderAsync(0);

        var page = await store.GetAsync($"/Admin/SwissQRBillPaymentSettings/DownloadPdf/{order.Id}");

        Assert.Contains("The QR-bill PDF could not be created", page);
        Assert.Contains($"Edit order {order.Id}", page);
    }
}
