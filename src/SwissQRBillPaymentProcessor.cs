using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Components;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Domain;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Services;
using Microsoft.AspNetCore.Http;
using Nop.Core;
using Nop.Core.Domain.Cms;
using Nop.Core.Domain.Customers;
using Nop.Core.Domain.Orders;
using Nop.Core.Domain.Payments;
using Nop.Services.Cms;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Services.Localization;
using Nop.Services.Logging;
using Nop.Services.Orders;
using Nop.Services.Payments;
using Nop.Services.Plugins;
using Nop.Web.Framework.Infrastructure;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment
{
    /// <summary>
    /// Payment processor for Swiss QR-Bill payments.
    /// </summary>
    public class SwissQRBillPaymentProcessor : BasePlugin, IPaymentMethod, IWidgetPlugin
    {
        private readonly ILocalizationService _localizationService;
        private readonly IOrderTotalCalculationService _orderTotalCalculationService;
        private readonly ISettingService _settingService;
        private readonly IStoreContext _storeContext;
        private readonly ISwissQRBillMessageService _swissQRBillMessageService;
        private readonly ISwissQRBillService _swissQRBillService;
        private readonly IWebHelper _webHelper;
        private readonly IWorkContext _workContext;
        private readonly ILogger _logger;
        private readonly SwissQRBillPaymentSettings _paymentSettings;
        private readonly bool _apiDebug;
        private readonly ZENDATRALogger? _zendatraLogger;

        public SwissQRBillPaymentProcessor(
            ILocalizationService localizationService,
            IOrderTotalCalculationService orderTotalCalculationService,
            ISettingService settingService,
            IStoreContext storeContext,
            ISwissQRBillMessageService swissQRBillMessageService,
            ISwissQRBillService swissQRBillService,
            IWebHelper webHelper,
            IWorkContext workContext,
            ILogger logger,
            SwissQRBillPaymentSettings swissQRBillPaymentSettings,
            ZENDATRALogger zendatraLogger)
        {
            _localizationService = localizationService;
            _orderTotalCalculationService = orderTotalCalculationService;
            _settingService = settingService;
            _storeContext = storeContext;
            _swissQRBillMessageService = swissQRBillMessageService;
            _swissQRBillService = swissQRBillService;
            _webHelper = webHelper;
            _workContext = workContext;
            _logger = logger;
            _paymentSettings = swissQRBillPaymentSettings;
            _apiDebug = swissQRBillPaymentSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        /// <summary>
        /// Helper for logging messages if debug mode is enabled.
        /// </summary>
        private async Task PrintMessage(string message)
        {
            if (_apiDebug && _zendatraLogger != null)
            {
                await _zendatraLogger.LogMessageAsync(message);
            }
        }

        #region Payment processing

        /// <summary>
        /// Processes a payment.
        /// </summary>
        /// <param name="processPaymentRequest">Payment info required for an order processing.</param>
        /// <returns>A task that represents the asynchronous operation, containing a process payment result.</returns>
        public Task<ProcessPaymentResult> ProcessPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var result = new ProcessPaymentResult
            {
                NewPaymentStatus = PaymentStatus.Pending
            };

            return Task.FromResult(result);
        }

        /// <summary>
        /// Post process payment (used by payment gateways that require completion on an external website).
        /// </summary>
        /// <param name="postProcessPaymentRequest">Payment info required for an order processing.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public Task PostProcessPaymentAsync(PostProcessPaymentRequest postProcessPaymentRequest)
        {
            return Task.CompletedTask;
        }

        /// <summary>
        /// Checks whether to hide this payment method depending on the shopping cart and other conditions.
        /// </summary>
        /// <param name="cart">Shopping cart.</param>
        /// <returns>A task that represents the asynchronous operation, containing a value indicating whether to hide this plugin.</returns>
        public async Task<bool> HidePaymentMethodAsync(IList<ShoppingCartItem> cart)
        {
            try
            {
                // Hide if the working currency is not supported
                var currency = await _workContext.GetWorkingCurrencyAsync();
                if (!_swissQRBillService.IsSupportedCurrency(currency?.CurrencyCode))
                {
                    if (_apiDebug)
                        await PrintMessage($"HidePaymentMethodAsync: Hiding because currency '{currency?.CurrencyCode}' is not CHF or EUR");
                    return true;
                }

                // Hide if the plugin is not configured
                var store = await _storeContext.GetCurrentStoreAsync();
                var settings = await _swissQRBillService.LoadSettingsAsync(store.Id);
                if (!_swissQRBillService.IsConfigured(settings))
                {
                    if (_apiDebug)
                        await PrintMessage($"HidePaymentMethodAsync: Hiding because plugin is not configured for store {store.Id}");
                    return true;
                }

                return false;
            }
            catch (Exception exception)
            {
                await _logger.ErrorAsync($"{SwissQRBillDefaults.PluginName}: Error in HidePaymentMethodAsync - {exception.Message}", exception);
                return true;
            }
        }

        /// <summary>
        /// Gets additional handling fee.
        /// </summary>
        /// <param name="cart">Shopping cart.</param>
        /// <returns>A task that represents the asynchronous operation, containing additional handling fee of a certain payment method.</returns>
        public async Task<decimal> GetAdditionalHandlingFeeAsync(IList<ShoppingCartItem> cart)
        {
            return await _orderTotalCalculationService.CalculatePaymentAdditionalFeeAsync(
                cart,
                _paymentSettings.AdditionalFee,
                _paymentSettings.AdditionalFeePercentage);
        }

        /// <summary>
        /// Capture payment (not supported by this payment method).
        /// </summary>
        /// <param name="capturePaymentRequest">Capture payment request.</param>
        /// <returns>A task that represents the asynchronous operation, containing a capture payment result.</returns>
        public Task<CapturePaymentResult> CaptureAsync(CapturePaymentRequest capturePaymentRequest)
        {
            var result = new CapturePaymentResult();
            result.Errors.Add(SwissQRBillDefaults.PluginName + ": Capture is not supported.");
            return Task.FromResult(result);
        }

        /// <summary>
        /// Refund payment (not supported by this payment method).
        /// </summary>
        public Task<RefundPaymentResult> RefundAsync(RefundPaymentRequest refundPaymentRequest)
        {
            var result = new RefundPaymentResult();
            result.Errors.Add(SwissQRBillDefaults.PluginName + ": Refund is not supported.");
            return Task.FromResult(result);
        }

        /// <summary>
        /// Void payment (not supported by this payment method).
        /// </summary>
        public Task<VoidPaymentResult> VoidAsync(VoidPaymentRequest voidPaymentRequest)
        {
            var result = new VoidPaymentResult();
            result.Errors.Add(SwissQRBillDefaults.PluginName + ": Void is not supported.");
            return Task.FromResult(result);
        }

        /// <summary>
        /// Process recurring payment (not supported by this payment method).
        /// </summary>
        public Task<ProcessPaymentResult> ProcessRecurringPaymentAsync(ProcessPaymentRequest processPaymentRequest)
        {
            var result = new ProcessPaymentResult();
            result.Errors.Add(SwissQRBillDefaults.PluginName + ": Recurring payment is not supported.");
            return Task.FromResult(result);
        }

        /// <summary>
        /// Cancel recurring payment (not supported by this payment method).
        /// </summary>
        public Task<CancelRecurringPaymentResult> CancelRecurringPaymentAsync(CancelRecurringPaymentRequest cancelPaymentRequest)
        {
            var result = new CancelRecurringPaymentResult();
            result.Errors.Add(SwissQRBillDefaults.PluginName + ": Recurring payment cancellation is not supported.");
            return Task.FromResult(result);
        }

        /// <summary>
        /// Validate whether the payment method can be re-posted on an external gateway.
        /// </summary>
        public Task<bool> CanRePostProcessPaymentAsync(Order order)
        {
            ArgumentNullException.ThrowIfNull(order, nameof(order));
            return Task.FromResult(false);
        }

        /// <summary>
        /// Validate a required payment information (form).
        /// </summary>
        public Task<IList<string>> ValidatePaymentFormAsync(IFormCollection form)
        {
            return Task.FromResult<IList<string>>(new List<string>());
        }

        /// <summary>
        /// Get a payment info (no form data is needed).
        /// </summary>
        public Task<ProcessPaymentRequest> GetPaymentInfoAsync(IFormCollection form)
        {
            return Task.FromResult(new ProcessPaymentRequest());
        }

        #endregion

        #region Installation

        /// <summary>
        /// Activates the widget of this plugin if it is not active yet.
        /// </summary>
        private async Task EnsureWidgetIsActiveAsync()
        {
            var widgetSettings = Nop.Core.Infrastructure.EngineContext.Current.Resolve<WidgetSettings>();
            if (!widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                widgetSettings.ActiveWidgetSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(widgetSettings);
            }
        }

        /// <summary>
        /// Installs the plugin: saves settings, registers the message template, and activates widget.
        /// </summary>
        public override async Task InstallAsync()
        {
            await InstallLocaleResources.InstallAsync();

            // Save default settings
            var settings = new SwissQRBillPaymentSettings
            {
                // Creditor - empty by default (admin must fill in before use)
                Iban = string.Empty,
                CreditorName = string.Empty,
                CreditorStreet = string.Empty,
                CreditorHouseNumber = string.Empty,
                CreditorPostalCode = string.Empty,
                CreditorTown = string.Empty,
                CreditorCountryCode = "CH",

                // Reference type defaults to SCOR
                ReferenceType = ReferenceType.CreditorReference,
                ReferencePrefix = "",
                MessageTemplate = SwissQRBillDefaults.DefaultMessageTemplate,

                // Language & output
                DefaultBillLanguage = BillLanguage.German,
                CharacterSet = BillCharacterSet.Latin1Subset,
                PdfOutputSize = PdfOutputSize.A4Sheet,

                // Feature flags
                SendQrBillEmail = true,
                ShowOnCheckoutCompleted = true,
                ShowOnOrderDetails = true,
                DescriptionText = "",

                // Payment method settings
                SkipPaymentInfo = false,
                AdditionalFee = 0,
                AdditionalFeePercentage = false,

                // Debugging
                showDebugInfo = false,
                SerialNumber = ""
            };

            await _settingService.SaveSettingAsync(settings);

            // Add plugin as active payment method
            var paymentSettings = Nop.Core.Infrastructure.EngineContext.Current.Resolve<PaymentSettings>();
            if (!paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                paymentSettings.ActivePaymentMethodSystemNames.Add(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(paymentSettings);
            }

            // Activate the widget
            await EnsureWidgetIsActiveAsync();

            // Ensure the email template exists
            await _swissQRBillMessageService.EnsureMessageTemplateAsync();

            await base.InstallAsync();
        }

        /// <summary>
        /// Uninstalls the plugin: removes settings, message template, and deactivates widget.
        /// </summary>
        public override async Task UninstallAsync()
        {
            await InstallLocaleResources.UnInstallAsync(SwissQRBillDefaults.ResourceMask);
            await _settingService.DeleteSettingAsync<SwissQRBillPaymentSettings>();

            // Remove from payment methods
            var paymentSettings = Nop.Core.Infrastructure.EngineContext.Current.Resolve<PaymentSettings>();
            if (paymentSettings.ActivePaymentMethodSystemNames.Contains(PluginDescriptor.SystemName))
            {
                paymentSettings.ActivePaymentMethodSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(paymentSettings);
            }

            // Remove the widget activation
            var widgetSettings = Nop.Core.Infrastructure.EngineContext.Current.Resolve<WidgetSettings>();
            if (widgetSettings.ActiveWidgetSystemNames.Contains(PluginDescriptor.SystemName))
            {
                widgetSettings.ActiveWidgetSystemNames.Remove(PluginDescriptor.SystemName);
                await _settingService.SaveSettingAsync(widgetSettings);
            }

            // Remove the email template
            await _swissQRBillMessageService.DeleteMessageTemplateAsync();

            await base.UninstallAsync();
        }

        /// <summary>
        /// Updates the plugin; ensures widget is active and email template exists.
        /// </summary>
        public override async Task UpdateAsync(string currentVersion, string targetVersion)
        {
            await InstallLocaleResources.UpdateAsync();

            await EnsureWidgetIsActiveAsync();

            await _swissQRBillMessageService.EnsureMessageTemplateAsync();
        }

        #endregion

        #region Configuration Page URL

        /// <summary>
        /// Gets the URL for the plugin configuration page.
        /// </summary>
        public override string GetConfigurationPageUrl()
        {
            return $"{_webHelper.GetStoreLocation()}Admin/SwissQRBillPaymentSettings/Configure";
        }

        #endregion

        #region View Component

        /// <summary>
        /// Gets the view component used for the payment info step.
        /// </summary>
        public Type GetPublicViewComponent()
        {
            return typeof(SwissQRBillPaymentViewComponent);
        }

        #endregion

        #region Properties

        /// <summary>
        /// Payment processor does not support capture.
        /// </summary>
        public bool SupportCapture => false;

        /// <summary>
        /// Payment processor does not support partial refunds.
        /// </summary>
        public bool SupportPartiallyRefund => false;

        /// <summary>
        /// Payment processor does not support refunds.
        /// </summary>
        public bool SupportRefund => false;

        /// <summary>
        /// Payment processor does not support voids.
        /// </summary>
        public bool SupportVoid => false;

        /// <summary>
        /// Gets the recurring payment type.
        /// </summary>
        public RecurringPaymentType RecurringPaymentType => RecurringPaymentType.NotSupported;

        /// <summary>
        /// Gets the payment method type (Standard).
        /// </summary>
        public PaymentMethodType PaymentMethodType => PaymentMethodType.Standard;

        /// <summary>
        /// Gets a value indicating whether customers can skip selecting payment info (via admin setting).
        /// </summary>
        public bool SkipPaymentInfo => _paymentSettings.SkipPaymentInfo;

        /// <summary>
        /// Gets the localized payment method description.
        /// </summary>
        public async Task<string> GetPaymentMethodDescriptionAsync()
        {
            return await _localizationService.GetResourceAsync(
                SwissQRBillDefaults.PublicResourcePrefix + "PaymentMethodDescription");
        }

        #endregion

        #region Widget

        /// <summary>
        /// Gets widget zones to inject widgets into.
        /// </summary>
        public Task<IList<string>> GetWidgetZonesAsync()
        {
            IList<string> zones = new List<string>
            {
                PublicWidgetZones.CheckoutCompletedBottom,
                PublicWidgetZones.OrderDetailsPageOverview,
                AdminWidgetZones.OrderDetailsButtons,
                AdminWidgetZones.OrderDetailsBlock
            };
            return Task.FromResult(zones);
        }

        /// <summary>
        /// Gets the view component to display in widget zones.
        /// </summary>
        public Type GetWidgetViewComponent(string widgetZone)
        {
            if ((widgetZone ?? "").StartsWith("adminarea_", StringComparison.InvariantCultureIgnoreCase))
            {
                return typeof(SwissQRBillAdminOrderViewComponent);
            }

            return typeof(SwissQRBillOrderViewComponent);
        }

        /// <summary>
        /// Gets a value indicating whether this plugin should be hidden from the widget list UI.
        /// </summary>
        public bool HideInWidgetList => true;

        #endregion
    }
}
