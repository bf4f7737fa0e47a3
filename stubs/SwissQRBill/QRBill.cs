// Stand-in for Codecrete.SwissQRBill.Generator, written from the plug-in's calls and the Swiss Payment Standards.
using System.Globalization;
using System.Text;
using Net.Codecrete.QrCodeGenerator;

namespace Codecrete.SwissQRBill.Generator;

/// <summary>Validates bills, encodes their QR code text and draws them as SVG or PDF.</summary>
public static class QRBill
{
    private const int NameMaxLength = 70;
    private const int StreetMaxLength = 70;
    private const int HouseNoMaxLength = 16;
    private const int PostalCodeMaxLength = 16;
    private const int TownMaxLength = 35;
    private const int MessageMaxLength = 140;
    private const string FieldValueMissing = "field_value_missing";

    /// <summary>Validates the bill; the result holds a cleaned copy, the input is not changed.</summary>
    public static ValidationResult Validate(Bill bill)
    {
        var result = new ValidationResult();
        var messages = result.ValidationMessages;
        if (bill == null)
        {
            AddError(messages, "bill", FieldValueMissing);
            return result;
        }

        var cleaned = new Bill { CharacterSet = bill.CharacterSet, Format = new BillFormat(bill.Format) };

        var account = Payments.Compact(bill.Account).ToUpperInvariant();
        var accountValid = false;
        if (account.Length == 0)
            AddError(messages, "account", FieldValueMissing);
        else if (!Payments.IsValidIban(account))
            AddError(messages, "account", "account_is_valid_iban");
        else if (!account.StartsWith("CH") && !account.StartsWith("LI"))
            AddError(messages, "account", "account_is_ch_li_iban");
        else
            accountValid = true;
        cleaned.Account = NullIfEmpty(account);

        if (bill.Amount is { } amount && (amount < 0.01m || amount > 999_999_999.99m))
            AddError(messages, "amount", "amount_in_valid_range");
        cleaned.Amount = bill.Amount.HasValue ? Math.Round(bill.Amount.Value, 2, MidpointRounding.AwayFromZero) : null;

        var currency = (bill.Currency ?? "").Trim().ToUpperInvariant();
        if (currency.Length == 0)
            AddError(messages, "currency", FieldValueMissing);
        else if (currency is not ("CHF" or "EUR"))
            AddError(messages, "currency", "currency_is_chf_or_eur");
        cleaned.Currency = NullIfEmpty(currency);

        ValidateReference(bill, cleaned, messages);
        if (accountValid && cleaned.ReferenceType is Bill.ReferenceTypeQrRef or Bill.ReferenceTypeCredRef or Bill.ReferenceTypeNoRef)
        {
            var isQrIban = Payments.IsQrIban(account);
            if (cleaned.ReferenceType == Bill.ReferenceTypeQrRef && !isQrIban)
                AddError(messages, "account", "account_is_qr_iban_for_qr_reference");
            else if (cleaned.ReferenceType != Bill.ReferenceTypeQrRef && isQrIban)
                AddError(messages, "account", "account_is_non_qr_iban_for_non_qr_reference");
        }

        cleaned.Creditor = CleanAddress(bill.Creditor, "creditor", bill.CharacterSet, messages, true);
        cleaned.Debtor = CleanAddress(bill.Debtor, "debtor", bill.CharacterSet, messages, false);
        cleaned.UnstructuredMessage = CleanText(bill.UnstructuredMessage, "unstructuredMessage", MessageMaxLength,
            bill.CharacterSet, messages, false);
        result.CleanedBill = cleaned;
        return result;
    }

    /// <summary>Returns the text of the QR code (Swiss Implementation Guidelines, version 0200, LF separated).</summary>
    public static string EncodeQrCodeText(Bill bill) => BuildQrCodeText(ValidBill(bill));

    /// <summary>Draws the bill as SVG or PDF according to <see cref="Bill.Format"/>.</summary>
    public static byte[] Generate(Bill bill)
    {
        var cleaned = ValidBill(bill);
        var qrCode = QrCode.EncodeTextAdvanced(BuildQrCodeText(cleaned), QrCode.Ecc.Medium, boostEcl: false,
            maxVersion: 25, eci: ECI.None, encoding: Encoding.UTF8);
        var (width, height) = BillLayout.PageSize(cleaned.Format.OutputSize);
        ICanvas canvas = cleaned.Format.GraphicsFormat == GraphicsFormat.PDF
            ? new PdfCanvas(width, height)
            : new SvgCanvas(width, height);
        BillLayout.Draw(canvas, cleaned, qrCode);
        return canvas.ToBytes();
    }

    private static Bill ValidBill(Bill bill)
    {
        var result = Validate(bill);
        if (!result.IsValid)
            throw new QRBillValidationException(result);
        return result.CleanedBill;
    }

    private static string BuildQrCodeText(Bill bill)
    {
        var lines = new List<string> { "SPC", "0200", "1", bill.Account };
        AddAddressLines(lines, bill.Creditor);
        AddAddressLines(lines, null); // ultimate creditor: reserved for future use
        lines.Add(bill.Amount?.ToString("0.00", CultureInfo.InvariantCulture));
        lines.Add(bill.Currency);
        AddAddressLines(lines, bill.Debtor);
        lines.Add(bill.ReferenceType);
        lines.Add(bill.Reference);
        lines.Add(bill.UnstructuredMessage);
        // The text ends with this trailer, because this stub's bill has no bill information or
        // alternative schemes; the library writes those lines after the trailer when a bill has
        // them.
        lines.Add("EPD");
        return string.Join("\n", lines.Select(line => line ?? ""));
    }

    private static void AddAddressLines(List<string> lines, Address address)
    {
        if (address == null)
            lines.AddRange(Enumerable.Repeat("", 7));
        else
            lines.AddRange(new[] { "S", address.Name, address.Street, address.HouseNo, address.PostalCode, address.Town, address.CountryCode });
    }

    private static void ValidateReference(Bill bill, Bill cleaned, List<ValidationMessage> messages)
    {
        var reference = Payments.Compact(bill.Reference).ToUpperInvariant();
        var type = (bill.ReferenceType ?? "").Trim().ToUpperInvariant();
        if (type.Length == 0)
        {
            type = reference.Length == 0 ? Bill.ReferenceTypeNoRef
                : reference.StartsWith("RF") ? Bill.ReferenceTypeCredRef
                : reference.Length == 27 && reference.All(char.IsAsciiDigit) ? Bill.ReferenceTypeQrRef
                : "";
        }

        switch (type)
        {
            case Bill.ReferenceTypeQrRef when reference.Length == 0:
            case Bill.ReferenceTypeCredRef when reference.Length == 0:
                AddError(messages, "reference", FieldValueMissing);
                break;
            case Bill.ReferenceTypeQrRef when !Payments.IsValidQrReference(reference):
                AddError(messages, "reference", "valid_qr_ref_no");
                break;
            case Bill.ReferenceTypeCredRef when !Payments.IsValidCreditorReference(reference):
                AddError(messages, "reference", "valid_iso11649_creditor_ref");
                break;
            case Bill.ReferenceTypeNoRef when reference.Length > 0:
                AddError(messages, "reference", "no_reference_for_ref_type_non");
                break;
            case Bill.ReferenceTypeQrRef or Bill.ReferenceTypeCredRef or Bill.ReferenceTypeNoRef:
                break;
            default:
                AddError(messages, "referenceType", "supported_ref_type");
                break;
        }
        cleaned.ReferenceType = type.Length == 0 ? bill.ReferenceType : type;
        cleaned.Reference = NullIfEmpty(reference);
    }

    private static Address CleanAddress(Address address, string prefix, SpsCharacterSet characterSet,
        List<ValidationMessage> messages, bool required)
    {
        var blank = address == null || new[]
        {
            address.Name, address.Street, address.HouseNo, address.PostalCode, address.Town, address.CountryCode
        }.All(string.IsNullOrWhiteSpace);
        if (blank)
        {
            if (required)
                foreach (var field in new[] { "name", "postalCode", "town", "countryCode" })
                    AddError(messages, prefix + "." + field, FieldValueMissing);
            return null;
        }

        var cleaned = new Address
        {
            Name = CleanText(address.Name, prefix + ".name", NameMaxLength, characterSet, messages, true),
            Street = CleanText(address.Street, prefix + ".street", StreetMaxLength, characterSet, messages, false),
            HouseNo = CleanText(address.HouseNo, prefix + ".houseNo", HouseNoMaxLength, characterSet, messages, false),
            PostalCode = CleanText(address.PostalCode, prefix + ".postalCode", PostalCodeMaxLength, characterSet, messages, true),
            Town = CleanText(address.Town, prefix + ".town", TownMaxLength, characterSet, messages, true),
            CountryCode = NullIfEmpty((address.CountryCode ?? "").Trim().ToUpperInvariant())
        };
        if (cleaned.CountryCode == null)
            AddError(messages, prefix + ".countryCode", FieldValueMissing);
        else if (cleaned.CountryCode.Length != 2 || !cleaned.CountryCode.All(char.IsAsciiLetterUpper))
            AddError(messages, prefix + ".countryCode", "valid_country_code");
        return cleaned;
    }

    private static string CleanText(string text, string field, int maxLength, SpsCharacterSet characterSet,
        List<ValidationMessage> messages, bool required)
    {
        var value = Payments.CleanedAndTrimmedText(text, characterSet) ?? "";
        if (value.Length == 0)
        {
            if (required)
                AddError(messages, field, FieldValueMissing);
            return null;
        }
        if (!Payments.IsValidText(text.Trim(), characterSet))
            AddMessage(messages, ValidationMessage.MessageType.Warning, field, "replaced_unsupported_characters");
        if (value.Length > maxLength)
        {
            value = value[..maxLength].TrimEnd();
            AddMessage(messages, ValidationMessage.MessageType.Warning, field, "field_value_clipped",
                maxLength.ToString(CultureInfo.InvariantCulture));
        }
        return value;
    }

    private static string NullIfEmpty(string text) => string.IsNullOrEmpty(text) ? null : text;

    private static void AddError(List<ValidationMessage> messages, string field, string key) =>
        AddMessage(messages, ValidationMessage.MessageType.Error, field, key);

    private static void AddMessage(List<ValidationMessage> messages, ValidationMessage.MessageType type,
        string field, string key, params string[] parameters) =>
        messages.Add(new ValidationMessage { Type = type, Field = field, MessageKey = key, MessageParameters = parameters });
}
