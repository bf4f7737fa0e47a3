/*
 * Checks the bill documents over HTTP. An order placed through the store helper is fetched by its
 * order GUID, once as a PDF and once as an SVG. The admin configure form returns a sample PDF when
 * it is posted with the preview field. PDFs are checked by counting their page objects, and three
 * kinds of order are each expected to get Not Found.
 */
using System.Net;
using System.Text.RegularExpressions;
using Nop.Core.Domain.Orders;

namespace SwissQRBillPayment.Tests;

/// <summary>
/// The QR-bill as PDF and SVG: the order's routes and the admin preview.
/// </summary>
public class BillDocumentTests
{
    /// <summary>
    /// Decodes the PDF bytes as Latin-1, which maps each byte to one character, then counts the
    /// /Type /Page entries. The lookahead skips /Type /Pages and longer names, so a one-page bill
    /// together with its page tree gives 1.
    /// </summary>
    private static int PageCount(byte[] pdf) => Regex.Matches(System.Text.Encoding.Latin1.GetString(pdf), @"/Type\s*/Page(?![s\w])").Count;

    [Fact]
    public async Task OrderRoutes_AnswerThePdfAndTheSvg()
    {
        using var store = await new Store().ConfigureAsync();
        await store.PostAsync("/Home/SetLanguage", ("languageId", "2"));
        var order = await store.PlaceOrderAsync();

        // The PDF route takes the GUID with a .pdf ending, while the SVG route below takes it as a
        // query parameter.
        var pdf = await store.Client.GetAsync($"/MelveVo/SwissQRBillPayment/Pdf/{order.OrderGuid}.pdf");
        Assert.Equal("application/pdf", pdf.Content.Headers.ContentType.MediaType);
        Assert.Equal(1, PageCount(await pdf.Content.ReadAsByteArrayAsync()));

        var svg = await store.Client.GetAsync($"/Plugin.SwissQRBillPayment/Svg?orderGuid={order.OrderGuid}");
        Assert.Equal("image/svg+xml", svg.Content.Headers.ContentType.MediaType);
        Assert.Equal("inline", svg.Content.Headers.ContentDisposition.DispositionType);
        Assert.Contains("Zahlteil", await svg.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task OrderRoutes_AnswerNotFoundForUnknownOrdersOtherMethodsAndBillErrors()
    {
        using var store = await new Store().ConfigureAsync();
        var withoutBill = await store.PlaceOrderAsync(0);
        var otherMethod = new Order { OrderGuid = Guid.NewGuid(), PaymentMethodSystemName = "Payments.CheckMoneyOrder", CustomerCurrencyCode = "CHF", CurrencyRate = 1, OrderTotal = 10 };
        await store.InsertAsync(otherMethod);

        // Three orders all get the same status: a GUID that matches no order, an order of another
        // payment method, and a zero-total order that has no bill.
        foreach (var guid in new[] { Guid.NewGuid(), otherMethod.OrderGuid, withoutBill.OrderGuid })
            Assert.Equal(HttpStatusCode.NotFound, (await store.Client.GetAsync($"/MelveVo/SwissQRBillPayment/Pdf/{guid}.pdf")).StatusCode);
    }

    [Fact]
    public async Task Preview_GivesTheSamplePdfOrThePageWithTheErrors()
    {
        using var store = await new Store().InstallAsync();
        (string, string)[] Form(string iban) => new[]
        {
            ("Iban", iban), ("CreditorName", "Demo AG"), ("CreditorPostalCode", "8001"), ("CreditorTown", "Zürich"),
            ("CreditorCountryCode", "CH"), ("ReferenceTypeId", "1"), ("preview", "preview")
        };

        var preview = await store.PostAsync("/Admin/SwissQRBillPaymentSettings/Configure", Form(Store.Iban));
        Assert.Equal("application/pdf", preview.Content.Headers.ContentType.MediaType);
        Assert.Equal(1, PageCount(await preview.Content.ReadAsByteArrayAsync()));

        var page = await (await store.PostAsync("/Admin/SwissQRBillPaymentSettings/Configure", Form("DE89370400440532013000"))).Content.ReadAsStringAsync();
        Assert.Contains("The IBAN must be a Swiss (CH) or Liechtenstein (LI) IBAN.", page);
        Assert.Contains("name=\"Iban\"", page);
    }
}
