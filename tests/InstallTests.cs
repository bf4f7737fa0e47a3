/*
 * Checks what installing, updating and uninstalling the plug-in leave in the store's tables. The
 * tests look at localized resources, settings, the plug-in's entries in the active payment and
 * widget lists, and the message template. Update and uninstall are driven by posts to the start's
 * pages, and the tables are read directly afterwards.
 */
using MelveVo.Plugin.Payments.SwissQRBillPayment;
using Nop.Core.Domain.Configuration;
using Nop.Core.Domain.Localization;
using Nop.Core.Domain.Messages;
using Nop.Data;
using Microsoft.Extensions.DependencyInjection;

namespace SwissQRBillPayment.Tests;

/// <summary>
/// Install, update and uninstall through the start's plug-in page.
/// </summary>
public class InstallTests
{
    /// <summary>
    /// This is the resource name of the payment-method description, used to find its row in each
    /// language.
    /// </summary>
    private const string PaymentMethodDescription = "MelveVo.Plugin.Payments.SwissQRBillPayment.PaymentMethodDescription";

    /// <summary>
    /// An active list is a setting whose value holds system names. The plug-in counts as active
    /// when its system name appears anywhere in that value.
    /// </summary>
    private static bool IsActive(Store store, string list) =>
        store.Table<Setting>().Single(s => s.Name == list).Value.Contains(PluginInfo.SystemName);

    [Fact]
    public async Task Install_AddsResourcesSettingsActivationAndTemplate()
    {
        using var store = await new Store().InstallAsync();

        Assert.Contains(store.Table<LocaleStringResource>(), r => r.ResourceName == SwissQRBillDefaults.AdminResourcePrefix + "Iban");
        Assert.Contains(store.Table<Setting>(), s => s.Name == "SwissQRBillPaymentSettings.SendQrBillEmail" && s.Value == "true");
        Assert.True(IsActive(store, "PaymentSettings.ActivePaymentMethodSystemNames"));
        Assert.True(IsActive(store, "WidgetSettings.ActiveWidgetSystemNames"));
        Assert.Single(store.Table<MessageTemplate>(), t => t.Name == SwissQRBillDefaults.MessageTemplateName);
    }

    [Fact]
    public async Task Install_TakesEachLanguagesValueFromItsCultureFile()
    {
        using var store = await new Store().InstallAsync();

        // Each row is keyed by its language's culture, so a language with two rows of this name
        // would make ToDictionary throw.
        var values = store.Table<LocaleStringResource>().Where(r => r.ResourceName == PaymentMethodDescription)
            .ToDictionary(r => store.Table<Language>().Single(l => l.Id == r.LanguageId).LanguageCulture, r => r.ResourceValue);
        Assert.Equal("Pay by Swiss QR-bill", values["en-US"]);
        Assert.Equal("Bezahlen mit QR-Rechnung", values["de-CH"]);
    }

    [Fact]
    public async Task Update_RestoresMissingResourcesWidgetAndTemplate()
    {
        using var store = await new Store().InstallAsync();
        var resources = store.Services.GetRequiredService<IRepository<LocaleStringResource>>();
        // Three things are removed for the update to put back: the description rows are deleted,
        // the widget list is emptied and the template is deleted.
        foreach (var resource in store.Table<LocaleStringResource>().Where(r => r.ResourceName == PaymentMethodDescription))
            await resources.DeleteAsync(resource);
        var widgets = store.Table<Setting>().Single(s => s.Name == "WidgetSettings.ActiveWidgetSystemNames");
        widgets.Value = "[]";
        var template = store.Table<MessageTemplate>().Single();
        await store.Services.GetRequiredService<IRepository<MessageTemplate>>().DeleteAsync(template);

        (await store.PostAsync("/Home/Update")).EnsureSuccessStatusCode();

        // The update must add the description back in two rows.
        Assert.Equal(2, store.Table<LocaleStringResource>().Count(r => r.ResourceName == PaymentMethodDescription));
        Assert.True(IsActive(store, "WidgetSettings.ActiveWidgetSystemNames"));
        Assert.Single(store.Table<MessageTemplate>());
    }

    [Fact]
    public async Task Uninstall_RemovesResourcesSettingsActivationAndTemplate()
    {
        using var store = await new Store().InstallAsync();

        (await store.PostAsync("/Home/Uninstall")).EnsureSuccessStatusCode();

        // Resources are matched by the plug-in's resource mask, and settings by the prefix of the
        // settings class.
        Assert.DoesNotContain(store.Table<LocaleStringResource>(), r => r.ResourceName.Contains(SwissQRBillDefaults.ResourceMask));
        Assert.DoesNotContain(store.Table<Setting>(), s => s.Name.StartsWith("SwissQRBillPaymentSettings."));
        Assert.False(IsActive(store, "PaymentSettings.ActivePaymentMethodSystemNames"));
        Assert.False(IsActive(store, "WidgetSettings.ActiveWidgetSystemNames"));
        Assert.Empty(store.Table<MessageTemplate>());
        // A resource of the host itself stays, so uninstalling removes only the plug-in's own
        // resources.
        Assert.Contains(store.Table<LocaleStringResource>(), r => r.ResourceName == "Admin.Common.Select");
    }
}
