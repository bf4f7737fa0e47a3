/*
 * Holds the plugin's shared constants: route names and URL templates, response header names and
 * values, the notification template name, its tokens and texts, supported currencies, amount and
 * field length limits, PDF cache settings and preview sample data. Every member is a get-only
 * expression-bodied property, so AllTokens and SupportedCurrencies build a new collection on each
 * read, and changing one copy leaves later reads untouched.
 */
using System;
using System.Collections.Generic;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment;

public static class SwissQRBillDefaults
{
    #region Resource prefixes

    /// <summary>
    /// These three pass straight through to PluginDescriptor, so their values are set only there.
    /// </summary>
    public static string AdminResourcePrefix => PluginDescriptor.AdminResourcePrefix;

    public static string PublicResourcePrefix => PluginDescriptor.PublicResourcePrefix;

    public static string ResourceMask => PluginDescriptor.ResourceMask;

    #endregion

    #region Plugin

    public static string SystemName => PluginInfo.SystemName;

    public static string PluginName => PluginInfo.SystemName;

    #endregion

    #region Routes

    public static string PdfRoute => "MelveVo.SwissQRBillPayment.Pdf";

    /// <summary>
    /// {orderGuid} is a route parameter bound to the Pdf action, while the .pdf suffix is literal
    /// text, so a request URL must end in .pdf to match.
    /// </summary>
    public static string PdfUrl => "MelveVo/SwissQRBillPayment/Pdf/{orderGuid}.pdf";

    public static string PdfPath => "MelveVo/SwissQRBillPayment/Pdf";

    public static string SvgRoute => "MelveVo.SwissQRBillPayment.Svg";

    public static string SvgUrl => "Plugin.SwissQRBillPayment/Svg";

    /// <summary>
    /// Cache-Control value that tells clients and proxies neither to store the response nor to
    /// reuse it without revalidating.
    /// </summary>
    public static string CacheControl => "no-cache, no-store, must-revalidate";

    public static string HeaderCacheControl => "Cache-Control";

    public static string HeaderVary => "Vary";

    public static string VaryAcceptEncoding => "Accept-Encoding";

    public static string HeaderContentDisposition => "Content-Disposition";

    public static string DispositionInline => "inline";

    #endregion

    #region Notification templates

    /// <summary>
    /// System name of the store-owner notification template, and also the prefix shared by every
    /// Token key below.
    /// </summary>
    public static string MessageTemplateName => "MelveVo.SwissQRBill.OrderPlaced.StoreOwnerNotification";

    #endregion

    #region Tokens

    public static string TokenIban => "MelveVo.SwissQRBill.OrderPlaced.StoreOwnerNotification.IBAN";

    public static string TokenReference => "MelveVo.SwissQRBill.OrderPlaced.StoreOwnerNotification.Reference";

    public static string TokenReferenceType => "MelveVo.SwissQRBill.OrderPlaced.StoreOwnerNotification.ReferenceType";

    public static string TokenAmount => "MelveVo.SwissQRBill.OrderPlaced.StoreOwnerNotification.Amount";

    public static string TokenCurrency => "MelveVo.SwissQRBill.OrderPlaced.StoreOwnerNotification.Currency";

    public static string TokenCreditor => "MelveVo.SwissQRBill.OrderPlaced.StoreOwnerNotification.Creditor";

    public static string TokenMessage => "MelveVo.SwissQRBill.OrderPlaced.StoreOwnerNotification.Message";

    public static string TokenPdfUrl => "MelveVo.SwissQRBill.OrderPlaced.StoreOwnerNotification.PdfAttachmentLink";

    /// <summary>
    /// Wraps each of the eight token keys in percent signs. For example, TokenIban becomes
    /// %MelveVo.SwissQRBill.OrderPlaced.StoreOwnerNotification.IBAN%, the placeholder form used in
    /// the subject and body.
    /// </summary>
    public static string[] AllTokens => new[]
    {
        TokenIban, TokenReference, TokenReferenceType, TokenAmount, TokenCurrency,
        TokenCreditor, TokenMessage, TokenPdfUrl,
    }.Select(token => $"%{token}%").ToArray();

    #endregion

    #region Message template

    /// <summary>
    /// Puts the store name token ahead of the plugin's own subject token, separated by a period and
    /// a space.
    /// </summary>
    public static string MessageTemplateSubject => "%Store.Name%. %MelveVo.SwissQRBill.OrderPlaced.StoreOwnerNotification.Subject%";

    /// <summary>
    /// Each placeholder sits on its own line, joined with Environment.NewLine, so the line break
    /// sequence depends on the host operating system.
    /// </summary>
    public static string MessageTemplateBody => "%MelveVo.SwissQRBill.OrderPlaced.StoreOwnerNotification.Body%" + Environment.NewLine +
        "%MelveVo.SwissQRBill.OrderPlaced.StoreOwnerNotification.OrderNumber%" + Environment.NewLine +
        "%MelveVo.SwissQRBill.OrderPlaced.StoreOwnerNotification.Amount%" + Environment.NewLine +
        "%MelveVo.SwissQRBill.OrderPlaced.StoreOwnerNotification.Reference%" + Environment.NewLine +
        "%MelveVo.SwissQRBill.OrderPlaced.StoreOwnerNotification.DueDate%" + Environment.NewLine +
        "%MelveVo.SwissQRBill.OrderPlaced.StoreOwnerNotification.Shop%" + Environment.NewLine +
        "%MelveVo.SwissQRBill.OrderPlaced.StoreOwnerNotification.SupportEmail%" + Environment.NewLine +
        "%MelveVo.SwissQRBill.OrderPlaced.StoreOwnerNotification.IBAN%" + Environment.NewLine +
        "%MelveVo.SwissQRBill.OrderPlaced.StoreOwnerNotification.Reference%" + Environment.NewLine +
        "%MelveVo.SwissQRBill.OrderPlaced.StoreOwnerNotification.Amount%" + Environment.NewLine +
        "%MelveVo.SwissQRBill.OrderPlaced.StoreOwnerNotification.PdfAttachmentLink%";

    #endregion

    #region Supported currencies

    public static IList<string> SupportedCurrencies => new List<string> { "CHF", "EUR" };

    #endregion

    #region Plugin limits

    /// <summary>
    /// 0.01 is one cent or centime, the smallest unit of either supported currency.
    /// </summary>
    public static decimal MinAmount => 0.01M;

    public static decimal MaxAmount => 999999999.99M;

    public static int NameMaxLength => 70;

    public static int StreetMaxLength => 70;

    public static int HouseNumberMaxLength => 16;

    public static int PostalCodeMaxLength => 16;

    public static int TownMaxLength => 35;

    public static int MessageTemplateMaxLength => 120;

    public static int UnstructuredMessageMaxLength => 140;

    /// <summary>
    /// A Swiss QR reference has 27 digits, so a 26-digit base leaves room for one check digit.
    /// </summary>
    public static int QrReferenceBaseLength => 26;

    public static int QrReferencePrefixMaxLength => 16;

    public static int CreditorReferencePrefixMaxLength => 11;

    #endregion

    #region PDF cache

    /// <summary>
    /// Folder name for stored QR-bill PDFs, with PdfFileMaxAgeDays giving 30 days as their age
    /// limit.
    /// </summary>
    public static string PdfFolder => "swiss-qrbills";

    public static int PdfFileMaxAgeDays => 30;

    #endregion

    #region Preview sample data

    /// <summary>
    /// SampleOrderId and SampleOrderNumber both carry 1052, so a preview shows the same number
    /// whichever one it reads.
    /// </summary>
    public static int SampleOrderId => 1052;

    public static string SampleOrderNumber => "1052";

    public static decimal SampleAmount => 149.90M;

    public static string SampleCurrency => "CHF";

    public static string SampleDebtorName => "Susan Parson";

    public static string SampleDebtorStreet => "Rosengasse";

    public static string SampleDebtorHouseNumber => "12";

    public static string SampleDebtorPostalCode => "4051";

    public static string SampleDebtorTown => "Basel";

    public static string SampleDebtorCountryCode => "CH";

    /// <summary>
    /// These double-brace placeholders are separate from the percent-delimited notification tokens.
    /// With SampleOrderNumber put in for {{OrderNumber}}, DefaultMessageTemplate reads "Purchase
    /// 1052 — thank you!".
    /// </summary>
    public static string MessageTokenOrderNumber => "{{OrderNumber}}";

    public static string MessageTokenStoreName => "{{StoreName}}";

    public static string DefaultMessageTemplate => "Purchase {{OrderNumber}} — thank you!";
    #endregion
}
