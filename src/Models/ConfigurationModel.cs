/*
 * View model record for the plugin's admin settings page in nopCommerce. Most settings pair a
 * value with a matching _OverrideForStore flag, and ActiveStoreScopeConfiguration says which store
 * scope those flags apply to. Labels come from the NopResourceDisplayName resource keys. Dropdowns
 * take their options from separate SelectList or SelectListItem properties, while the model binds
 * only the chosen value. Per-language description text goes in Locales, through the nested
 * ConfigurationLocalizedModel, which satisfies ILocalizedModel.
 */
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment.Models
{
    /// <summary>
    /// Represents a configuration model
    /// </summary>
    public record ConfigurationModel : BaseNopModel, ILocalizedModel<ConfigurationModel.ConfigurationLocalizedModel>
    {
        #region Ctor
        /// <summary>
        /// Only Locales and AvailableCountries start as empty collections, so code can add to them
        /// or loop over them at once; the SelectList properties stay null until something assigns
        /// them.
        /// </summary>
        public ConfigurationModel()
        {
            Locales = [];
            AvailableCountries = [];
        }

        #endregion

        #region Properties
        /// <summary>
        /// In nopCommerce's multi-store settings pattern, this holds the store id being edited, and
        /// zero means the shared settings for all stores.
        /// </summary>
        public int ActiveStoreScopeConfiguration { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwissQRBillPayment.Iban")]
        public string Iban { get; set; }
        /// <summary>
        /// Each _OverrideForStore flag records whether its setting has its own value for the chosen
        /// store rather than the shared one; properties with no such flag have no per-store
        /// override in this model.
        /// </summary>
        public bool Iban_OverrideForStore { get; set; }

        /// <summary>
        /// Unlike Iban, this has no display name resource and no override flag.
        /// </summary>
        public string IbanKind { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwissQRBillPayment.CreditorName")]
        public string CreditorName { get; set; }
        public bool CreditorName_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwissQRBillPayment.CreditorStreet")]
        public string CreditorStreet { get; set; }
        public bool CreditorStreet_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwissQRBillPayment.CreditorHouseNumber")]
        public string CreditorHouseNumber { get; set; }
        public bool CreditorHouseNumber_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwissQRBillPayment.CreditorPostalCode")]
        public string CreditorPostalCode { get; set; }
        public bool CreditorPostalCode_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwissQRBillPayment.CreditorTown")]
        public string CreditorTown { get; set; }
        public bool CreditorTown_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwissQRBillPayment.CreditorCountryCode")]
        public string CreditorCountryCode { get; set; }
        public bool CreditorCountryCode_OverrideForStore { get; set; }
        /// <summary>
        /// Options for the CreditorCountryCode dropdown; the model binds only the selected string
        /// value.
        /// </summary>
        public IList<SelectListItem> AvailableCountries { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwissQRBillPayment.ReferenceType")]
        public int ReferenceTypeId { get; set; }
        public bool ReferenceTypeId_OverrideForStore { get; set; }
        public SelectList ReferenceTypeValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwissQRBillPayment.ReferencePrefix")]
        public string ReferencePrefix { get; set; }
        public bool ReferencePrefix_OverrideForStore { get; set; }

        /// <summary>
        /// Has no display name and no override flag, so it is not one of the per-store settings.
        /// </summary>
        public string SampleReference { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwissQRBillPayment.MessageTemplate")]
        public string MessageTemplate { get; set; }
        public bool MessageTemplate_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwissQRBillPayment.DefaultBillLanguage")]
        public int DefaultBillLanguageId { get; set; }
        public bool DefaultBillLanguageId_OverrideForStore { get; set; }
        public SelectList DefaultBillLanguageValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwissQRBillPayment.CharacterSet")]
        public int CharacterSetId { get; set; }
        public bool CharacterSetId_OverrideForStore { get; set; }
        public SelectList CharacterSetValues { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwissQRBillPayment.PdfOutputSize")]
        public int PdfOutputSizeId { get; set; }
        public bool PdfOutputSizeId_OverrideForStore { get; set; }
        public SelectList PdfOutputSizeValues { get; set; }

        /// <summary>
        /// A plain string with no display name or override flag, outside the per-store settings.
        /// </summary>
        public string PreviewSvg { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwissQRBillPayment.SendQrBillEmail")]
        public bool SendQrBillEmail { get; set; }
        public bool SendQrBillEmail_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwissQRBillPayment.ShowOnCheckoutCompleted")]
        public bool ShowOnCheckoutCompleted { get; set; }
        public bool ShowOnCheckoutCompleted_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwissQRBillPayment.ShowOnOrderDetails")]
        public bool ShowOnOrderDetails { get; set; }
        public bool ShowOnOrderDetails_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwissQRBillPayment.DescriptionText")]
        public string DescriptionText { get; set; }
        public bool DescriptionText_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwissQRBillPayment.SkipPaymentInfo")]
        public bool SkipPaymentInfo { get; set; }
        public bool SkipPaymentInfo_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwissQRBillPayment.AdditionalFee")]
        public decimal AdditionalFee { get; set; }
        public bool AdditionalFee_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwissQRBillPayment.AdditionalFeePercentage")]
        public bool AdditionalFeePercentage { get; set; }
        public bool AdditionalFeePercentage_OverrideForStore { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwissQRBillPayment.showDebugInfo")]
        public bool showDebugInfo { get; set; }

        /// <summary>
        /// StoreUrl and SerialNumber have display names but no override flags, so they are not set
        /// per store.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwissQRBillPayment.StoreUrl")]
        public string StoreUrl { get; set; }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwissQRBillPayment.SerialNumber")]
        public string SerialNumber { get; set; }
        
        public LicenseStatus LicenseStatus { get; set; }
        /// <summary>
        /// Kept as a string rather than a date type, so the model does no date parsing.
        /// </summary>
        public string TrialPeriodEnd { get; set; }

        /// <summary>
        /// Holds one entry per language, each carrying that language's DescriptionText.
        /// </summary>
        public IList<ConfigurationLocalizedModel> Locales { get; set; }

        #endregion

        #region Nested class

        /// <summary>
        /// One language's values, keyed by LanguageId; it reuses the top-level DescriptionText
        /// resource key, so the localized and default fields get the same label.
        /// </summary>
        public class ConfigurationLocalizedModel : ILocalizedLocaleModel
        {
            public int LanguageId { get; set; }

            [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.SwissQRBillPayment.DescriptionText")]
            public string DescriptionText { get; set; }
        }

        #endregion
    }

}
