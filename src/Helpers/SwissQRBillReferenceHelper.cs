using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Codecrete.SwissQRBill.Generator;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Domain;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment.Helpers
{
    /// <summary>
    /// Reference, IBAN and formatting helpers for Swiss QR Bill.
    /// </summary>
    public static class SwissQRBillReferenceHelper
    {
        /// <summary>
        /// ISO 7064 MOD10 recursive lookup table.
        /// </summary>
        private static readonly int[] Mod10Table = { 0, 9, 4, 6, 8, 2, 7, 1, 3, 5 };

        private static readonly Regex SwissOrLiechtensteinIbanRegex = new Regex("^(CH|LI)[0-9]{7}[0-9A-Z]{12}$", RegexOptions.Compiled);
        private static readonly Regex QrReferencePrefixRegex = new Regex("^[0-9]{0," + SwissQRBillDefaults.QrReferencePrefixMaxLength + "}$", RegexOptions.Compiled);
        private static readonly Regex CreditorReferencePrefixRegex = new Regex("^[A-Z0-9]{0," + SwissQRBillDefaults.CreditorReferencePrefixMaxLength + "}$", RegexOptions.Compiled);

        public const string ReferenceTypeQrr = "QRR";
        public const string ReferenceTypeScor = "SCOR";
        public const string ReferenceTypeNon = "NON";

        /// <summary>
        /// Returns a normalized IBAN: uppercase and only alphanumeric characters.
        /// </summary>
        public static string NormalizeIban(string iban)
        {
            return Regex.Replace(iban ?? "", @"[^a-zA-Z0-9]", "").ToUpperInvariant();
        }

        /// <summary>
        /// Indicates whether the value is a Swiss or Liechtenstein IBAN format.
        /// </summary>
        public static bool IsSwissOrLiechtensteinIban(string iban)
        {
            return SwissOrLiechtensteinIbanRegex.IsMatch(NormalizeIban(iban));
        }

        /// <summary>
        /// Indicates whether the IBAN checksum is valid (ISO 13616 / MOD97).
        /// </summary>
        public static bool IsValidIbanChecksum(string iban)
        {
            string normalized = NormalizeIban(iban);

            if (normalized.Length < 5 || !normalized.All(c => (c >= '0' && c <= '9') || (c >= 'A' && c <= 'Z')))
            {
                return false;
            }

            return Mod97(normalized.Substring(4) + normalized.Substring(0, 4)) == 1;
        }

        /// <summary>
        /// Indicates whether the IBAN is a Swiss or Liechtenstein IBAN that passes library validation.
        /// </summary>
        public static bool IsValidSwissIban(string iban)
        {
            string normalized = NormalizeIban(iban);
            return IsSwissOrLiechtensteinIban(normalized) && Codecrete.SwissQRBill.Generator.Payments.IsValidIban(normalized);
        }

        /// <summary>
        /// Indicates whether the IBAN is a QR-IBAN.
        /// </summary>
        public static bool IsQrIban(string iban)
        {
            return Codecrete.SwissQRBill.Generator.Payments.IsQrIban(NormalizeIban(iban));
        }

        /// <summary>
        /// Formats an IBAN for display.
        /// </summary>
        public static string FormatIban(string iban)
        {
            string normalized = NormalizeIban(iban);
            return string.IsNullOrEmpty(normalized) ? "" : Codecrete.SwissQRBill.Generator.Payments.FormatIban(normalized);
        }

        /// <summary>
        /// Masks an IBAN for UI output: keeps the first four and last four characters.
        /// </summary>
        public static string MaskIban(string iban)
        {
            string normalized = NormalizeIban(iban);
            if (normalized.Length <= 8)
            {
                return normalized;
            }

            return normalized.Substring(0, 4) + new string('*', normalized.Length - 8) + normalized.Substring(normalized.Length - 4);
        }

        /// <summary>
        /// Calculates the MOD97 value for the given alphanumeric string.
        /// </summary>
        public static int Mod97(string value)
        {
            int checksum = 0;
            string digits = value ?? "";

            foreach (char ch in digits.ToUpperInvariant())
            {
                int num;
                if (ch >= '0' && ch <= '9')
                {
                    num = ch - '0';
                }
                else if (ch >= 'A' && ch <= 'Z')
                {
                    num = ch - 'A' + 10;
                }
                else
                {
                    throw new ArgumentException("Unsupported MOD97 character: " + ch, nameof(value));
                }

                checksum = num < 10 ? (checksum * 10 + num) % 97 : (checksum * 100 + num) % 97;
            }

            return checksum;
        }

        /// <summary>
        /// Calculates the QR reference check digit (MOD10 recursive table).
        /// </summary>
        public static int QrReferenceCheckDigit(string digits)
        {
            int carry = 0;
            string value = digits ?? "";

            for (int i = 0; i < value.Length; i++)
            {
                char ch = value[i];
                if (ch < '0' || ch > '9')
                {
                    throw new ArgumentException("Only digits are allowed.", nameof(digits));
                }

                carry = Mod10Table[(carry + ch - '0') % 10];
            }

            return (10 - carry) % 10;
        }

        /// <summary>
        /// Indicates whether the ISO 11649 creditor reference MOD97 checksum is valid.
        /// </summary>
        public static bool IsValidCreditorReferenceChecksum(string reference)
        {
            string normalized = NormalizeIban(reference);
            if (normalized.Length < 5 || !normalized.StartsWith("RF", StringComparison.Ordinal))
            {
                return false;
            }

            try
            {
                return Mod97(normalized.Substring(4) + normalized.Substring(0, 4)) == 1;
            }
            catch (ArgumentException)
            {
                return false;
            }
        }

        /// <summary>
        /// Indicates whether the prefix is valid for QR references.
        /// </summary>
        public static bool IsValidQrReferencePrefix(string prefix)
        {
            return QrReferencePrefixRegex.IsMatch(prefix ?? "");
        }

        /// <summary>
        /// Indicates whether the prefix is valid for SCOR references.
        /// </summary>
        public static bool IsValidCreditorReferencePrefix(string prefix)
        {
            return CreditorReferencePrefixRegex.IsMatch(prefix ?? "");
        }

        /// <summary>
        /// Builds the QR reference base from prefix and order id without check digit.
        /// </summary>
        public static string CreateQrReferenceBase(string prefix, int orderId)
        {
            prefix = (prefix ?? "").Trim();
            if (!IsValidQrReferencePrefix(prefix))
            {
                throw new ArgumentException("Invalid QR reference prefix.", nameof(prefix));
            }
            if (orderId < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(orderId));
            }

            string orderDigits = orderId.ToString(CultureInfo.InvariantCulture);
            int numericWidth = SwissQRBillDefaults.QrReferenceBaseLength - prefix.Length;
            if (orderDigits.Length > numericWidth)
            {
                throw new ArgumentException("Order ID is too long for the selected QR reference prefix.", nameof(prefix));
            }

            return prefix + orderDigits.PadLeft(numericWidth, '0');
        }

        /// <summary>
        /// Builds the full QR reference including check digit.
        /// </summary>
        public static string CreateQrReference(string prefix, int orderId)
        {
            string referenceBase = CreateQrReferenceBase(prefix, orderId);
            string expected = Codecrete.SwissQRBill.Generator.Payments.CreateQRReference(referenceBase);
            string actual = referenceBase + QrReferenceCheckDigit(referenceBase).ToString(CultureInfo.InvariantCulture);
            if (!string.Equals(expected, actual, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The library QR reference check digit does not match the standalone implementation. Expected: " + expected + ", actual: " + actual);
            }

            return expected;
        }

        /// <summary>
        /// Builds the reference base for the ISO 11649 creditor reference.
        /// </summary>
        public static string CreateCreditorReferenceRaw(string prefix, int orderId)
        {
            prefix = (prefix ?? "").Trim().ToUpperInvariant();
            if (!IsValidCreditorReferencePrefix(prefix))
            {
                throw new ArgumentException("Invalid SCOR reference prefix.", nameof(prefix));
            }
            if (orderId < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(orderId));
            }

            return prefix + orderId.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Builds the complete ISO 11649 creditor reference.
        /// </summary>
        public static string CreateCreditorReference(string prefix, int orderId)
        {
            string raw = CreateCreditorReferenceRaw(prefix, orderId);
            string expected = Codecrete.SwissQRBill.Generator.Payments.CreateIso11649Reference(raw);
            int check = 98 - Mod97(raw + "RF00");
            string actual = "RF" + check.ToString("00", CultureInfo.InvariantCulture) + raw;
            if (!string.Equals(expected, actual, StringComparison.Ordinal))
            {
                throw new InvalidOperationException("The library SCOR reference does not match the standalone implementation. Expected: " + expected + ", actual: " + actual);
            }

            return expected;
        }

        /// <summary>
        /// Creates a reference according to the configured reference type.
        /// </summary>
        public static string CreateReference(ReferenceType referenceType, string prefix, int orderId)
        {
            switch (referenceType)
            {
                case ReferenceType.QrReference:
                    return CreateQrReference(prefix, orderId);
                case ReferenceType.CreditorReference:
                    return CreateCreditorReference(prefix, orderId);
                default:
                    return "";
            }
        }

        /// <summary>
        /// Maps the plugin reference type to the Swiss QR Bill reference type code.
        /// </summary>
        public static string GetReferenceTypeCode(ReferenceType referenceType)
        {
            switch (referenceType)
            {
                case ReferenceType.QrReference:
                    return ReferenceTypeQrr;
                case ReferenceType.CreditorReference:
                    return ReferenceTypeScor;
                default:
                    return ReferenceTypeNon;
            }
        }

        /// <summary>
        /// Formats a reference according to the reference type code.
        /// </summary>
        public static string FormatReference(string reference, string referenceTypeCode)
        {
            string normalized = NormalizeIban(reference);
            if (string.IsNullOrEmpty(normalized))
            {
                return "";
            }

            if (string.Equals(referenceTypeCode, ReferenceTypeQrr, StringComparison.OrdinalIgnoreCase))
            {
                return Codecrete.SwissQRBill.Generator.Payments.FormatQrReferenceNumber(normalized);
            }
            if (string.Equals(referenceTypeCode, ReferenceTypeScor, StringComparison.OrdinalIgnoreCase))
            {
                return Codecrete.SwissQRBill.Generator.Payments.FormatIban(normalized);
            }

            return normalized;
        }

        /// <summary>
        /// Converts a value to a safe file name.
        /// </summary>
        public static string SafeFileName(string value)
        {
            char[] invalid = Path.GetInvalidFileNameChars();
            StringBuilder builder = new StringBuilder();
            string source = value ?? "";
            for (int i = 0; i < source.Length; i++)
            {
                char ch = source[i];
                builder.Append(invalid.Contains(ch) || char.IsWhiteSpace(ch) ? '_' : ch);
            }
            string result = builder.ToString();
            return string.IsNullOrEmpty(result) ? "SwissQRBill" : result;
        }
    }
}
