/*
 * Serves the admin pages of a Swiss QR-bill payment method on nopCommerce: a settings form that
 * loads, validates, previews and saves per-store settings, and order actions that build a bill for
 * one order and return it as a PDF or mail it. The GET Configure action loads the settings for the
 * active store scope and copies them into the model. It then fills lists and the preview through
 * PrepareConfigurationModelAsync and queues notifications from the license, validation and
 * currency checks before the view renders. Posted forms are routed by button name. "save" maps the
 * form through CopyModelToSettings, writes it through the setting service and re-runs the GET
 * action, while "preview" builds unsaved settings with the same mapping and returns a PDF. The log
 * and trial actions use the injected plugin and logger objects and redirect back to the settings
 * page.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SwissQRBillPayment;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Domain;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Helpers;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Models;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Services;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Messages;
using Nop.Services.Orders;
using Nop.Services.Security;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment.Controllers
{
    /// <summary>
    /// Administration controller for the Swiss QR-bill payment plugin.
    /// </summary>
    public class SwissQRBillPaymentSettingsController : BaseAdminController
    {
        #region Access services

        private readonly ICountryService _countryService;
        private readonly ICurrencyService _currencyService;
        private readonly ILanguageService _languageService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IOrderService _orderService;
        private readonly IPermissionService _permissionService;
        private readonly ISettingService _settingService;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly IStoreContext _storeContext;
        private readonly ISwissQRBillMessageService _swissQRBillMessageService;
        private readonly ISwissQRBillService _swissQRBillService;
        private readonly IWorkContext _workContext;
        private readonly ILogger _logger;

        #endregion Access services

        #region Variables

        /// <summary>
        /// Gates every call to StartDebugCallAsync and the extra log line written on save.
        /// </summary>
        private bool _debugModus;
        /// <summary>
        /// Supplies the license status, store URL, trial end, error and debug texts, trial renewal
        /// and register refresh used by the actions below.
        /// </summary>
        private readonly TestDataPlugin _plugin;
        /// <summary>
        /// Writes the debug trace and owns the log file that ClearLogFile empties and GetLogFile
        /// downloads.
        /// </summary>
        private readonly ZENDATRALogger _zendatraLogger;

        #endregion Variables

        #region Constructors

        public SwissQRBillPaymentSettingsController(
            ICountryService countryService,
            ICurrencyService currencyService,
            ILanguageService languageService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IOrderService orderService,
            IPermissionService permissionService,
            ISettingService settingService,
            IStaticCacheManager staticCacheManager,
            IStoreContext storeContext,
            ISwissQRBillMessageService swissQRBillMessageService,
            ISwissQRBillService swissQRBillService,
            IWorkContext workContext,
            ILogger logger,
            SwissQRBillPaymentSettings swissQRBillPaymentSettings,
            TestDataPlugin vsn
            , ZENDATRALogger zendatraLogger
            )
        {
            _countryService = countryService;
            _currencyService = currencyService;
            _languageService = languageService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _orderService = orderService;
            _permissionService = permissionService;
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _storeContext = storeContext;
            _swissQRBillMessageService = swissQRBillMessageService;
            _swissQRBillService = swissQRBillService;
            _workContext = workContext;
            _logger = logger;
            // Read once from the settings injected into this controller instance, so it reflects
            // the stored value at the start of the request, not a value saved during it.
            _debugModus = swissQRBillPaymentSettings.showDebugInfo;
            _plugin = vsn;
            _zendatraLogger = zendatraLogger;
        }

        #endregion Constructors

        #region Methods

        /// <summary>
        /// Starts a debug call trace if the debug modus is enabled.
        /// </summary>
        private async Task StartDebugCallAsync(string message)
        {
            // When debug is off nothing is written, though callers still build the message string
            // before calling.
            if (_debugModus)
                await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Builds the path of a plugin admin view.
        /// </summary>
        private string AdminViewPath(string viewName)
        {
            // Example: "Admin/Configure" becomes PluginInfo.Folder +
            // "/Views/Admin/Configure.cshtml".
            return PluginInfo.Folder + "/Views/" + viewName + ".cshtml";
        }

        /// <summary>
        /// Gets a plugin admin resource.
        /// </summary>
        private async Task<string> GetPluginResourceAsync(string key)
        {
            // Every key gets the plugin's admin resource prefix, so callers pass only the tail,
            // e.g. "Notification.Email.Sent".
            return await _localizationService.GetResourceAsync(SwissQRBillDefaults.AdminResourcePrefix + key);
        }

        /// <summary>
        /// Shows the message about the license as an error notification.
        /// </summary>
        private async Task ShowMessageAboutLicenceAsync()
        {
            // A null or empty message means there is nothing to report, and no notification is
            // queued.
            var message = await _plugin.GetMessageAboutLicenceAsync();

            if (!string.IsNullOrEmpty(message))
                ShowError(message);
        }

        /// <summary>
        /// Shows an error notification.
        /// </summary>
        private void ShowError(string message, bool encodeMessage = true)
        {
            // Notifications are queued and appear on the next rendered admin page, so actions can
            // add them before returning either a view or a redirect.
            _notificationService.ErrorNotification(message, encodeMessage);
        }

        /// <summary>
        /// Shows a warning notification.
        /// </summary>
        private void ShowWarning(string message, bool encodeMessage = true)
        {
            _notificationService.WarningNotification(message, encodeMessage);
        }

        /// <summary>
        /// Shows a success notification.
        /// </summary>
        private void ShowSuccess(string message, bool encodeMessage = true)
        {
            _notificationService.SuccessNotification(message, encodeMessage);
        }

        /// <summary>
        /// Trims a string value. Null values become empty strings.
        /// </summary>
        private static string Trim(string value)
        {
            // Example: "  CH " becomes "CH", and null becomes "".
            return (value ?? string.Empty).Trim();
        }

        /// <summary>
        /// Converts a model integer value into an enum value. Unknown values become the default.
        /// </summary>
        private static TEnum ToEnum<TEnum>(int id, TEnum defaultValue) where TEnum : struct, Enum
        {
            // Example: with an id of 99 that the enum doesn't define, the given default is
            // returned instead of an undefined enum value.
            return Enum.IsDefined(typeof(TEnum), id) ? (TEnum)Enum.ToObject(typeof(TEnum), id) : defaultValue;
        }

        /// <summary>
        /// Maps the posted FORM values onto the plugin settings.
        /// </summary>
        private static void CopyModelToSettings(SwissQRBillPaymentSettings settings, ConfigurationModel model)
        {
            // The IBAN is stored in the helper's normalised form, and Configure turns it back into
            // display form through FormatIban.
            settings.Iban = SwissQRBillReferenceHelper.NormalizeIban(model.Iban);
            settings.CreditorName = Trim(model.CreditorName);
            settings.CreditorStreet = Trim(model.CreditorStreet);
            settings.CreditorHouseNumber = Trim(model.CreditorHouseNumber);
            settings.CreditorPostalCode = Trim(model.CreditorPostalCode);
            settings.CreditorTown = Trim(model.CreditorTown);
            // Example: " ch" becomes "CH", which matches the upper-case values of the country
            // list.
            settings.CreditorCountryCode = Trim(model.CreditorCountryCode).ToUpperInvariant();
            // Ids posted from the form that the enums don't define fall back to CreditorReference,
            // German, Latin1Subset and A4Sheet instead of failing.
            settings.ReferenceType = ToEnum(model.ReferenceTypeId, ReferenceType.CreditorReference);
            // Only upper-case letters and digits are kept. Example: " rf-12a " becomes " RF-12A "
            // and then "RF12A".
            settings.ReferencePrefix = Regex.Replace((model.ReferencePrefix ?? string.Empty).ToUpperInvariant(), @"[^0-9A-Z]", string.Empty);
            // Angle brackets become spaces before trimming. Example: "Order <123>" becomes "Order
            // 123".
            settings.MessageTemplate = (model.MessageTemplate ?? string.Empty).Replace('<', ' ').Replace('>', ' ').Trim();
            // A template that is blank after this cleanup is replaced by the plugin default.
            // Example: "<>" turns into two spaces and then "".
            if (string.IsNullOrWhiteSpace(settings.MessageTemplate))
                settings.MessageTemplate = SwissQRBillDefaults.DefaultMessageTemplate;
            settings.DefaultBillLanguage = ToEnum(model.DefaultBillLanguageId, BillLanguage.German);
            settings.CharacterSet = ToEnum(model.CharacterSetId, BillCharacterSet.Latin1Subset);
            settings.PdfOutputSize = ToEnum(model.PdfOutputSizeId, PdfOutputSize.A4Sheet);
            // The remaining flags and fee values are copied as posted, with no range checks in
            // this method.
            settings.SendQrBillEmail = model.SendQrBillEmail;
            settings.ShowOnCheckoutCompleted = model.ShowOnCheckoutCompleted;
            settings.ShowOnOrderDetails = model.ShowOnOrderDetails;
            settings.DescriptionText = Trim(model.DescriptionText);
            settings.SkipPaymentInfo = model.SkipPaymentInfo;
            settings.AdditionalFee = model.AdditionalFee;
            settings.AdditionalFeePercentage = model.AdditionalFeePercentage;
        }

        /// <summary>
        /// Fills the select lists and status values used by the settings view.
        /// </summary>
        private async Task<SwissQRBillData> PrepareConfigurationModelAsync(ConfigurationModel model, SwissQRBillPaymentSettings settings, int storeScope)
        {
            model.ActiveStoreScopeConfiguration = storeScope;

            // Each list is built from the enum value derived from the model's id, so an unknown id
            // shows the same default that CopyModelToSettings would store.
            model.ReferenceTypeValues = await ToEnum(model.ReferenceTypeId, ReferenceType.CreditorReference).ToSelectListAsync(true);
            model.DefaultBillLanguageValues = await ToEnum(model.DefaultBillLanguageId, BillLanguage.German).ToSelectListAsync(true);
            model.CharacterSetValues = await ToEnum(model.CharacterSetId, BillCharacterSet.Latin1Subset).ToSelectListAsync(true);
            model.PdfOutputSizeValues = await ToEnum(model.PdfOutputSizeId, PdfOutputSize.A4Sheet).ToSelectListAsync(true);

            var selectedCountry = Trim(model.CreditorCountryCode).ToUpperInvariant();
            // The list starts with an empty-valued "select" entry. Because every real entry has a
            // two-letter code, a blank country code leaves nothing preselected.
            model.AvailableCountries = new List<SelectListItem>
            {
                new SelectListItem { Text = await _localizationService.GetResourceAsync("Admin.Common.Select"), Value = "" }
            };

            var countries = await _countryService.GetAllCountriesAsync(0, true);
            foreach (var country in countries)
            {
                var code = Trim(country.TwoLetterIsoCode).ToUpperInvariant();
                // Entries without a two-letter code are skipped, and a code already in the list is
                // not added again, so the first country with a given code wins.
                if (code.Length != 2 || model.AvailableCountries.Any(c => c.Value == code))
                    continue;

                model.AvailableCountries.Add(new SelectListItem
                {
                    Text = await _localizationService.GetLocalizedAsync(country, entity => entity.Name),
                    Value = code,
                    Selected = code == selectedCountry
                });
            }

            //keep an already stored country visible
            if (selectedCountry.Length > 0 && model.AvailableCountries.All(c => c.Value != selectedCountry))
                model.AvailableCountries.Add(new SelectListItem { Text = selectedCountry, Value = selectedCountry, Selected = true });

            //license information
            model.LicenseStatus = await _plugin.GetLicenseStatusAsync();
            // License status, store URL and trial end are read on every render, including the
            // re-renders after a failed preview.
            model.StoreUrl = await _plugin.GetStoreUrlAsync();
            model.TrialPeriodEnd = _plugin.GetTrialPeriodEnd();

            //type of the configured IBAN, shown below the input field
            if (SwissQRBillReferenceHelper.IsValidSwissIban(settings.Iban))
                model.IbanKind = await GetPluginResourceAsync(SwissQRBillReferenceHelper.IsQrIban(settings.Iban) ? "ConfigurationModel.IbanKind.QrIban" : "ConfigurationModel.IbanKind.Iban");

            //reference which would be generated for the configured reference type
            try
            {
                // The sample uses SwissQRBillDefaults.SampleOrderId, so the shown reference is
                // what an order with that id would get. An empty result is shown as the "plain"
                // resource text.
                var sampleReference = _swissQRBillService.CreateReference(settings, SwissQRBillDefaults.SampleOrderId);
                model.SampleReference = string.IsNullOrEmpty(sampleReference)
                    ? await GetPluginResourceAsync("ConfigurationModel.Reference.Plain")
                    : _swissQRBillService.FormatReference(sampleReference, SwissQRBillReferenceHelper.GetReferenceTypeCode(settings.ReferenceType));
            }
            catch
            {
                // Any exception while creating or formatting the sample reference falls back to
                // the same plain text, so the page still renders.
                model.SampleReference = await GetPluginResourceAsync("ConfigurationModel.Reference.Plain");
            }

            //preview of the payment part if the settings are complete
            if (!_swissQRBillService.IsConfigured(settings))
                return null;

            // Only reached once IsConfigured passes. A null return tells Configure there is no
            // preview at all, while a returned sample carries its errors and warnings.
            var sample = await _swissQRBillService.BuildSampleBillAsync(settings, settings.DefaultBillLanguage);
            // A sample with a build error is returned without rendering, so PreviewSvg stays
            // unset.
            if (sample.HasError)
                return sample;

            // Example: "<?xml version="1.0"?><!DOCTYPE svg ...><svg ...>" becomes "<svg ...>"
            // after both replacements and Trim.
            try
            {
                //remove the XML header and the DTD which are not required for an image preview
                var svg = Encoding.UTF8.GetString(_swissQRBillService.RenderSvg(sample));
                svg = Regex.Replace(svg, @"<\?xml[^>]*\?>", string.Empty, RegexOptions.IgnoreCase);
                svg = Regex.Replace(svg, @"<!DOCTYPE[^>]*>", string.Empty, RegexOptions.IgnoreCase);
                model.PreviewSvg = svg.Trim();
            }
            catch (Exception exc)
            {
                // A rendering failure is stored on the sample's Error, so Configure reports it the
                // same way as a build error.
                sample.Error = exc.Message;
            }

            return sample;
        }

        /// <summary>
        /// Redirects to the admin order details.
        /// </summary>
        private IActionResult RedirectToOrder(int id)
        {
            // Used after the order actions so the admin lands back on the order page, where the
            // queued notifications appear.
            return RedirectToAction("Edit", "Order", new { id = id, area = AreaNames.ADMIN });
        }

        #endregion Methods

        #region Configure

        /// <summary>
        /// Displays the administration view.
        /// </summary>
        public async Task<IActionResult> Configure()
        {
            //check whether user is admin
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            // Runs on every visit and before any resource lookup below.
            await InstallLocaleResources.UpdateAsync();

            // Scope 0 stands for all stores. A positive store id loads that store's values,
            // falling back to the shared ones.
            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var settings = await _settingService.LoadSettingAsync<SwissQRBillPaymentSettings>(storeScope);

            // The enum settings travel as int ids so the form can post them back; ToEnum turns
            // them back into enum values on save and preview.
            var model = new ConfigurationModel
            {
                Iban = SwissQRBillReferenceHelper.FormatIban(settings.Iban),
                CreditorName = settings.CreditorName,
                CreditorStreet = settings.CreditorStreet,
                CreditorHouseNumber = settings.CreditorHouseNumber,
                CreditorPostalCode = settings.CreditorPostalCode,
                CreditorTown = settings.CreditorTown,
                CreditorCountryCode = settings.CreditorCountryCode,
                ReferenceTypeId = (int)settings.ReferenceType,
                ReferencePrefix = settings.ReferencePrefix,
                MessageTemplate = settings.MessageTemplate,
                DefaultBillLanguageId = (int)settings.DefaultBillLanguage,
                CharacterSetId = (int)settings.CharacterSet,
                PdfOutputSizeId = (int)settings.PdfOutputSize,
                SendQrBillEmail = settings.SendQrBillEmail,
                ShowOnCheckoutCompleted = settings.ShowOnCheckoutCompleted,
                ShowOnOrderDetails = settings.ShowOnOrderDetails,
                DescriptionText = settings.DescriptionText,
                SkipPaymentInfo = settings.SkipPaymentInfo,
                AdditionalFee = settings.AdditionalFee,
                AdditionalFeePercentage = settings.AdditionalFeePercentage,
                showDebugInfo = settings.showDebugInfo,
                SerialNumber = settings.SerialNumber,
            };

            // Each language's description is read for store 0 without falling back to the default
            // value, so an untranslated language shows an empty field.
            await AddLocalesAsync(_languageService, model.Locales, async (locale, languageId) =>
            {
                locale.DescriptionText = await _localizationService.GetLocalizedSettingAsync(settings, s => s.DescriptionText, languageId, 0, false, false);
            });

            //store-specific overrides
            if (storeScope > 0)
            {
                // The override flags are filled only for a specific store scope. Each flag tells
                // whether that store has its own stored value for the setting.
                model.Iban_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.Iban, storeScope);
                model.CreditorName_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.CreditorName, storeScope);
                model.CreditorStreet_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.CreditorStreet, storeScope);
                model.CreditorHouseNumber_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.CreditorHouseNumber, storeScope);
                model.CreditorPostalCode_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.CreditorPostalCode, storeScope);
                model.CreditorTown_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.CreditorTown, storeScope);
                model.CreditorCountryCode_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.CreditorCountryCode, storeScope);
                model.ReferenceTypeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.ReferenceType, storeScope);
                model.ReferencePrefix_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.ReferencePrefix, storeScope);
                model.MessageTemplate_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.MessageTemplate, storeScope);
                model.DefaultBillLanguageId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.DefaultBillLanguage, storeScope);
                model.CharacterSetId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.CharacterSet, storeScope);
                model.PdfOutputSizeId_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.PdfOutputSize, storeScope);
                model.SendQrBillEmail_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.SendQrBillEmail, storeScope);
                model.ShowOnCheckoutCompleted_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.ShowOnCheckoutCompleted, storeScope);
                model.ShowOnOrderDetails_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.ShowOnOrderDetails, storeScope);
                model.DescriptionText_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.DescriptionText, storeScope);
                model.SkipPaymentInfo_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.SkipPaymentInfo, storeScope);
                model.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.AdditionalFee, storeScope);
                model.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(settings, s => s.AdditionalFeePercentage, storeScope);
            }

            // Must run after the model is filled, because it reads the model's ids and country
            // code. Its returned sample drives the preview notifications below.
            var sample = await PrepareConfigurationModelAsync(model, settings, storeScope);

            // Plugin errors come first, then the license message, then validation or preview
            // messages, which is the order the admin sees them in.
            if (_plugin.HasErrors())
                foreach (string message in _plugin.GetErrors())
                    ShowError(message);

            await ShowMessageAboutLicenceAsync();

            // Validation errors take priority: when there are any, the preview error and warnings
            // are not shown, and one incomplete-settings warning follows the list.
            var errors = await _swissQRBillService.ValidateSettingsAsync(settings);
            if (errors.Any())
            {
                foreach (var error in errors)
                    ShowError(error);

                ShowWarning(await GetPluginResourceAsync("Notification.Settings.Incomplete"));
            }
            else if (sample != null)
            {
                if (sample.HasError)
                    ShowError(sample.Error);

                // Each sample warning is inserted into the localized warning text through
                // string.Format.
                foreach (var warning in sample.Warnings)
                    ShowWarning(string.Format(await GetPluginResourceAsync("Notification.Preview.Warning"), warning));
            }

            // Currency warnings are added on every render, whatever the state of the settings.
            await CheckCurrencyAsync(storeScope);

            return View(AdminViewPath("Admin/Configure"), model);
        }

        /// <summary>
        /// Saves the administration settings.
        /// </summary>
        [HttpPost]
        [FormValueRequired("save")]
        public async Task<IActionResult> Configure(ConfigurationModel model)
        {
            //check whether user is admin
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            // An invalid post runs the GET action, which builds its model from the stored settings
            // rather than the posted one.
            if (!ModelState.IsValid)
                return await Configure();

            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var settings = await _settingService.LoadSettingAsync<SwissQRBillPaymentSettings>(storeScope);

            // The posted values only change the loaded settings object in memory. Nothing is
            // written until the save calls below.
            CopyModelToSettings(settings, model);
            settings.showDebugInfo = model.showDebugInfo;
            settings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();

            // The debug flag and serial number are always saved for store 0, so they apply to
            // every store whatever the active scope.
            await _settingService.SaveSettingAsync(settings, s => s.showDebugInfo, 0, false);
            await _settingService.SaveSettingAsync(settings, s => s.SerialNumber, 0, false);

            //store-specific overrides
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.Iban, model.Iban_OverrideForStore, storeScope, false);
            // Each call passes false for cache clearing, and the cache is cleared once after all
            // of them. With a store scope and an unticked override box, the framework drops that
            // store's own value so the shared one applies.
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.CreditorName, model.CreditorName_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.CreditorStreet, model.CreditorStreet_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.CreditorHouseNumber, model.CreditorHouseNumber_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.CreditorPostalCode, model.CreditorPostalCode_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.CreditorTown, model.CreditorTown_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.CreditorCountryCode, model.CreditorCountryCode_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.ReferenceType, model.ReferenceTypeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.ReferencePrefix, model.ReferencePrefix_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.MessageTemplate, model.MessageTemplate_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.DefaultBillLanguage, model.DefaultBillLanguageId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.CharacterSet, model.CharacterSetId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.PdfOutputSize, model.PdfOutputSizeId_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.SendQrBillEmail, model.SendQrBillEmail_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.ShowOnCheckoutCompleted, model.ShowOnCheckoutCompleted_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.ShowOnOrderDetails, model.ShowOnOrderDetails_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.DescriptionText, model.DescriptionText_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.SkipPaymentInfo, model.SkipPaymentInfo_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.AdditionalFee, model.AdditionalFee_OverrideForStore, storeScope, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(settings, s => s.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeScope, false);

            await _settingService.ClearCacheAsync();

            //localized values need a stored default value for store 0
            if (!await _settingService.SettingExistsAsync(settings, s => s.DescriptionText, 0))
                await _settingService.SaveSettingAsync(settings, s => s.DescriptionText, 0, true);
            // The cached settings dictionary is removed after the store-0 write, so the next
            // LoadSettingAsync sees the new row.
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            foreach (var localized in model.Locales)
            {
                // Posted translations are trimmed, and a null translation is stored as an empty
                // string.
                await _localizationService.SaveLocalizedSettingAsync(settings, s => s.DescriptionText, localized.LanguageId, (localized.DescriptionText ?? "").Trim());
            }

            // Called only after all setting writes and cache clearing have finished.
            await _plugin.RefreshRegisterAsync();

            // _debugModus holds the value from before this save, so the extra check on the posted
            // flag also logs the save that turns debugging on. The IBAN is logged only in masked
            // form.
            if (_debugModus || model.showDebugInfo)
                await _zendatraLogger.LogMessageAsync($"ConfigureAsync: storeScope={storeScope}, Iban={SwissQRBillReferenceHelper.MaskIban(settings.Iban)}, ReferenceType={settings.ReferenceType}, ReferencePrefix={settings.ReferencePrefix}, DefaultBillLanguage={settings.DefaultBillLanguage}, CharacterSet={settings.CharacterSet}, PdfOutputSize={settings.PdfOutputSize}, Configured={_swissQRBillService.IsConfigured(settings)}");

            ShowSuccess(await GetPluginResourceAsync("ConfigurationModel.Configured"));

            // Re-runs the GET action instead of redirecting, so the success notice shows on this
            // same response with freshly loaded settings.
            return await Configure();
        }

        /// <summary>
        /// Previews the payment part with the configured settings.
        /// </summary>
        [HttpPost, ActionName("Configure")]
        [FormValueRequired("preview")]
        public async Task<IActionResult> Preview(ConfigurationModel model)
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            var storeScope = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var stored = await _settingService.LoadSettingAsync<SwissQRBillPaymentSettings>(storeScope);

            // A new settings object keeps the preview from changing stored values. Only the debug
            // flag and serial number come from storage; everything else comes from the posted
            // form.
            var settings = new SwissQRBillPaymentSettings
            {
                showDebugInfo = stored.showDebugInfo,
                SerialNumber = stored.SerialNumber
            };
            CopyModelToSettings(settings, model);

            // Items are added to this list below, so a sample build error is reported the same way
            // as a validation error.
            var errors = await _swissQRBillService.ValidateSettingsAsync(settings);

            SwissQRBillData sample = null;
            if (!errors.Any())
            {
                sample = await _swissQRBillService.BuildSampleBillAsync(settings, settings.DefaultBillLanguage);
                if (sample.HasError)
                    errors.Add(sample.Error);
            }

            // sample is null only when validation found errors, so the null check adds no separate
            // case.
            if (errors.Any() || sample == null)
            {
                foreach (var error in errors)
                    ShowError(error);

                // The page is rebuilt from the stored settings, so the IBAN kind, sample reference
                // and SVG preview reflect what is saved, not the posted values.
                await PrepareConfigurationModelAsync(model, stored, storeScope);
                return View(AdminViewPath("Admin/Configure"), model);
            }

            try
            {
                var pdf = _swissQRBillService.RenderPdf(sample);

                await StartDebugCallAsync($"Preview: ReferenceType={sample.ReferenceTypeCode}, Reference={sample.Reference}, Language={sample.Language}, PdfBytes={pdf.Length}, Warnings={string.Join(" | ", sample.Warnings)}");

                // Returned as a download with a fixed file name, and no notification is queued
                // when it succeeds.
                return File(pdf, MimeTypes.ApplicationPdf, "SwissQRBill_Preview.pdf");
            }
            catch (Exception exc)
            {
                // The failure is logged with its exception, and the form is shown again just as
                // after a validation failure.
                await _logger.WarningAsync("SwissQRBill Preview failed: " + exc.Message, exc);
                ShowError(string.Format(await GetPluginResourceAsync("Notification.Preview.Error"), exc.Message));

                await PrepareConfigurationModelAsync(model, stored, storeScope);
                return View(AdminViewPath("Admin/Configure"), model);
            }
        }

        #endregion Configure

        #region Orders

        /// <summary>
        /// Downloads the payment part of an order in the admin order details.
        /// </summary>
        public async Task<IActionResult> DownloadPdf(int id)
        {
            // These order actions require ManageOrders rather than ManagePaymentMethods, and any
            // vendor account is refused.
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageOrders))
                return AccessDeniedView();

            if (await _workContext.GetCurrentVendorAsync() != null)
                return AccessDeniedView();

            var order = await _orderService.GetOrderByIdAsync(id);
            // Orders that don't exist, are deleted, or use another payment method (system names
            // compared case-insensitively) send the admin back to the order list.
            if (order == null || order.Deleted || !string.Equals(order.PaymentMethodSystemName, PluginInfo.SystemName, StringComparison.InvariantCultureIgnoreCase))
                return RedirectToAction("List", "Order", new { area = AreaNames.ADMIN });

            var data = await _swissQRBillService.BuildBillAsync(order, null);
            // A build error returns to the order page with a notification instead of an empty
            // file.
            if (data.HasError)
            {
                ShowError(string.Format(await GetPluginResourceAsync("Notification.Pdf.Error"), data.Error));
                return RedirectToOrder(order.Id);
            }

            try
            {
                var pdf = _swissQRBillService.RenderPdf(data);
                // The download's file name comes from the service for each order.
                return File(pdf, MimeTypes.ApplicationPdf, _swissQRBillService.GetPdfFileName(order));
            }
            catch (Exception exc)
            {
                await _logger.WarningAsync($"SwissQRBill DownloadPdf failed for order {order.Id}: " + exc.Message, exc);
                ShowError(string.Format(await GetPluginResourceAsync("Notification.Pdf.Error"), exc.Message));
                return RedirectToOrder(order.Id);
            }
        }

        /// <summary>
        /// Resends the e-mail with the payment part in the admin order details.
        /// </summary>
        [HttpPost]
        public async Task<IActionResult> ResendEmail(int id)
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManageOrders))
                return AccessDeniedView();

            if (await _workContext.GetCurrentVendorAsync() != null)
                return AccessDeniedView();

            var order = await _orderService.GetOrderByIdAsync(id);
            if (order == null || order.Deleted || !string.Equals(order.PaymentMethodSystemName, PluginInfo.SystemName, StringComparison.InvariantCultureIgnoreCase))
                return RedirectToAction("List", "Order", new { area = AreaNames.ADMIN });

            // The bill is built here only to catch generation errors before mailing. The built
            // data is not passed on; the message service receives the order itself.
            var data = await _swissQRBillService.BuildBillAsync(order, null);
            if (data.HasError)
            {
                ShowError(string.Format(await GetPluginResourceAsync("Notification.Email.PdfError"), data.Error));
                return RedirectToOrder(order.Id);
            }

            // An empty result is reported as having no recipient, while any returned entry counts
            // as sent.
            var mails = await _swissQRBillMessageService.SendQrBillEmailAsync(order, true);
            if (mails.Any())
                ShowSuccess(await GetPluginResourceAsync("Notification.Email.Sent"));
            else
                ShowError(await GetPluginResourceAsync("Notification.Email.NoRecipient"));

            return RedirectToOrder(order.Id);
        }

        #endregion Orders

        #region Helper

        /// <summary>
        /// Clears the log file.
        /// </summary>
        public async Task<IActionResult> ClearLogFile()
        {
            //check whether user is admin
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            _zendatraLogger.ClearLogFile();

            return RedirectToAction("Configure", "SwissQRBillPaymentSettings", new { area = AreaNames.ADMIN });
        }

        /// <summary>
        /// Gets the log file.
        /// </summary>
        public async Task<IActionResult> GetLogFile()
        {
            //check whether user is admin
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            // A null result leads back to the settings page instead of a download.
            var fileContents = await _zendatraLogger.ReadAllBytesAsync();
            if (fileContents != null)
                return File(fileContents, MimeTypes.TextPlain, Path.GetFileName(_zendatraLogger.GetLogFilePath()));

            return RedirectToAction("Configure", "SwissQRBillPaymentSettings", new { area = AreaNames.ADMIN });
        }

        /// <summary>
        /// Extends the trial period of the license.
        /// </summary>
        public async Task<IActionResult> ExtendTrial()
        {
            if (!await _permissionService.AuthorizeAsync(StandardPermissionProvider.ManagePaymentMethods))
                return AccessDeniedView();

            // On failure the plugin's debug text is written only in debug mode, while its error
            // messages are shown in any case.
            if (!await _plugin.RenewTrialPeriodAsync())
            {
                await StartDebugCallAsync(_plugin.GetDebug());
                if (_plugin.HasErrors())
                    foreach (string message in _plugin.GetErrors())
                        ShowError(message);
            }
            else
                ShowSuccess("TrialExtended");

            return RedirectToAction("Configure", "SwissQRBillPaymentSettings", new { area = AreaNames.ADMIN });
        }

        #endregion Helper

        #region Private

        /// <summary>
        /// Warns about store currencies the QR-bill service doesn't accept; the
        /// no-supported-currency case takes priority over listing single codes.
        /// </summary>
        private async Task CheckCurrencyAsync(int storeScope)
        {
            var currencies = await _currencyService.GetAllCurrenciesAsync(false, storeScope);

            // Codes are trimmed, upper-cased and de-duplicated. Example: if the service accepts
            // CHF and EUR but not USD, store currencies "CHF", " usd" and "USD" give the list
            // "USD".
            var unsupportedCodes = currencies
                .Select(c => (c.CurrencyCode ?? "").Trim().ToUpperInvariant())
                .Where(code => !_swissQRBillService.IsSupportedCurrency(code))
                .Distinct()
                .ToList();

            // If no store currency is supported at all, only the general warning appears.
            // Otherwise any unsupported codes are listed, comma-separated, in the second warning.
            if (!currencies.Any(currency => _swissQRBillService.IsSupportedCurrency(currency.CurrencyCode)))
            {
                ShowWarning(await GetPluginResourceAsync("Method.CurrencyError"));
            }
            else if (unsupportedCodes.Any())
            {
                ShowWarning(string.Format(await GetPluginResourceAsync("Method.CurrencyExtraInfoError"), string.Join(", ", unsupportedCodes)));
            }
        }

        #endregion Private
    }
}
