/*
 * Works out the plug-in's licence status and caches it. The first status request loads
 * SwissQRBillPaymentSettings and trims the serial number. If a serial number is left, it asks
 * LicenceServer.CheckSerialNumberAsync about it together with the current store URL. The status is
 * kept for the object's lifetime until RefreshRegisterAsync clears it and the error list. Each
 * server answer is appended to the debug log, and each refusal's reason is added to the errors.
 * The licence message is a localized resource keyed by the status name, and is empty when the
 * status is Registered.
 */
using System.Text;
using Licence;
using Nop.Core;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment
{
    /// <summary>
    /// Licence of the plugin: the serial number is checked by the vendor's licence server.
    /// </summary>
    public class TestDataPlugin
    {
        private readonly ILocalizationService _localizationService;
        private readonly ISettingService _settingService;
        private readonly IStoreContext _storeContext;
        private readonly List<string> _errors = new();
        private readonly StringBuilder _debug = new();
        /// <summary>
        /// Stays null until the first status request, so a status not yet asked for can be told
        /// apart from every enum value.
        /// </summary>
        private LicenseStatus? _licenseStatus;

        public TestDataPlugin(ILocalizationService localizationService, ISettingService settingService, IStoreContext storeContext)
        {
            _localizationService = localizationService;
            _settingService = settingService;
            _storeContext = storeContext;
        }

        public async Task<LicenseStatus> GetLicenseStatusAsync()
        {
            // Only the first call reaches the server. Later calls reuse the stored status,
            // including a failed one, until RefreshRegisterAsync resets it.
            _licenseStatus ??= await RequestLicenseStatusAsync();
            return _licenseStatus.Value;
        }

        /// <summary>
        /// Asks the licence server again, for example after the serial number has been changed.
        /// </summary>
        public async Task RefreshRegisterAsync()
        {
            // Clearing the status makes the next call ask again, and clearing the errors keeps old
            // refusals from piling up. The debug log is kept.
            _licenseStatus = null;
            _errors.Clear();
            await GetLicenseStatusAsync();
        }

        public async Task<string> GetMessageAboutLicenceAsync()
        {
            var licenseStatus = await GetLicenseStatusAsync();
            if (licenseStatus == LicenseStatus.Registered)
                return "";

            // The key ends with the enum name. For example, an Unregistered status looks up the
            // admin prefix followed by "Licence.Unregistered".
            return await _localizationService.GetResourceAsync(SwissQRBillDefaults.AdminResourcePrefix + "Licence." + licenseStatus);
        }

        public async Task<bool> RenewTrialPeriodAsync()
        {
            var answer = await LicenceServer.ExtendTrialAsync(await GetStoreUrlAsync());
            _debug.AppendLine($"ExtendTrial: granted={answer.Granted}, {answer.Reason}");
            // A refused extension adds its reason to the errors but leaves the cached status as it
            // was.
            if (!answer.Granted)
                _errors.Add(answer.Reason);

            return answer.Granted;
        }

        public async Task<string> GetStoreUrlAsync()
        {
            // Gives an empty string when there is no current store, so the server calls always get
            // a non-null URL.
            return (await _storeContext.GetCurrentStoreAsync())?.Url ?? "";
        }

        /// <summary>
        /// End of the trial period; empty while the licence server has granted none.
        /// </summary>
        public string GetTrialPeriodEnd()
        {
            return "";
        }

        public bool HasErrors() => _errors.Any();

        public IList<string> GetErrors() => _errors;

        public string GetDebug() => _debug.ToString();

        private async Task<LicenseStatus> RequestLicenseStatusAsync()
        {
            var settings = await _settingService.LoadSettingAsync<SwissQRBillPaymentSettings>();
            var serialNumber = (settings.SerialNumber ?? "").Trim();
            // A missing or whitespace-only serial number counts as Unregistered without asking the
            // server, and it adds no error.
            if (serialNumber.Length == 0)
                return LicenseStatus.Unregistered;

            var answer = await LicenceServer.CheckSerialNumberAsync(serialNumber, await GetStoreUrlAsync());
            _debug.AppendLine($"CheckSerialNumber: granted={answer.Granted}, {answer.Reason}");
            if (answer.Granted)
                return LicenseStatus.Registered;

            _errors.Add(answer.Reason);
            return LicenseStatus.BadSerialNumber;
        }
    }
}
