/*
 * Checks the static helpers that build and check bill data without a running store. These cover
 * references per type, prefixes, IBAN checks and display formats, address lines mapped onto bill
 * fields, and cultures mapped to bill languages. Each test calls one helper directly with literal
 * input. The address tests share a warnings list whose count grows with each problem found.
 */
using Codecrete.SwissQRBill.Generator;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Domain;
using MelveVo.Plugin.Payments.SwissQRBillPayment.Helpers;

namespace SwissQRBillPayment.Tests;

/// <summary>
/// The bill rules that need no host service: references, IBANs, addresses and languages.
/// </summary>
public class BillRulesTests
{
    /// <summary>
    /// A QR reference is the digit prefix, then zeros and the order number 1052 filled to 26
    /// digits, then the check digit (4 here), giving 27 digits. A creditor reference is RF, its
    /// check digits 02, the upper-cased prefix ABC and then 1052. No reference gives an empty
    /// string.
    /// </summary>
    [Theory]
    [InlineData(ReferenceType.QrReference, "12345", 1052, "123450000000000000000010524")]
    [InlineData(ReferenceType.CreditorReference, "abc", 1052, "RF02ABC1052")]
    [InlineData(ReferenceType.NoReference, "", 1052, "")]
    public void CreateReference_GivesTheCheckedReferenceOfTheType(ReferenceType type, string prefix, int orderId, string expected)
    {
        Assert.Equal(expected, SwissQRBillReferenceHelper.CreateReference(type, prefix, orderId));
    }

    /// <summary>
    /// Both a letter in the prefix and a 17-digit prefix are refused. Creating a reference from
    /// such a prefix throws instead of returning a value.
    /// </summary>
    [Theory]
    [InlineData("12A")]
    [InlineData("12345678901234567")]
    public void QrReferencePrefix_OtherThanUpTo16Digits_IsRefused(string prefix)
    {
        Assert.False(SwissQRBillReferenceHelper.IsValidQrReferencePrefix(prefix));
        Assert.Throws<ArgumentException>(() => SwissQRBillReferenceHelper.CreateQrReference(prefix, 1));
    }

    [Fact]
    public void CreditorReferencePrefix_AcceptsUpTo11LettersOrDigits()
    {
        Assert.True(SwissQRBillReferenceHelper.IsValidCreditorReferencePrefix("SHOP2024ABC"));
        Assert.False(SwissQRBillReferenceHelper.IsValidCreditorReferencePrefix("SHOP2024ABCD"));
        Assert.False(SwissQRBillReferenceHelper.IsValidCreditorReferencePrefix("SHOP-1"));
    }

    /// <summary>
    /// The second IBAN is a QR-IBAN because its institution ID 31999 lies in the QR range 30000 to
    /// 31999. The last IBAN differs from the first only in its final digit, so its checksum fails.
    /// Input is accepted with spaces and in lower case.
    /// </summary>
    [Theory]
    [InlineData("CH93 0076 2011 6238 5295 7", true, false)]
    [InlineData("ch4431999123000889012", true, true)]
    [InlineData("LI21 0881 0000 2324 013A A", true, false)]
    [InlineData("DE89370400440532013000", false, false)]
    [InlineData("CH9300762011623852958", false, false)]
    public void SwissIban_IsCheckedForCountryChecksumAndQrIid(string iban, bool validSwiss, bool qrIban)
    {
        Assert.Equal(validSwiss, SwissQRBillReferenceHelper.IsValidSwissIban(iban));
        Assert.Equal(qrIban, SwissQRBillReferenceHelper.IsQrIban(iban));
    }

    [Fact]
    public void GermanIban_IsValidButNotSwiss()
    {
        Assert.True(SwissQRBillReferenceHelper.IsValidIbanChecksum("DE89 3704 0044 0532 0130 00"));
        Assert.False(SwissQRBillReferenceHelper.IsSwissOrLiechtensteinIban("DE89 3704 0044 0532 0130 00"));
    }

    [Fact]
    public void IbanAndReferences_AreFormattedForDisplay()
    {
        Assert.Equal("CH93 0076 2011 6238 5295 7", SwissQRBillReferenceHelper.FormatIban("ch9300762011623852957"));
        // A QR reference is grouped in fives from the right, which leaves two digits in front. A
        // creditor reference is grouped in fours from the left.
        Assert.Equal("21 00000 00003 13947 14300 09017", SwissQRBillReferenceHelper.FormatReference("210000000003139471430009017", "QRR"));
        Assert.Equal("RF02 ABC1 052", SwissQRBillReferenceHelper.FormatReference("RF02ABC1052", "SCOR"));
    }

    [Theory]
    [InlineData("Bahnhofstrasse 13a", "Bahnhofstrasse", "13a")]
    [InlineData("Rue de Lausanne, 5", "Rue de Lausanne", "5")]
    [InlineData("Postfach", "Postfach", "")]
    public void SplitStreet_SeparatesTheHouseNumber(string line, string street, string houseNumber)
    {
        Assert.Equal((street, houseNumber), SwissQRBillAddressMapper.SplitStreet(line));
    }

    [Fact]
    public void Clean_ReplacesCharactersOutsideTheSetAndCutsToLength()
    {
        var warnings = new List<string>();

        // The three calls share one warnings list, so the counts add up. There are none after the
        // trim, one after the characters are replaced, and two after the cut to five characters.
        Assert.Equal("Zürich", SwissQRBillAddressMapper.Clean(" Zürich ", 35, SpsCharacterSet.Latin1Subset, "town", warnings));
        Assert.Empty(warnings);

        var cleaned = SwissQRBillAddressMapper.Clean("Łódź", 35, SpsCharacterSet.Latin1Subset, "town", warnings);
        Assert.True(Payments.IsValidText(cleaned, SpsCharacterSet.Latin1Subset));
        Assert.Single(warnings);

        Assert.Equal("Abcde", SwissQRBillAddressMapper.Clean("Abcdefgh", 5, SpsCharacterSet.Latin1Subset, "name", warnings));
        Assert.Equal(2, warnings.Count);
    }

    [Fact]
    public void MapDebtor_IncompleteAddress_GivesNoDebtor()
    {
        var warnings = new List<string>();
        var address = new Nop.Core.Domain.Common.Address { FirstName = "Susan", LastName = "Parson", Address1 = "Rosengasse 12", City = "Basel" };

        // Without a postal code the debtor is left out and one warning is added. Once the postal
        // code is set, the name is joined from the first and last names, the house number is split
        // off the street, and the country code is upper-cased.
        Assert.Null(SwissQRBillAddressMapper.MapDebtor(address, "CH", SpsCharacterSet.Latin1Subset, warnings));
        Assert.Single(warnings);

        address.ZipPostalCode = "4051";
        var debtor = SwissQRBillAddressMapper.MapDebtor(address, "ch", SpsCharacterSet.Latin1Subset, warnings);
        Assert.Equal(("Susan Parson", "Rosengasse", "12", "CH"), (debtor.Name, debtor.Street, debtor.HouseNo, debtor.CountryCode));
    }

    /// <summary>
    /// Spanish has no bill language, so the Italian fallback is used.
    /// </summary>
    [Theory]
    [InlineData("fr-FR", BillLanguage.German, Language.Fr)]
    [InlineData("rm-CH", BillLanguage.German, Language.Rm)]
    [InlineData("es-ES", BillLanguage.Italian, Language.It)]
    public void FromCulture_MapsTheCultureElseTheDefault(string culture, BillLanguage fallback, Language expected)
    {
        Assert.Equal(expected, SwissQRBillLanguageHelper.FromCulture(culture, fallback));
    }
}
