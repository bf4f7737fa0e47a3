using Codecrete.SwissQRBill.Generator;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Domain;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment.Helpers;

/// <summary>
/// Translation of the plugin bill language into the QR-bill generator enum
/// and mapping between nopCommerce language cultures and the QR-bill languages.
/// </summary>
public static class SwissQRBillLanguageHelper
{
    #region Methods

    /// <summary>
    /// Converts a plugin <see cref="BillLanguage"/> into the library <see cref="Language"/> enum.
    /// </summary>
    public static Language ToQrLanguage(BillLanguage language)
    {
        return language switch
        {
            BillLanguage.French => Language.Fr,
            BillLanguage.Italian => Language.It,
            BillLanguage.English => Language.En,
            _ => Language.De
        };
    }

    /// <summary>
    /// Maps a nopCommerce language culture (e.g. "de-CH") onto one of the
    /// languages supported by Swiss QR-bills. If the culture is not supported,
    /// the configured fallback language is used.
    /// </summary>
    public static Language FromCulture(string languageCulture, BillLanguage fallback)
    {
        var culture = (languageCulture ?? string.Empty).Trim().ToLowerInvariant();
        if(culture.Length >= 2)
        {
            var twoLetters = culture.Substring(0, 2);
            switch(twoLetters)
            {
                case "de": return Language.De;
                case "fr": return Language.Fr;
                case "it": return Language.It;
                case "en": return Language.En;
                case "rm": return Language.Rm;
            }
        }

        return ToQrLanguage(fallback);
    }

    /// <summary>
    /// Returns the language name used in plugin messages.
    /// </summary>
    public static string GetDisplayName(Language language)
    {
        return language switch
        {
            Language.Fr => "French",
            Language.It => "Italian",
            Language.Rm => "Rumantsch",
            Language.En => "English",
            _ => "German"
        };
    }

    #endregion
}
