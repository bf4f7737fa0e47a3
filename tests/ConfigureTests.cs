/*
 * Checks the admin configure page by posting the settings form over HTTP. The tests cover the
 * fields and messages the page shows, how posted values are normalized on save, and the debug log
 * an order writes when debugging is on. Form gives a full settings post with the save button, and
 * each test appends its own extra fields to it.
 */
using MelveVo.Plugin.Payments.SwissQRBillPayment;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Domain;
using Microsoft.Extensions.DependencyInjection;
using Nop.Services.Configuration;

namespace SwissQRBillPayment.Tests;

/// <summary>
/// The admin configure page: settings, licence and debug log.
/// </summary>
public class ConfigureTests
{
    private const string Url = "/Admin/SwissQRBillPaymentSettings/Configure";

    /// <summary>
    /// The extra pairs are appended after the defaults rather than merged, so a key already present
    /// appears twice in the post.
    /// </summary>
    private static (string, string)[] Form(params (string, string)[] changes) => new[]
    {
        ("Iban", "ch93 0076 2011 6238 5295 7"), ("CreditorName", "Demo AG"), ("CreditorStreet", "Bahnhofstrasse"), ("CreditorHouseNumber", "1"),
        ("CreditorPostalCode", "8001"), ("CreditorTown", "Zürich"), ("CreditorCountryCode", "CH"), ("ReferenceTypeId", "1"),
        ("ReferencePrefix", "ab-1"), ("AdditionalFee", "2.5"), ("Locales[0].LanguageId", "1"), ("Locales[0].DescriptionText", "Pay within 30 days"),
        ("Locales[1].LanguageId", "2"), ("Locales[1].DescriptionText", ""), ("save", "save")
    }.Concat(changes).ToArray();

    [Fact]
    public async Task ConfigurePage_ShowsTheFieldsLicenceAndTheErrorOfAnEmptyIban()
    {
        using var store = await new Store().InstallAsync();

        var page = await store.GetAsync(Url);

        foreach (var field in new[] { "Iban", "CreditorCountryCode", "ReferenceTypeId", "Locales[1].DescriptionText", "SerialNumber" })
            Assert.Contains($"name=\"{field}\"", page);
        Assert.Contains("<option selected=\"selected\" value=\"CH\">Switzerland</option>", page);
        Assert.Contains("<span class=\"license-status\">Unregistered</span>", page);
        // A fresh install has no IBAN, so the page shows this error.
        Assert.Contains("<div class=\"notification error\">Enter the IBAN or QR-IBAN of the creditor.</div>", page);
        // The home page carries a link to the configure page.
        Assert.Contains($"href=\"http://localhost{Url}\"", await store.GetAsync("/"));

        await store.ConfigureAsync(s => s.ReferenceType = ReferenceType.NoReference);
        // With no reference type, the sample reference is replaced by this note.
        Assert.Contains("<em class=\"sample-reference\">No reference: the bill carries the message only.</em>", await store.GetAsync(Url));
    }

    [Fact]
    public async Task Save_StoresTheSettingsAndTheLocalizedDescription()
    {
        using var store = await new Store().InstallAsync();

        var page = await (await store.PostAsync(Url, Form(("SkipPaymentInfo", "true")))).Content.ReadAsStringAsync();

        Assert.Contains("The settings have been saved.", page);
        Assert.Contains("<svg", page);
        using var scope = store.Services.CreateScope();
        var settings = await scope.ServiceProvider.GetRequiredService<ISettingService>().LoadSettingAsync<SwissQRBillPaymentSettings>();
        // The IBAN is stored upper-cased without spaces, and the prefix ab-1 loses its hyphen and
        // becomes AB1.
        Assert.Equal(("CH9300762011623852957", "AB1", 2.5M), (settings.Iban, settings.ReferencePrefix, settings.AdditionalFee));
        Assert.Contains("Pay within 30 days", await store.GetAsync("/Checkout/PaymentInfo"));
        // With SkipPaymentInfo posted, the payment-method page no longer links to the payment-info
        // step.
        Assert.DoesNotContain("/Checkout/PaymentInfo", await store.GetAsync("/Checkout/PaymentMethod"));
    }

    [Fact]
    public async Task DebugLog_IsWrittenDownloadedAndCleared()
    {
        using var store = await new Store().InstallAsync();
        // The log is cleared first so that only text written during this test can satisfy the
        // check below.
        await store.GetAsync("/Admin/SwissQRBillPaymentSettings/ClearLogFile");
        // Debugging is switched on together with the save, so that placing the order writes to the
        // log.
        await store.PostAsync(Url, Form(("showDebugInfo", "true")));

        await store.PlaceOrderAsync();

        var log = await store.Client.GetAsync("/Admin/SwissQRBillPaymentSettings/GetLogFile");
        Assert.Equal("text/plain", log.Content.Headers.ContentType.MediaType);
        Assert.Contains("QR bill debug info", await log.Content.ReadAsStringAsync());

        await store.GetAsync("/Admin/SwissQRBillPaymentSettings/ClearLogFile");
        Assert.DoesNotContain("QR bill debug info", await store.GetAsync("/Admin/SwissQRBillPaymentSettings/GetLogFile"));
    }
}
