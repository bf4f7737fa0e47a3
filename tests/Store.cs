/*
 * Hosts the web app in memory for tests and drives it over HTTP through one shared client, while
 * reading and writing the database directly through the host's repositories. A test typically
 * calls InstallAsync or ConfigureAsync first, then PlaceOrderAsync, which posts the checkout form
 * and reads back the newest order. Settings are written through the setting service inside a scope
 * of their own.
 */
using MelveVo.Plugin.Payments.SwissQRBillPayment;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Domain;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Domain.Orders;
using Nop.Data;
using Nop.Services.Configuration;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SwissQRBillPayment.Tests;

/// <summary>
/// The start with a store of its own, driven through its pages as a shop owner and a customer would.
/// </summary>
public class Store : WebApplicationFactory<Program>
{
    /// <summary>
    /// IBAN that ConfigureAsync stores as the creditor account, so tests can compare output against
    /// it.
    /// </summary>
    public const string Iban = "CH9300762011623852957";

    private HttpClient _client;

    /// <summary>
    /// Created on first use, so every request from this store goes through the same client and its
    /// cookies.
    /// </summary>
    public HttpClient Client => _client ??= CreateClient();

    /// <summary>
    /// Reads the database directly, bypassing the pages, so tests can check what a request stored.
    /// </summary>
    public IQueryable<T> Table<T>() where T : Nop.Core.BaseEntity => Services.GetRequiredService<IRepository<T>>().Table;

    public Task InsertAsync<T>(T entity) where T : Nop.Core.BaseEntity => Services.GetRequiredService<IRepository<T>>().InsertAsync(entity);

    public async Task<string> GetAsync(string url)
    {
        var response = await Client.GetAsync(url);
        // A failing status throws here, so a page error fails the test instead of returning an
        // error body.
        response.EnsureSuccessStatusCode();
        return await response.Content.ReadAsStringAsync();
    }

    public async Task<HttpResponseMessage> PostAsync(string url, params (string Key, string Value)[] form)
    {
        // The status is not checked, so tests can assert on failed posts; fields are sent in the
        // given order, and a repeated key is sent twice.
        return await Client.PostAsync(url, new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Key, f.Value))));
    }

    public async Task<Store> InstallAsync()
    {
        (await PostAsync("/Home/Install")).EnsureSuccessStatusCode();
        // Returning the store lets setup calls be chained.
        return this;
    }

    /// <summary>
    /// Installs the plug-in and stores a complete creditor, as the configure page would
    /// </summary>
    public async Task<Store> ConfigureAsync(Action<SwissQRBillPaymentSettings> change = null)
    {
        await InstallAsync();
        // The scope disposes the scoped setting service once the settings are saved.
        using var scope = Services.CreateScope();
        var settingService = scope.ServiceProvider.GetRequiredService<ISettingService>();
        var settings = await settingService.LoadSettingAsync<SwissQRBillPaymentSettings>();
        settings.Iban = Iban;
        settings.CreditorName = "Demo AG";
        settings.CreditorStreet = "Bahnhofstrasse";
        settings.CreditorHouseNumber = "1";
        settings.CreditorPostalCode = "8001";
        settings.CreditorTown = "Zürich";
        settings.CreditorCountryCode = "CH";
        settings.ReferenceType = ReferenceType.CreditorReference;
        // Runs after the defaults, so a test can override any field, such as ReferenceType, before
        // the single save.
        change?.Invoke(settings);
        await settingService.SaveSettingAsync(settings);
        return this;
    }

    /// <summary>
    /// Confirms an order of that total in the working currency and gives it back
    /// </summary>
    public async Task<Order> PlaceOrderAsync(decimal total = 149.90M)
    {
        // Invariant culture sends 149.90 as "149.90", never "149,90", whatever the test machine's
        // culture is.
        var response = await PostAsync("/Checkout/Confirm", ("total", total.ToString(System.Globalization.CultureInfo.InvariantCulture)),
            ("billingAddress.FirstName", "Susan"), ("billingAddress.LastName", "Parson"), ("billingAddress.Email", "susan@example.com"),
            ("billingAddress.Address1", "Rosengasse 12"), ("billingAddress.ZipPostalCode", "4051"), ("billingAddress.City", "Basel"),
            ("billingAddress.CountryId", "1"));
        response.EnsureSuccessStatusCode();
        // The order with the highest Id is taken as the one just confirmed; Last needs the
        // explicit ordering to pick it.
        return Table<Order>().OrderBy(o => o.Id).Last();
    }
}
