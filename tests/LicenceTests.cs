/*
 * Checks the licence state through the licence service and the system warnings page. With no
 * serial number the plug-in is unregistered, and a configured serial number comes back as bad. A
 * trial renewal fails and leaves errors behind.
 */
using MelveVo.Plugin.Payments.SwissQRBillPayment;
using Microsoft.Extensions.DependencyInjection;

namespace SwissQRBillPayment.Tests;

/// <summary>
/// The licence: the vendor's server refuses every serial number and trial extension.
/// </summary>
public class LicenceTests
{
    [Fact]
    public async Task Licence_IsNeverRegisteredAndTheSystemWarningsSayWhy()
    {
        using var store = await new Store().InstallAsync();
        Assert.Contains("The plug-in is not registered", await store.GetAsync("/Home/SystemWarnings"));

        // Setting the serial number changes both the status and the warning text from unregistered
        // to not valid.
        await store.ConfigureAsync(s => s.SerialNumber = "SQR-2024-0001");
        using var scope = store.Services.CreateScope();
        var licence = scope.ServiceProvider.GetRequiredService<TestDataPlugin>();

        Assert.Equal(LicenseStatus.BadSerialNumber, await licence.GetLicenseStatusAsync());
        Assert.Contains("The serial number is not valid", await store.GetAsync("/Home/SystemWarnings"));
    }

    [Fact]
    public async Task ExtendTrial_IsRefusedWithAnError()
    {
        using var store = await new Store().InstallAsync();
        using var scope = store.Services.CreateScope();
        var licence = scope.ServiceProvider.GetRequiredService<TestDataPlugin>();

        Assert.False(await licence.RenewTrialPeriodAsync());
        Assert.True(licence.HasErrors());
    }
}
