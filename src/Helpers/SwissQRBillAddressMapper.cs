using Codecrete.SwissQRBill.Generator;
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace MelveVo.Plugin.Payments.SwissQRBillPayment.Helpers;

/// <summary>
/// Maps nopCommerce address/settings data onto the Swiss QR-bill generator
/// address structures. Every text field is truncated to the
/// QR-bill size limits and cleaned to the character set selected in
/// the plugin settings (warnings are collected where data is changed).
/// </summary>
public static class SwissQRBillAddressMapper
{
    #region Fields

    private static readonly Regex StreetHouseRegex = new(@"^(?<street>.*?)[\s,]+(?<number>\d+\s*[0-9a-zA-Z./\-]*)$", RegexOptions.Compiled);

    #endregion

    #region Methods

    /// <summary>
    /// Cleans a free-format text field: replaces characters
    /// outside the selected character set and truncates to the maximum length.
    /// </summary>
    public static string Clean(string value, int maxLength, SpsCharacterSet characterSet, string fieldName, IList<string> warnings)
    {
        var input = (value ?? string.Empty).Trim();
        if(input.Length == 0)
            return string.Empty;

        var result = Codecrete.SwissQRBill.Generator.Payments.CleanedAndTrimmedText(input, characterSet) ?? string.Empty;

        if(!Codecrete.SwissQRBill.Generator.Payments.IsValidText(input, characterSet))
            warnings?.Add($"{fieldName}: some characters of \"{input}\" cannot be encoded in the selected character set and were replaced by \"{result}\".");

        if(result.Length > maxLength)
        {
            result = result.Substring(0, maxLength).TrimEnd();
            warnings?.Add($"{fieldName} was truncated to {maxLength} characters.");
        }

        return result;
    }

    /// <summary>
    /// Splits a typical address line ("Bahnhofstrasse 13") into street
    /// and house number. If no house number is detected, the complete line is
    /// used as the street and the house number is left empty.
    /// </summary>
    public static (string Street, string HouseNumber) SplitStreet(string address1)
    {
        var value = (address1 ?? string.Empty).Trim();
        if(value.Length == 0)
            return (string.Empty, string.Empty);

        var match = StreetHouseRegex.Match(value);
        if(!match.Success)
            return (value, string.Empty);

        return (match.Groups["street"].Value.Trim().TrimEnd(','), match.Groups["number"].Value.Trim());
    }

    /// <summary>
    /// Builds the creditor address of the QR-bill from the plugin settings
    /// (alternative creditor address).
    /// </summary>
    public static Address MapCreditor(SwissQRBillPaymentSettings settings, SpsCharacterSet characterSet, IList<string> warnings)
    {
        var name = Clean(settings.CreditorName, SwissQRBillDefaults.NameMaxLength, characterSet, "Creditor name", warnings);
        var postalCode = Clean(settings.CreditorPostalCode, SwissQRBillDefaults.PostalCodeMaxLength, characterSet, "Creditor postal code", warnings);
        var town = Clean(settings.CreditorTown, SwissQRBillDefaults.TownMaxLength, characterSet, "Creditor town", warnings);
        var countryCode = (settings.CreditorCountryCode ?? string.Empty).Trim().ToUpperInvariant();

        var creditor = new Address
        {
            Name = name,
            PostalCode = postalCode,
            Town = town,
            CountryCode = countryCode
        };

        var street = Clean(settings.CreditorStreet, SwissQRBillDefaults.StreetMaxLength, characterSet, "Creditor street", warnings);
        if(!string.IsNullOrEmpty(street))
            creditor.Street = street;

        var houseNumber = Clean(settings.CreditorHouseNumber, SwissQRBillDefaults.HouseNumberMaxLength, characterSet, "Creditor house number", warnings);
        if(!string.IsNullOrEmpty(houseNumber))
            creditor.HouseNo = houseNumber;

        return creditor;
    }

    /// <summary>
    /// Builds the debtor address of the QR-bill from the billing address of
    /// the order. Returns <c>null</c> if the address does not contain enough
    /// information (in that case the generator uses a generic debtor address).
    /// </summary>
    public static Address MapDebtor(Nop.Core.Domain.Common.Address billingAddress, string countryCode, SpsCharacterSet characterSet, IList<string> warnings)
    {
        if(billingAddress == null)
        {
            warnings?.Add("No billing address is available - the generic debtor address is used.");
            return null;
        }

        var name = Clean(
            !string.IsNullOrWhiteSpace(billingAddress.Company)
                ? billingAddress.Company
                : billingAddress.FirstName + " " + billingAddress.LastName,
            SwissQRBillDefaults.NameMaxLength,
            characterSet,
            "Debtor name",
            warnings);
        var postalCode = Clean(billingAddress.ZipPostalCode, SwissQRBillDefaults.PostalCodeMaxLength, characterSet, "Debtor postal code", warnings);
        var town = Clean(billingAddress.City, SwissQRBillDefaults.TownMaxLength, characterSet, "Debtor town", warnings);
        countryCode = (countryCode ?? string.Empty).Trim().ToUpperInvariant();

        if(!IsEncodableText(name) || string.IsNullOrEmpty(postalCode) || string.IsNullOrEmpty(town) || countryCode.Length != 2)
        {
            warnings?.Add($"The debtor address is incomplete (name=\"{name}\", postal code=\"{postalCode}\", town=\"{town}\", country=\"{countryCode}\") - the generic debtor address is used.");
            return null;
        }

        var (street, houseNumber) = SplitStreet(billingAddress.Address1);
        if(!string.IsNullOrWhiteSpace(billingAddress.Address2))
            street = string.IsNullOrEmpty(street) ? billingAddress.Address2.Trim() : street + " " + billingAddress.Address2.Trim();

        var debtor = new Address
        {
            Name = name,
            PostalCode = postalCode,
            Town = town,
            CountryCode = countryCode
        };

        street = Clean(street, SwissQRBillDefaults.StreetMaxLength, characterSet, "Debtor street", warnings);
        if(!string.IsNullOrEmpty(street))
            debtor.Street = street;

        houseNumber = Clean(houseNumber, SwissQRBillDefaults.HouseNumberMaxLength, characterSet, "Debtor house number", warnings);
        if(!string.IsNullOrEmpty(houseNumber))
            debtor.HouseNo = houseNumber;

        return debtor;
    }

    /// <summary>
    /// Returns the complete sample debtor address used when the plugin is
    /// installed but no billing address is available.
    /// </summary>
    public static Address SampleDebtor()
    {
        return new Address
        {
            Name = SwissQRBillDefaults.SampleDebtorName,
            Street = SwissQRBillDefaults.SampleDebtorStreet,
            HouseNo = SwissQRBillDefaults.SampleDebtorHouseNumber,
            PostalCode = SwissQRBillDefaults.SampleDebtorPostalCode,
            Town = SwissQRBillDefaults.SampleDebtorTown,
            CountryCode = SwissQRBillDefaults.SampleDebtorCountryCode
        };
    }

    /// <summary>
    /// Formats an address as a multi-line text to be displayed below the QR-bill.
    /// </summary>
    public static IList<string> FormatLines(Address address, string localCountryCode)
    {
        var lines = new List<string>();
        if(address == null)
            return lines;

        if(!string.IsNullOrWhiteSpace(address.Name))
            lines.Add(address.Name.Trim());

        var streetLine = (address.Street + " " + address.HouseNo).Trim();
        if(!string.IsNullOrEmpty(streetLine))
            lines.Add(streetLine);

        var postalLine = (address.PostalCode + " " + address.Town).Trim();
        var countryCode = (address.CountryCode ?? string.Empty).Trim().ToUpperInvariant();
        if(!string.IsNullOrEmpty(countryCode))
        {
            if(!countryCode.Equals((localCountryCode ?? "CH").Trim(), StringComparison.OrdinalIgnoreCase))
                postalLine = countryCode + "-" + postalLine;
        }
        if(!string.IsNullOrEmpty(postalLine))
            lines.Add(postalLine);

        return lines;
    }

    #endregion

    #region Utilities

    private static bool IsEncodableText(string value)
    {
        return !string.IsNullOrEmpty(value) && value.Any(char.IsLetterOrDigit);
    }

    #endregion
}
