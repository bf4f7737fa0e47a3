/*
 * Builds the payment-info model for the current store and renders it through a resolved view path,
 * attaching warnings the view can show. It loads the store's settings and a localized description,
 * then asks TestDataPlugin for the license status. An expired or trial-expired license returns
 * early with only the license message. Otherwise it adds at most one warning, either "not
 * configured" or "unsupported working currency". Debug lines go to ZENDATRALogger only when
 * showDebugInfo was set at construction.
 */
using System;
using System.Net;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Nop.Core;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Web.Framework.Components;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Helpers;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Models;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Services;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment.Components
{
    [ViewComponent(Name = "SwissQRBillPayment")]
    public class SwissQRBillPaymentViewComponent : NopViewComponent
    {
        private readonly ILocalizationService _localizationService;
        private readonly ILogger _logger;
        private readonly IStoreContext _storeContext;
        private readonly ISwissQRBillService _swissQRBillService;
        private readonly IWorkContext _workContext;
        private readonly TestDataPlugin _testDataPlugin;
        /// <summary>
        /// Read once from the injected settings in the constructor, separately from the per-store
        /// settings that InvokeAsync loads.
        /// </summary>
        private readonly bool _showDebugInfo;
        private readonly ZENDATRALogger _zendatraLogger;

        public SwissQRBillPaymentViewComponent(
            ILocalizationService localizationService,
            ILogger logger,
            IStoreContext storeContext,
            ISwissQRBillService swissQRBillService,
            IWorkContext workContext,
            SwissQRBillPaymentSettings swissQRBillPaymentSettings,
            TestDataPlugin vsn,
            ZENDATRALogger zendatraLogger)
        {
            _localizationService = localizationService;
            _logger = logger;
            _storeContext = storeContext;
            _swissQRBillService = swissQRBillService;
            _workContext = workContext;
            _testDataPlugin = vsn;
            _showDebugInfo = swissQRBillPaymentSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        /// <summary>
        /// Does nothing unless debug output is enabled and a ZENDATRALogger was supplied.
        /// </summary>
        private async Task LogDebugAsync(string message)
        {
            if (_showDebugInfo && _zendatraLogger != null)
                await _zendatraLogger.LogMessageAsync(message);
        }

        /// <summary>
        /// Uses the description setting for the working language and store. If that is blank, it
        /// falls back to the public "Description" resource.
        /// </summary>
        private async Task<string> GetDescriptionTextAsync(SwissQRBillPaymentSettings settings, int storeId)
        {
            var language = await _workContext.GetWorkingLanguageAsync();
            var text = await _localizationService.GetLocalizedSettingAsync(settings, s => s.DescriptionText, language.Id, storeId,
                true, true);
            if (!string.IsNullOrWhiteSpace(text))
                return text;

            var fallback = await _localizationService.GetResourceAsync(SwissQRBillDefaults.PublicResourcePrefix + "Description");
            // The fallback resource is HTML-encoded and wrapped in a paragraph so it matches the
            // setting, which is returned as stored. A blank resource yields an empty string.
            return string.IsNullOrWhiteSpace(fallback) ? string.Empty : $"<p>{WebUtility.HtmlEncode(fallback)}</p>";
        }

        public async Task<IViewComponentResult> InvokeAsync()
        {
            var store = await _storeContext.GetCurrentStoreAsync();
            var settings = await _swissQRBillService.LoadSettingsAsync(store.Id);

            var model = new PaymentInfoModel
            {
                DescriptionText = await GetDescriptionTextAsync(settings, store.Id)
            };

            // Resolved before the license check so both return paths render the same view.
            var viewPath = await ResolveViewPathHelper.GetViewPathAsync("Components/SwissQRBillPaymentInfo");

            LicenseStatus licenseStatus;

            // A failing license lookup must not break the payment step. The error is logged, with
            // any logging failure swallowed, and the status is treated as Registered, so no
            // license warning appears.
            try
            {
                licenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
            }
            catch (Exception ex)
            {
                try { await _logger.ErrorAsync(ex.Message, ex); } catch (Exception) { }
                licenseStatus = LicenseStatus.Registered;
            }

            // Only these two statuses block the normal checks. Unregistered, BadProof and the rest
            // fall through as if licensed.
            if ((licenseStatus == LicenseStatus.Expired) || (licenseStatus == LicenseStatus.TrialExpired))
            {
                model.Warnings.Add(await _testDataPlugin.GetMessageAboutLicenceAsync());
                return View(viewPath, model);
            }

            // The currency is checked only for a configured setup, so the model never carries both
            // of these warnings. A null working currency passes a null code.
            if (!_swissQRBillService.IsConfigured(settings))
            {
                model.Warnings.Add(await _localizationService.GetResourceAsync(
                    SwissQRBillDefaults.PublicResourcePrefix + "Warning.NotConfigured"));
            }
            else
            {
                var currency = await _workContext.GetWorkingCurrencyAsync();
                if (!_swissQRBillService.IsSupportedCurrency(currency?.CurrencyCode))
                {
                    model.Warnings.Add(await _localizationService.GetResourceAsync(
                        SwissQRBillDefaults.PublicResourcePrefix + "Warning.CurrencyNotSupported"));
                }
            }

            // Checking the flag here skips building the interpolated string when debug output is
            // off.
            if (_showDebugInfo)
                await LogDebugAsync($"View.Component store: {store.Id}, Lic.Status: {licenseStatus}, Warn.Count: {model.Warnings.Count}");

            return View(viewPath, model);
        }
    }
}
