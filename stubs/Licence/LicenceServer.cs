// Stand-in for the vendor's licence server, which cannot be had here:
// it refuses every serial number and every trial extension.
namespace Licence;

/// <summary>
/// The answer of the licence server.
/// </summary>
public record LicenceAnswer(bool Granted, string Reason);

/// <summary>
/// The licence server of the plug-in's vendor.
/// </summary>
public static class LicenceServer
{
    public static Task<LicenceAnswer> CheckSerialNumberAsync(string serialNumber, string storeUrl) =>
        Task.FromResult(new LicenceAnswer(false, $"The serial number '{serialNumber}' is not registered for {storeUrl}."));

    public static Task<LicenceAnswer> ExtendTrialAsync(string storeUrl) =>
        Task.FromResult(new LicenceAnswer(false, $"The trial period of {storeUrl} cannot be extended."));
}
