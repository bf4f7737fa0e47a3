// Stand-in for Codecrete.SwissQRBill.Generator, written from the plug-in's calls and the Swiss Payment Standards.
namespace Codecrete.SwissQRBill.Generator;

/// <summary>Character set allowed in the text fields of a QR-bill.</summary>
public enum SpsCharacterSet
{
    /// <summary>The basic Latin character set of the Swiss Implementation Guidelines.</summary>
    Latin1Subset,

    /// <summary>The extended Latin character set allowed from version 2.3 of the guidelines.</summary>
    ExtendedLatin
}

/// <summary>Language of the titles and headings on the bill.</summary>
public enum Language { De, Fr, It, Rm, En }

/// <summary>Size of the generated graphics.</summary>
public enum OutputSize
{
    /// <summary>Payment part only (148 x 105 mm).</summary>
    PaymentPartOnly,

    /// <summary>Receipt and payment part (210 x 105 mm).</summary>
    QrBillOnly,

    /// <summary>Receipt and payment part with 5 mm of room above them (210 x 110 mm).</summary>
    QrBillExtraSpace
}

/// <summary>File format of the generated graphics.</summary>
public enum GraphicsFormat { SVG, PDF }

/// <summary>Kind of line separating the receipt, the payment part and the rest of the page.</summary>
public enum SeparatorType { None, DashedLineWithScissors }

/// <summary>Structured address (address type "S").</summary>
public class Address
{
    public string Name { get; set; }
    public string Street { get; set; }
    public string HouseNo { get; set; }
    public string PostalCode { get; set; }
    public string Town { get; set; }
    public string CountryCode { get; set; }
}

/// <summary>Formatting options of the generated bill.</summary>
public class BillFormat
{
    public BillFormat()
    {
    }

    /// <summary>Copies the options of another instance (defaults if it is <c>null</c>).</summary>
    public BillFormat(BillFormat other)
    {
        if (other == null)
            return;
        Language = other.Language;
        LocalCountryCode = other.LocalCountryCode;
        OutputSize = other.OutputSize;
        GraphicsFormat = other.GraphicsFormat;
        SeparatorType = other.SeparatorType;
    }

    public Language Language { get; set; } = Language.De;
    public string LocalCountryCode { get; set; } = "CH";
    public OutputSize OutputSize { get; set; } = OutputSize.QrBillOnly;
    public GraphicsFormat GraphicsFormat { get; set; } = GraphicsFormat.SVG;
    public SeparatorType SeparatorType { get; set; } = SeparatorType.DashedLineWithScissors;
}

/// <summary>The payment data of a QR-bill.</summary>
public class Bill
{
    public const string ReferenceTypeQrRef = "QRR";
    public const string ReferenceTypeCredRef = "SCOR";
    public const string ReferenceTypeNoRef = "NON";

    public string Account { get; set; }
    public decimal? Amount { get; set; }
    public string Currency { get; set; } = "CHF";
    public Address Creditor { get; set; }
    public Address Debtor { get; set; }
    public SpsCharacterSet CharacterSet { get; set; } = SpsCharacterSet.Latin1Subset;
    public string UnstructuredMessage { get; set; }
    public string Reference { get; set; }
    public string ReferenceType { get; set; }
    public BillFormat Format { get; set; } = new BillFormat();

    /// <summary>Sets a QR reference built from up to 26 digits (left-padded with zeros) and its check digit.</summary>
    public void CreateAndSetQRReference(string rawReference)
    {
        Reference = Payments.CreateQRReference(rawReference);
        ReferenceType = ReferenceTypeQrRef;
    }

    /// <summary>Sets an ISO 11649 creditor reference ("RF" + check digits + raw reference).</summary>
    public void CreateAndSetCreditorReference(string rawReference)
    {
        Reference = Payments.CreateIso11649Reference(rawReference);
        ReferenceType = ReferenceTypeCredRef;
    }
}

/// <summary>A problem found while validating a bill.</summary>
public class ValidationMessage
{
    public enum MessageType { Warning, Error }

    public MessageType Type { get; set; }
    public string Field { get; set; }
    public string MessageKey { get; set; }
    public string[] MessageParameters { get; set; }
}

/// <summary>The outcome of <see cref="QRBill.Validate"/>.</summary>
public class ValidationResult
{
    /// <summary><c>true</c> if no message is an error.</summary>
    public bool IsValid => !ValidationMessages.Any(m => m.Type == ValidationMessage.MessageType.Error);

    /// <summary>The error messages as one text ("field: key; field: key").</summary>
    public string Description => string.Join("; ", ValidationMessages
        .Where(m => m.Type == ValidationMessage.MessageType.Error)
        .Select(m => $"{m.Field}: {m.MessageKey}"));

    public List<ValidationMessage> ValidationMessages { get; set; } = new();

    /// <summary>A copy of the bill with trimmed, cleaned and clipped values.</summary>
    public Bill CleanedBill { get; set; }
}

/// <summary>Thrown when a bill is encoded or generated although it is not valid.</summary>
public class QRBillValidationException : Exception
{
    public QRBillValidationException(ValidationResult result)
        : base("The QR bill data is not valid: " + result?.Description)
    {
        Result = result;
    }

    public ValidationResult Result { get; }
}
