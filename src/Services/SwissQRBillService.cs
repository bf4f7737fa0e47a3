/*
 * Builds Swiss QR-bill payment slips for orders and for a settings preview, checks the plugin
 * settings behind them, and renders the result as SVG or PDF. BuildBillAsync and
 * BuildSampleBillAsync both prepare a SwissQRBillData object and pass it to CreateBillAsync. That
 * method assembles the library Bill, cross-checks its reference, validates it, and only then
 * copies the cleaned bill and its display values into the data. Both build methods catch
 * exceptions and report them through data.Error, so RenderSvg, RenderPdf and SavePdfToDiskAsync
 * must be given a data object whose Bill was set. Settings checks come from GetSettingsProblems,
 * which both ValidateSettingsAsync and IsConfigured use, and debug traces are written only when
 * the settings enable them.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using Codecrete.SwissQRBill.Generator;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Domain;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Helpers;
using Nop.Core.Infrastructure;
using Nop.Services.Common;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Logging;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment.Services;

public class SwissQRBillService : ISwissQRBillService
{
    /// <summary>
    /// Matches exactly two uppercase ASCII letters; callers trim and upper-case first, so an input
    /// of " ch" becomes "CH" and passes.
    /// </summary>
    private static readonly Regex countryCodeRegex = new(
        @"^[A-Z]{2}$",
        RegexOptions.Compiled);

    private readonly IAddressService addressService;
    private readonly ICountryService countryService;
    private readonly ICurrencyService currencyService;
    private readonly ILanguageService languageService;
    private readonly ILocalizationService localizationService;
    private readonly ILogger logger;
    private readonly INopFileProvider fileProvider;
    private readonly Nop.Services.Catalog.IPriceCalculationService priceCalculationService;
    private readonly Nop.Services.Configuration.ISettingService settingService;
    private readonly Nop.Core.IStoreContext storeContext;
    private readonly Nop.Services.Stores.IStoreService storeService;
    private readonly ZENDATRALogger zendatraLogger;

    public SwissQRBillService(
        IAddressService addressService,
        ICountryService countryService,
        ICurrencyService currencyService,
        ILanguageService languageService,
        ILocalizationService localizationService,
        ILogger logger,
        INopFileProvider fileProvider,
        Nop.Services.Catalog.IPriceCalculationService priceCalculationService,
        Nop.Services.Configuration.ISettingService settingService,
        Nop.Core.IStoreContext storeContext,
        Nop.Services.Stores.IStoreService storeService,
        ZENDATRALogger zendatraLogger)
    {
        this.addressService = addressService;
        this.countryService = countryService;
        this.currencyService = currencyService;
        this.languageService = languageService;
        this.localizationService = localizationService;
        this.logger = logger;
        this.fileProvider = fileProvider;
        this.priceCalculationService = priceCalculationService;
        this.settingService = settingService;
        this.storeContext = storeContext;
        this.storeService = storeService;
        this.zendatraLogger = zendatraLogger;
    }

    #region Settings

    /// <summary>
    /// Reads the payment settings for the given store through the setting service.
    /// </summary>
    public async Task<SwissQRBillPaymentSettings> LoadSettingsAsync(int storeId)
    {
        return await settingService.LoadSettingAsync<SwissQRBillPaymentSettings>(storeId);
    }

    /// <summary>
    /// Turns each problem key into its localized admin text. When a problem carries a parameter,
    /// that text is used as a composite format string, so a resource containing {0} receives the
    /// normalized IBAN. An empty list means the settings are usable.
    /// </summary>
    public async Task<IList<string>> ValidateSettingsAsync(SwissQRBillPaymentSettings settings)
    {
        var result = new List<string>();
        foreach (var problem in GetSettingsProblems(settings))
        {
            var message = await GetResourceAsync(problem.Key);
            result.Add(problem.Parameter is null ? message : string.Format(message, problem.Parameter));
        }

        return result;
    }

    /// <summary>
    /// Runs the same checks without localization, so it returns true exactly when
    /// ValidateSettingsAsync would return an empty list.
    /// </summary>
    public bool IsConfigured(SwissQRBillPaymentSettings settings)
    {
        return GetSettingsProblems(settings).Count == 0;
    }

    /// <summary>
    /// Collects every problem instead of stopping at the first, except that null settings yield
    /// only the IBAN-required key. Null text fields count as empty, and text is trimmed before its
    /// length is checked.
    /// </summary>
    private static IList<(string Key, string? Parameter)> GetSettingsProblems(SwissQRBillPaymentSettings? settings)
    {
        var problems = new List<(string Key, string? Parameter)>();
        if (settings is null)
        {
            problems.Add(("MelveVo.Plugin.Payments.SwissQRBillPayment.Settings.IbanRequired", null));
            return problems;
        }

        // The IBAN checks form a chain: empty, then rejected by the library's IsValidIban, then
        // not Swiss or Liechtenstein. Only an IBAN that passes all three is checked against the
        // reference type.
        var normalizedIban = SwissQRBillReferenceHelper.NormalizeIban(settings.Iban);
        if (string.IsNullOrEmpty(normalizedIban))
        {
            problems.Add(("MelveVo.Plugin.Payments.SwissQRBillPayment.Settings.IbanRequired", null));
        }
        else if (!Codecrete.SwissQRBill.Generator.Payments.IsValidIban(normalizedIban))
        {
            problems.Add(("MelveVo.Plugin.Payments.SwissQRBillPayment.Settings.IbanInvalid", normalizedIban));
        }
        else if (!SwissQRBillReferenceHelper.IsSwissOrLiechtensteinIban(normalizedIban))
        {
            problems.Add(("MelveVo.Plugin.Payments.SwissQRBillPayment.Settings.IbanNotSwiss", null));
        }
        else
        {
            // A QR-IBAN must be paired with a QR reference, and any other IBAN must not use one;
            // each mismatch adds its own key.
            var isQrIban = SwissQRBillReferenceHelper.IsQrIban(normalizedIban);
            if (isQrIban && settings.ReferenceType != ReferenceType.QrReference)
                problems.Add(("MelveVo.Plugin.Payments.SwissQRBillPayment.Settings.QrIbanNeedsQrReference", null));
            if (!isQrIban && settings.ReferenceType == ReferenceType.QrReference)
                problems.Add(("MelveVo.Plugin.Payments.SwissQRBillPayment.Settings.NonQrIbanNeedsNonQrReference", null));
        }

        // The prefix is checked only for the two reference types that use it, so with no reference
        // any prefix passes. The creditor-reference check receives the prefix upper-cased, while
        // the QR check receives it only trimmed.
        var prefix = (settings.ReferencePrefix ?? "").Trim();
        if (settings.ReferenceType == ReferenceType.QrReference
            && !SwissQRBillReferenceHelper.IsValidQrReferencePrefix(prefix))
            problems.Add(("MelveVo.Plugin.Payments.SwissQRBillPayment.Settings.ReferencePrefixInvalidQr", null));

        if (settings.ReferenceType == ReferenceType.CreditorReference
            && !SwissQRBillReferenceHelper.IsValidCreditorReferencePrefix(prefix.ToUpperInvariant()))
            problems.Add(("MelveVo.Plugin.Payments.SwissQRBillPayment.Settings.ReferencePrefixInvalidCreditorRef", null));

        // A blank name and a name longer than NameMaxLength both report the same key.
        if (string.IsNullOrWhiteSpace(settings.CreditorName)
            || (settings.CreditorName ?? "").Trim().Length > SwissQRBillDefaults.NameMaxLength)
            problems.Add(("MelveVo.Plugin.Payments.SwissQRBillPayment.Settings.CreditorNameRequired", null));

        if ((settings.CreditorStreet ?? "").Trim().Length > SwissQRBillDefaults.StreetMaxLength)
            problems.Add(("MelveVo.Plugin.Payments.SwissQRBillPayment.Settings.CreditorStreetTooLong", null));

        if ((settings.CreditorHouseNumber ?? "").Trim().Length > SwissQRBillDefaults.HouseNumberMaxLength)
            problems.Add(("MelveVo.Plugin.Payments.SwissQRBillPayment.Settings.CreditorHouseNumberTooLong", null));

        // Postal code and town must be present and within their length limits, while street and
        // house number are only length-bounded and may be empty.
        var postalCode = (settings.CreditorPostalCode ?? "").Trim();
        if (postalCode.Length == 0 || postalCode.Length > SwissQRBillDefaults.PostalCodeMaxLength)
            problems.Add(("MelveVo.Plugin.Payments.SwissQRBillPayment.Settings.CreditorPostalCodeRequired", null));

        var town = (settings.CreditorTown ?? "").Trim();
        if (town.Length == 0 || town.Length > SwissQRBillDefaults.TownMaxLength)
            problems.Add(("MelveVo.Plugin.Payments.SwissQRBillPayment.Settings.CreditorTownRequired", null));

        if (!countryCodeRegex.IsMatch((settings.CreditorCountryCode ?? "").Trim().ToUpperInvariant()))
            problems.Add(("MelveVo.Plugin.Payments.SwissQRBillPayment.Settings.CreditorCountryInvalid", null));

        if ((settings.MessageTemplate ?? "").Trim().Length > SwissQRBillDefaults.MessageTemplateMaxLength)
            problems.Add(("MelveVo.Plugin.Payments.SwissQRBillPayment.Settings.MessageTemplateTooLong", null));

        return problems;
    }

    /// <summary>
    /// Returns the trimmed, upper-cased code when it has exactly two characters and an empty string
    /// otherwise. The result feeds the bill format's local country and the creditor display lines.
    /// </summary>
    private static string GetCreditorCountryCode(SwissQRBillPaymentSettings settings)
    {
        var code = (settings.CreditorCountryCode ?? "").Trim().ToUpperInvariant();
        return code.Length == 2 ? code : "";
    }

    #endregion

    #region QR bill logic

    /// <summary>
    /// Null becomes empty, and the value is trimmed and upper-cased before the lookup, so " chf "
    /// would match a "CHF" entry in SupportedCurrencies.
    /// </summary>
    public bool IsSupportedCurrency(string currencyCode)
    {
        var normalized = (currencyCode ?? "").Trim().ToUpperInvariant();
        return SwissQRBillDefaults.SupportedCurrencies.Contains(normalized);
    }

    /// <summary>
    /// Derives the reference from the settings' reference type and prefix plus the order id through
    /// the helper, without building a bill.
    /// </summary>
    public string CreateReference(SwissQRBillPaymentSettings settings, int orderId)
    {
        return SwissQRBillReferenceHelper.CreateReference(settings.ReferenceType, settings.ReferencePrefix, orderId);
    }

    /// <summary>
    /// Steps run in a fixed order and stop at the first failure: settings (loaded for the order's
    /// store when none are passed), validation, currency, amount range, and then language, debtor
    /// and message before CreateBillAsync. Each early exit sets data.Error, traces and returns. An
    /// exception is logged, and the returned data is never null.
    /// </summary>
    public async Task<SwissQRBillData> BuildBillAsync(Nop.Core.Domain.Orders.Order order, SwissQRBillPaymentSettings? settings = null)
    {
        ArgumentNullException.ThrowIfNull(order);

        // Order identifiers are set first so traces and errors still identify the order when a
        // later step fails.
        var data = new SwissQRBillData
        {
            OrderId = order.Id,
            OrderGuid = order.OrderGuid,
            CustomOrderNumber = order.CustomOrderNumber
        };

        try
        {
            settings ??= await LoadSettingsAsync(order.StoreId);

            var problems = await ValidateSettingsAsync(settings);
            if (problems.Any())
            {
                data.Error = string.Join(" ", problems);
                await TraceBillAsync(settings, "QR bill debug info", data);
                return data;
            }

            // Currency and amount are stored on data before they are checked, so the trace shows a
            // rejected value.
            var currencyCode = (order.CustomerCurrencyCode ?? "").Trim().ToUpperInvariant();
            data.Currency = currencyCode;
            if (!IsSupportedCurrency(currencyCode))
            {
                data.Error = string.Format(await GetResourceAsync("MelveVo.Plugin.Payments.SwissQRBillPayment.UnsupportedCurrency"), currencyCode);
                await TraceBillAsync(settings, "QR bill debug info", data);
                return data;
            }

            var amount = await GetOrderTotalAsync(order);
            data.Amount = amount;
            // The range check uses the converted, rounded total from GetOrderTotalAsync, not the
            // raw stored order total.
            if (amount < SwissQRBillDefaults.MinAmount || amount > SwissQRBillDefaults.MaxAmount)
            {
                data.Error = string.Format(await GetResourceAsync("MelveVo.Plugin.Payments.SwissQRBillPayment.AmountOutOfRange"), FormatAmount(amount));
                await TraceBillAsync(settings, "QR bill debug info", data);
                return data;
            }

            // The customer's language culture, which is null when no language is found, is passed
            // together with the settings' default bill language to choose the bill language.
            var language = await languageService.GetLanguageByIdAsync(order.CustomerLanguageId);
            var qrLanguage = SwissQRBillLanguageHelper.FromCulture(language?.LanguageCulture, settings.DefaultBillLanguage);

            var billingAddress = await addressService.GetAddressByIdAsync(order.BillingAddressId);
            string? countryCode = null;
            // The country is looked up only for a positive CountryId; otherwise countryCode stays
            // null for the debtor mapper, which may add entries to data.Warnings.
            if (billingAddress?.CountryId is > 0)
                countryCode = (await countryService.GetCountryByIdAsync(billingAddress.CountryId.Value))?.TwoLetterIsoCode;

            var debtor = SwissQRBillAddressMapper.MapDebtor(billingAddress, countryCode, ToQrCharacterSet(settings.CharacterSet), data.Warnings);

            var store = await storeService.GetStoreByIdAsync(order.StoreId);
            // The order's store name fills the store-name token of the message template.
            var message = BuildBillMessage(settings.MessageTemplate, order.CustomOrderNumber, store?.Name);

            await CreateBillAsync(data, settings, order.Id, amount, currencyCode, qrLanguage, debtor, message);
        }
        catch (Exception ex)
        {
            // Clears any bill that CreateBillAsync assigned before a later step threw, so a failed
            // build never carries a renderable bill next to its error.
            data.Bill = null;
            data.Error = ex.Message;
            await logger.ErrorAsync($"SwissQRBill: could not build bill for order {order.Id}. Error: {ex.Message}", ex);
        }

        // Reached on success and after a caught exception; the early returns trace before they
        // leave.
        await TraceBillAsync(settings, "QR bill debug info", data);
        return data;
    }

    /// <summary>
    /// Builds the preview shown for the settings, using fixed sample order id, number, amount,
    /// currency and debtor, the current store's name, and the language the caller picks. It does
    /// not run ValidateSettingsAsync, so problems appear only through library validation or an
    /// exception message in data.Error, and exceptions are not logged.
    /// </summary>
    public async Task<SwissQRBillData> BuildSampleBillAsync(SwissQRBillPaymentSettings settings, BillLanguage language)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var data = new SwissQRBillData
        {
            OrderId = SwissQRBillDefaults.SampleOrderId,
            OrderGuid = Guid.Empty,
            CustomOrderNumber = SwissQRBillDefaults.SampleOrderNumber
        };

        try
        {
            var store = await storeContext.GetCurrentStoreAsync();
            var message = BuildBillMessage(settings.MessageTemplate, SwissQRBillDefaults.SampleOrderNumber, store?.Name);

            await CreateBillAsync(data, settings,
                SwissQRBillDefaults.SampleOrderId, SwissQRBillDefaults.SampleAmount, SwissQRBillDefaults.SampleCurrency,
                SwissQRBillLanguageHelper.ToQrLanguage(language), SwissQRBillAddressMapper.SampleDebtor(), message);
        }
        catch (Exception ex)
        {
            data.Bill = null;
            data.Error = ex.Message;
        }

        await TraceBillAsync(settings, "QR bill sample", data);
        return data;
    }

    public byte[] RenderSvg(SwissQRBillData data)
    {
        // Without a bill, the data's own error becomes the exception message, falling back to a
        // fixed text.
        if (data?.Bill is null)
            throw new SwissQRBillException(data?.Error ?? "The QR bill is not available.");

        var bill = data.Bill;
        // Assigning Format changes the Bill held in data, so the bill keeps this SVG format after
        // the call until another render replaces it.
        bill.Format = new BillFormat(bill.Format)
        {
            OutputSize = OutputSize.PaymentPartOnly,
            GraphicsFormat = GraphicsFormat.SVG,
            SeparatorType = SeparatorType.None
        };
        return QRBill.Generate(bill);
    }

    public byte[] RenderPdf(SwissQRBillData data)
    {
        if (data?.Bill is null)
            throw new SwissQRBillException(data?.Error ?? "The QR bill PDF is not available.");

        var bill = data.Bill;
        // Any PdfOutputSize other than QrBillOnly selects the variant with extra space, and the
        // dashed line with scissors marks where to cut.
        bill.Format = new BillFormat(bill.Format)
        {
            OutputSize = data.PdfOutputSize == PdfOutputSize.QrBillOnly
                ? OutputSize.QrBillOnly
                : OutputSize.QrBillExtraSpace,
            GraphicsFormat = GraphicsFormat.PDF,
            SeparatorType = SeparatorType.DashedLineWithScissors
        };
        return QRBill.Generate(bill);
    }

    public async Task<string> SavePdfToDiskAsync(Nop.Core.Domain.Orders.Order order, SwissQRBillData data)
    {
        ArgumentNullException.ThrowIfNull(order);

        // The folder is pruned before each write, so old files are removed only as a side effect
        // of saving. If data has no bill, RenderPdf throws after the folder was already created
        // and pruned.
        var folder = fileProvider.MapPath(SwissQRBillDefaults.PdfFolder);
        fileProvider.CreateDirectory(folder);
        DeleteOldPdfFiles(folder);

        // The name uses the order GUID, so saving the same order again overwrites its earlier
        // file; the full path is returned.
        var path = fileProvider.Combine(folder, $"qrbill_{order.OrderGuid}.pdf");
        await fileProvider.WriteAllBytesAsync(path, RenderPdf(data));
        return path;
    }

    /// <summary>
    /// Deletes generated QR bill PDFs older than <see cref="SwissQRBillDefaults.PdfFileMaxAgeDays"/> days.
    /// Failures are swallowed so a locked or read-only file never breaks the request that triggered the cleanup.
    /// </summary>
    private void DeleteOldPdfFiles(string folder)
    {
        try
        {
            // For example, with a maximum age of 7 days, files last written more than 7 days
            // before the current UTC time are deleted.
            var cutoff = DateTime.UtcNow.AddDays(-SwissQRBillDefaults.PdfFileMaxAgeDays);
            foreach (var file in fileProvider.GetFiles(folder, "*.pdf", true))
            {
                try
                {
                    // The inner catch keeps one failing file from stopping the loop, while the
                    // outer catch covers listing the folder.
                    if (fileProvider.GetLastWriteTimeUtc(file) < cutoff)
                        fileProvider.DeleteFile(file);
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
    }

    public string FormatIban(string iban) => SwissQRBillReferenceHelper.FormatIban(iban);

    public string FormatReference(string reference, string referenceTypeCode) =>
        SwissQRBillReferenceHelper.FormatReference(reference, referenceTypeCode);

    /// <summary>
    /// Formats Swiss style, with a right single quotation mark as thousands separator, a period as
    /// decimal separator and always two decimals. For example, 1234.5 gives 1’234.50 and
    /// 1234567.891 gives 1’234’567.89.
    /// </summary>
    public string FormatAmount(decimal amount)
    {
        var info = new NumberFormatInfo
        {
            NumberGroupSeparator = "\u2019",
            NumberDecimalSeparator = "."
        };
        return amount.ToString("N2", info);
    }

    /// <summary>
    /// Builds the download name from the custom order number passed through SafeFileName; a null
    /// order passes null to that helper.
    /// </summary>
    public string GetPdfFileName(Nop.Core.Domain.Orders.Order? order) =>
        $"QR_{SwissQRBillReferenceHelper.SafeFileName(order?.CustomOrderNumber)}.pdf";

    #endregion

    #region Private helpers

    /// <summary>
    /// Writes the bill and its display values into data only after validation passes. If the bill
    /// is invalid, only data.Error and the collected warnings are set. Exceptions from the helpers
    /// or the reference cross-check propagate to the calling build method.
    /// </summary>
    private async Task CreateBillAsync(SwissQRBillData data, SwissQRBillPaymentSettings settings,
        int orderId, decimal amount, string currencyCode, Language language, Address debtor, string message)
    {
        var characterSet = ToQrCharacterSet(settings.CharacterSet);
        var iban = SwissQRBillReferenceHelper.NormalizeIban(settings.Iban);
        var localCountryCode = GetCreditorCountryCode(settings);
        var prefix = (settings.ReferencePrefix ?? "").Trim();

        var result = new Bill
        {
            Account = iban,
            Amount = amount,
            Currency = currencyCode,
            Creditor = SwissQRBillAddressMapper.MapCreditor(settings, characterSet, data.Warnings),
            Debtor = debtor,
            CharacterSet = characterSet
        };

        // The message is cleaned to the character set and the maximum length, which may add a
        // warning; an empty result leaves UnstructuredMessage unset.
        var cleanMessage = SwissQRBillAddressMapper.Clean(message, SwissQRBillDefaults.UnstructuredMessageMaxLength,
            characterSet, "unstructured message", data.Warnings);
        if (!string.IsNullOrEmpty(cleanMessage))
            result.UnstructuredMessage = cleanMessage;

        // For QR and creditor references, the library builds the final value from the helper's
        // base or raw string, adding its check digits. Any other type clears the reference and
        // marks the bill as having none.
        switch (settings.ReferenceType)
        {
            case ReferenceType.QrReference:
                result.CreateAndSetQRReference(SwissQRBillReferenceHelper.CreateQrReferenceBase(prefix, orderId));
                break;
            case ReferenceType.CreditorReference:
                result.CreateAndSetCreditorReference(SwissQRBillReferenceHelper.CreateCreditorReferenceRaw(prefix, orderId));
                break;
            default:
                result.Reference = null;
                result.ReferenceType = Bill.ReferenceTypeNoRef;
                break;
        }

        // Compares the library's reference, normalized with the same helper used for IBANs, with
        // the helper's own computation. A mismatch throws, so a bill with an unexpected reference
        // is never stored.
        var expectedReference = SwissQRBillReferenceHelper.CreateReference(settings.ReferenceType, prefix, orderId);
        var actualReference = SwissQRBillReferenceHelper.NormalizeIban(result.Reference);
        if (!string.Equals(actualReference, expectedReference, StringComparison.Ordinal))
            throw new SwissQRBillException($"Generated reference {actualReference} differs from expected reference {expectedReference}.");

        // The initial format matches RenderSvg's settings; the render methods later replace output
        // size, graphics format and separator on a copy of this format.
        result.Format = new BillFormat
        {
            Language = language,
            LocalCountryCode = localCountryCode,
            OutputSize = OutputSize.PaymentPartOnly,
            GraphicsFormat = GraphicsFormat.SVG,
            SeparatorType = SeparatorType.None
        };

        // Warnings are copied even when the bill is invalid, while errors reach data only through
        // validation.Description.
        var validation = QRBill.Validate(result);
        foreach (var validationMessage in validation.ValidationMessages.Where(m => m.Type == ValidationMessage.MessageType.Warning))
            data.Warnings.Add(FormatValidationMessage(validationMessage));

        if (!validation.IsValid)
        {
            data.Error = string.Format(await GetResourceAsync("MelveVo.Plugin.Payments.SwissQRBillPayment.BillCreateFailed"), validation.Description);
            return;
        }

        // The cleaned bill from validation is preferred, with the assembled bill as fallback.
        var finalBill = validation.CleanedBill ?? result;

        data.Bill = finalBill;
        data.Iban = iban;
        data.IsQrIban = SwissQRBillReferenceHelper.IsQrIban(iban);
        data.Reference = actualReference;
        data.ReferenceType = settings.ReferenceType;
        data.ReferenceTypeCode = SwissQRBillReferenceHelper.GetReferenceTypeCode(settings.ReferenceType);
        data.Amount = amount;
        data.Currency = currencyCode;
        data.Language = language;
        // Display values come from the final bill where it has them, falling back to the values
        // built in this method.
        data.Message = finalBill.UnstructuredMessage ?? cleanMessage ?? "";
        data.CreditorLines = SwissQRBillAddressMapper.FormatLines(finalBill.Creditor ?? result.Creditor, localCountryCode);
        data.PdfOutputSize = settings.PdfOutputSize;
        // The encoded QR text is kept for the debug trace.
        data.QrText = QRBill.EncodeQrCodeText(finalBill);
    }

    /// <summary>
    /// Runs only when debug info is enabled. It writes a header with the order identifiers, then
    /// either the error or the masked IBAN, reference, amount, currency, language and QR text, and
    /// finally every warning.
    /// </summary>
    private async Task TraceBillAsync(SwissQRBillPaymentSettings? settings, string title, SwissQRBillData data)
    {
        if (settings is null || !settings.showDebugInfo)
            return;

        var builder = new StringBuilder();
        builder.AppendLine($"{title} - order {data.OrderId} ({data.OrderGuid}) {data.CustomOrderNumber}");

        if (data.HasError)
        {
            builder.AppendLine($"Error: {data.Error}");
        }
        else
        {
            // The amount uses invariant two-decimal formatting here, so 1234.5 appears as 1234.50
            // regardless of server culture.
            builder.AppendLine($"Iban   : {SwissQRBillReferenceHelper.MaskIban(data.Iban)}  QR-IBAN: {data.IsQrIban}\nRef    : {data.ReferenceTypeCode}  {data.Reference}\nAmount : {data.Amount.ToString("0.00", CultureInfo.InvariantCulture)}  {data.Currency} / {data.Language}");
            builder.AppendLine("QR text:");
            // No-break spaces are removed from the QR text in the trace output.
            builder.AppendLine((data.QrText ?? "").Replace("\u00A0", ""));
        }

        foreach (var warning in data.Warnings)
            builder.AppendLine($"Warning: {warning}");

        await TraceAsync(settings, builder.ToString());
    }

    /// <summary>
    /// Repeats the enabled check and also skips logging when no logger was injected.
    /// </summary>
    private async Task TraceAsync(SwissQRBillPaymentSettings? settings, string message)
    {
        if (settings is null || !settings.showDebugInfo || zendatraLogger is null)
            return;

        await zendatraLogger.LogMessageAsync(message);
    }

    /// <summary>
    /// Applies the message template to the order, replacing the supported tokens.
    /// </summary>
    private static string BuildBillMessage(string? template, string? orderNumber, string? storeName)
    {
        // A blank template falls back to the default template. Tokens are replaced
        // case-insensitively and null values become empty, and the final Trim removes spaces left
        // when a token at the start or end is replaced by nothing.
        var text = string.IsNullOrWhiteSpace(template)
            ? SwissQRBillDefaults.DefaultMessageTemplate
            : template.Trim();

        return text
            .Replace(SwissQRBillDefaults.MessageTokenOrderNumber, orderNumber ?? "", StringComparison.OrdinalIgnoreCase)
            .Replace(SwissQRBillDefaults.MessageTokenStoreName, storeName ?? "", StringComparison.OrdinalIgnoreCase)
            .Trim();
    }

    /// <summary>
    /// Produces "field: key" and appends any parameters in parentheses, so field F with key K and
    /// parameters A and B gives "F: K (A, B)".
    /// </summary>
    private static string FormatValidationMessage(ValidationMessage message)
    {
        var parameters = message.MessageParameters is { Length: > 0 }
            ? $" ({string.Join(", ", message.MessageParameters)})"
            : "";
        return $"{message.Field}: {message.MessageKey}{parameters}";
    }

    /// <summary>
    /// Converts the stored order total with the order's currency rate into the customer's currency.
    /// It then applies the price rounding for that currency when the currency is found by code, and
    /// rounds to two decimals away from zero, so 10.005 becomes 10.01 in the last step.
    /// </summary>
    private async Task<decimal> GetOrderTotalAsync(Nop.Core.Domain.Orders.Order order)
    {
        var result = currencyService.ConvertCurrency(order.OrderTotal, order.CurrencyRate);
        var currency = await currencyService.GetCurrencyByCodeAsync(order.CustomerCurrencyCode);
        if (currency is not null)
            result = await priceCalculationService.RoundPriceAsync(result, currency);
        return Math.Round(result, 2, MidpointRounding.AwayFromZero);
    }

    /// <summary>
    /// Only ExtendedLatin keeps the extended set; every other value, including undefined ones, uses
    /// the Latin-1 subset.
    /// </summary>
    private static SpsCharacterSet ToQrCharacterSet(BillCharacterSet characterSet)
    {
        return characterSet switch
        {
            BillCharacterSet.ExtendedLatin => SpsCharacterSet.ExtendedLatin,
            _ => SpsCharacterSet.Latin1Subset
        };
    }

    /// <summary>
    /// Every resource key in this class is looked up with the admin resource prefix placed in front
    /// of it.
    /// </summary>
    private async Task<string> GetResourceAsync(string key)
    {
        return await localizationService.GetResourceAsync(SwissQRBillDefaults.AdminResourcePrefix + key);
    }

    #endregion
}
