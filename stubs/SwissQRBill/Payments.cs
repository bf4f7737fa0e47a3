// Stand-in for Codecrete.SwissQRBill.Generator, written from the plug-in's calls and the Swiss Payment Standards.
using System.Text;

namespace Codecrete.SwissQRBill.Generator;

/// <summary>IBAN, reference and text functions of the Swiss Payment Standards.</summary>
public static class Payments
{
    // IBAN lengths of the countries the plug-in is likely to see; other countries accept 15-34 characters.
    private static readonly Dictionary<string, int> IbanLengths = new()
    {
        ["CH"] = 21, ["LI"] = 21, ["AT"] = 20, ["DE"] = 22, ["FR"] = 27, ["IT"] = 27
    };

    // Table of the modulo 10 recursive check digit.
    private static readonly int[] Mod10Table = { 0, 9, 4, 6, 8, 2, 7, 1, 3, 5 };

    // Characters of Latin-1 Supplement and Latin Extended-A in the basic character set (besides U+0020-U+007E).
    private const string BasicLatinExtras = "£´ÀÁÂÄÇÈÉÊËÌÍÎÏÑÒÓÔÖÙÚÛÜßàáâäçèéêëìíîïñòóôöùúûüýÿŠšŽž";

    /// <summary>Checks the IBAN's format, country length and mod-97 check digits (spaces are ignored).</summary>
    public static bool IsValidIban(string iban)
    {
        var text = Compact(iban).ToUpperInvariant();
        if (text.Length < 15 || text.Length > 34 || !text.All(char.IsAsciiLetterOrDigit)
            || !char.IsAsciiLetter(text[0]) || !char.IsAsciiLetter(text[1])
            || !char.IsAsciiDigit(text[2]) || !char.IsAsciiDigit(text[3]))
            return false;
        if (IbanLengths.TryGetValue(text[..2], out var length) && text.Length != length)
            return false;
        return Mod97(text[4..] + text[..4]) == 1;
    }

    /// <summary>Checks for a Swiss or Liechtenstein QR-IBAN (institution id 30000-31999).</summary>
    public static bool IsQrIban(string iban)
    {
        var text = Compact(iban).ToUpperInvariant();
        return IsValidIban(text) && (text.StartsWith("CH") || text.StartsWith("LI"))
            && int.TryParse(text.AsSpan(4, 5), out var institution) && institution is >= 30000 and <= 31999;
    }

    /// <summary>Formats an IBAN (or a creditor reference) in blocks of 4 characters.</summary>
    public static string FormatIban(string iban) => iban == null ? null : Group(Compact(iban), 4, false);

    /// <summary>Creates a 27-digit QR reference from up to 26 digits (left-padded with zeros).</summary>
    public static string CreateQRReference(string rawReference)
    {
        var digits = Compact(rawReference);
        if (digits.Length > 26 || !digits.All(char.IsAsciiDigit))
            throw new ArgumentException("A QR reference is built from at most 26 digits.", nameof(rawReference));
        digits = digits.PadLeft(26, '0');
        return digits + Mod10CheckDigit(digits);
    }

    /// <summary>Creates an ISO 11649 creditor reference ("RF", check digits, reference).</summary>
    public static string CreateIso11649Reference(string rawReference)
    {
        var text = Compact(rawReference).ToUpperInvariant();
        if (text.Length is 0 or > 21 || !text.All(char.IsAsciiLetterOrDigit))
            throw new ArgumentException("A creditor reference is built from 1 to 21 letters and digits.", nameof(rawReference));
        return "RF" + (98 - Mod97(text + "RF00")).ToString("00") + text;
    }

    /// <summary>Formats a QR reference in blocks of 5 digits counted from the right.</summary>
    public static string FormatQrReferenceNumber(string reference) =>
        reference == null ? null : Group(Compact(reference), 5, true);

    /// <summary>
    /// Trims the text, turns runs of spaces and control characters into one space and replaces characters
    /// outside the character set by their base letter, or by '.' where there is none.
    /// </summary>
    public static string CleanedAndTrimmedText(string text, SpsCharacterSet characterSet)
    {
        if (text == null)
            return null;
        var result = new StringBuilder(text.Length);
        foreach (var rune in text.Normalize(NormalizationForm.FormC).EnumerateRunes())
        {
            if (Rune.IsControl(rune) || Rune.IsWhiteSpace(rune))
            {
                if (result.Length > 0 && result[^1] != ' ')
                    result.Append(' ');
            }
            else
            {
                result.Append(IsAllowed(rune.Value, characterSet) ? rune.ToString() : Replacement(rune, characterSet));
            }
        }
        return result.ToString().Trim();
    }

    /// <summary>Checks that every character of the text is in the character set.</summary>
    public static bool IsValidText(string text, SpsCharacterSet characterSet) =>
        text == null || text.EnumerateRunes().All(rune => IsAllowed(rune.Value, characterSet));

    internal static string Compact(string text) =>
        string.Concat((text ?? "").Where(c => !char.IsWhiteSpace(c)));

    internal static bool IsValidQrReference(string reference) =>
        reference.Length == 27 && reference.All(char.IsAsciiDigit) && Mod10CheckDigit(reference[..26]) == reference[26];

    internal static bool IsValidCreditorReference(string reference) =>
        reference.Length is >= 5 and <= 25 && reference.StartsWith("RF") && reference.All(char.IsAsciiLetterOrDigit)
        && char.IsAsciiDigit(reference[2]) && char.IsAsciiDigit(reference[3]) && Mod97(reference[4..] + reference[..4]) == 1;

    private static bool IsAllowed(int codePoint, SpsCharacterSet characterSet)
    {
        if (codePoint is >= 0x20 and <= 0x7E)
            return true;
        if (characterSet == SpsCharacterSet.ExtendedLatin)
            return codePoint is >= 0xA0 and <= 0x17F or >= 0x218 and <= 0x21B or 0x20AC;
        return codePoint < 0x180 && BasicLatinExtras.Contains((char)codePoint);
    }

    private static string Replacement(Rune rune, SpsCharacterSet characterSet)
    {
        var decomposed = rune.ToString().Normalize(NormalizationForm.FormD);
        return decomposed.Length > 1 && IsAllowed(decomposed[0], characterSet) ? decomposed[..1] : ".";
    }

    private static char Mod10CheckDigit(string digits)
    {
        var carry = 0;
        foreach (var digit in digits)
            carry = Mod10Table[(carry + digit - '0') % 10];
        return (char)('0' + (10 - carry) % 10);
    }

    // Remainder modulo 97 of the number formed by the digits and letters (A = 10 ... Z = 35).
    private static int Mod97(string text)
    {
        var remainder = 0;
        foreach (var c in text)
        {
            var value = char.IsAsciiDigit(c) ? c - '0' : c - 'A' + 10;
            remainder = (remainder * (value < 10 ? 10 : 100) + value) % 97;
        }
        return remainder;
    }

    private static string Group(string text, int size, bool fromRight)
    {
        var first = fromRight ? text.Length % size : 0;
        var result = new StringBuilder(text.Length + text.Length / size);
        for (var i = 0; i < text.Length; i++)
        {
            if (i > 0 && (i - first) % size == 0)
                result.Append(' ');
            result.Append(text[i]);
        }
        return result.ToString();
    }
}
