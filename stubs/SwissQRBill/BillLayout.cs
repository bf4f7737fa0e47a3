// Stand-in for Codecrete.SwissQRBill.Generator, written from the plug-in's calls and the Swiss Payment Standards.
using System.Globalization;
using Net.Codecrete.QrCodeGenerator;

namespace Codecrete.SwissQRBill.Generator;

/// <summary>
/// Layout of the receipt and the payment part after the QR-bill style guide, drawn on a canvas
/// (all lengths in mm from the top left corner of the page, font sizes in pt).
/// </summary>
internal static class BillLayout
{
    internal const double PtToMm = 25.4 / 72;
    private const double Margin = 5;
    private const double ReceiptWidth = 62;
    private const double BillHeight = 105;
    private const double TitleBaseline = 8.1;
    private const double CornerLinePt = 0.75;
    private const double SeparatorLinePt = 0.5;

    // Indexes into the text arrays below.
    private const int PaymentPart = 0, Receipt = 1, AccountPayableTo = 2, ReferenceHeading = 3, AdditionalInformation = 4,
        PayableBy = 5, PayableByBlank = 6, CurrencyHeading = 7, AmountHeading = 8, AcceptancePoint = 9;

    private static readonly Dictionary<Language, string[]> Texts = new()
    {
        [Language.De] = new[]
        {
            "Zahlteil", "Empfangsschein", "Konto / Zahlbar an", "Referenz", "Zusätzliche Informationen",
            "Zahlbar durch", "Zahlbar durch (Name/Adresse)", "Währung", "Betrag", "Annahmestelle"
        },
        [Language.Fr] = new[]
        {
            "Section paiement", "Récépissé", "Compte / Payable à", "Référence", "Informations supplémentaires",
            "Payable par", "Payable par (nom/adresse)", "Monnaie", "Montant", "Point de dépôt"
        },
        [Language.It] = new[]
        {
            "Sezione pagamento", "Ricevuta", "Conto / Pagabile a", "Riferimento", "Informazioni supplementari",
            "Pagabile da", "Pagabile da (nome/indirizzo)", "Valuta", "Importo", "Punto di accettazione"
        },
        [Language.Rm] = new[]
        {
            "Part da pajament", "Quittanza", "Conto / Da pajar a", "Referenza", "Infurmaziuns supplementaras",
            "Pajabel da", "Pajabel da (num/adressa)", "Valuta", "Import", "Post da consegna"
        },
        [Language.En] = new[]
        {
            "Payment part", "Receipt", "Account / Payable to", "Reference", "Additional information",
            "Payable by", "Payable by (name/address)", "Currency", "Amount", "Acceptance point"
        }
    };

    private static readonly NumberFormatInfo AmountFormat = new() { NumberGroupSeparator = " ", NumberDecimalSeparator = "." };

    // A heading with its value lines, or with a blank box (corner marks) to fill in by hand.
    private sealed record Block(string Heading, IReadOnlyList<string> Lines, double BoxWidth = 0, double BoxHeight = 0);

    /// <summary>
    /// Any output size other than the two named ones falls to 210 × 105 mm in this stub. An A4
    /// portrait sheet or QR-code-only output therefore does not get SwissQRBill's sizes of 210 ×
    /// 297 mm and a 46 mm square.
    /// </summary>
    internal static (double Width, double Height) PageSize(OutputSize size) => size switch
    {
        OutputSize.PaymentPartOnly => (148, BillHeight),
        OutputSize.QrBillExtraSpace => (210, BillHeight + 5),
        _ => (210, BillHeight)
    };

    /// <summary>Draws the whole page of a validated, cleaned bill.</summary>
    internal static void Draw(ICanvas canvas, Bill bill, QrCode qrCode)
    {
        var format = bill.Format;
        var (width, height) = PageSize(format.OutputSize);
        var texts = Texts.GetValueOrDefault(format.Language, Texts[Language.De]);
        var top = height - BillHeight;
        var paymentPartX = format.OutputSize == OutputSize.PaymentPartOnly ? 0 : ReceiptWidth;

        canvas.FillRect(0, 0, width, height, true);
        if (paymentPartX > 0)
            DrawReceipt(canvas, bill, texts, top);
        DrawPaymentPart(canvas, bill, qrCode, texts, paymentPartX, top);
        if (format.SeparatorType == SeparatorType.DashedLineWithScissors)
            DrawSeparators(canvas, width, top, paymentPartX);
    }

    private static void DrawReceipt(ICanvas canvas, Bill bill, string[] texts, double top)
    {
        canvas.Text(Margin, top + TitleBaseline, texts[Receipt], 11, true);
        var blocks = new List<Block> { new(texts[AccountPayableTo], AccountLines(bill)) };
        if (bill.Reference != null)
            blocks.Add(new(texts[ReferenceHeading], new[] { FormattedReference(bill) }));
        blocks.Add(DebtorBlock(bill, texts, 52, 20));
        DrawBlocks(canvas, blocks, Margin, top + 12, ReceiptWidth - 2 * Margin, top + 68, 6, 8);
        DrawAmount(canvas, bill, texts, Margin, top + 68, 12, 6, 8, ReceiptWidth - Margin - 30, 30, 10);
        canvas.Text(ReceiptWidth - Margin, top + 84.5, texts[AcceptancePoint], 6, true, true);
    }

    private static void DrawPaymentPart(ICanvas canvas, Bill bill, QrCode qrCode, string[] texts, double x, double top)
    {
        canvas.Text(x + Margin, top + TitleBaseline, texts[PaymentPart], 11, true);
        DrawQrCode(canvas, qrCode, x + Margin, top + 17, 46);
        DrawAmount(canvas, bill, texts, x + Margin, top + 68, 16, 8, 10, x + 15.5, 40, 15);

        var blocks = new List<Block> { new(texts[AccountPayableTo], AccountLines(bill)) };
        if (bill.Reference != null)
            blocks.Add(new(texts[ReferenceHeading], new[] { FormattedReference(bill) }));
        // Only the unstructured message fills the additional-information block in this stub.
        // SwissQRBill also appends the bill's structured information there.
        if (bill.UnstructuredMessage != null)
            blocks.Add(new(texts[AdditionalInformation], new[] { bill.UnstructuredMessage }));
        blocks.Add(DebtorBlock(bill, texts, 65, 25));
        // No alternative procedures are drawn in this stub. SwissQRBill prints a bill's
        // alternative schemes at the foot of the payment part.
        DrawBlocks(canvas, blocks, x + 56, top + Margin, 87, top + BillHeight - Margin, 8, 10);
    }

    private static Block DebtorBlock(Bill bill, string[] texts, double boxWidth, double boxHeight) =>
        bill.Debtor != null
            ? new(texts[PayableBy], AddressLines(bill.Debtor, bill.Format.LocalCountryCode).ToList())
            : new(texts[PayableByBlank], Array.Empty<string>(), boxWidth, boxHeight);

    private static List<string> AccountLines(Bill bill) =>
        AddressLines(bill.Creditor, bill.Format.LocalCountryCode).Prepend(Payments.FormatIban(bill.Account)).ToList();

    private static string FormattedReference(Bill bill) => bill.ReferenceType == Bill.ReferenceTypeQrRef
        ? Payments.FormatQrReferenceNumber(bill.Reference)
        : Payments.FormatIban(bill.Reference);

    // Name, street and house number, postal code and town (with "CC-" when abroad).
    private static IEnumerable<string> AddressLines(Address address, string localCountryCode)
    {
        yield return address.Name;
        var street = string.Join(" ", new[] { address.Street, address.HouseNo }.Where(part => part != null));
        if (street.Length > 0)
            yield return street;
        var local = string.Equals(address.CountryCode, (localCountryCode ?? "CH").Trim(), StringComparison.OrdinalIgnoreCase);
        yield return (local ? "" : address.CountryCode + "-") + address.PostalCode + " " + address.Town;
    }

    // Draws headings and wrapped values from y downwards; the value font shrinks by up to 2 pt
    // when the text would not fit (by up to 1 pt to avoid wrapping), lines below the bottom are clipped.
    private static void DrawBlocks(ICanvas canvas, List<Block> blocks, double x, double y, double width,
        double bottom, double headingPt, double valuePt)
    {
        var size = valuePt;
        List<List<string>> wrapped;
        double lineHeight;
        while (true)
        {
            lineHeight = (size + 1) * PtToMm;
            var fontSize = size;
            wrapped = blocks.Select(block => block.Lines.SelectMany(line => Wrap(canvas, line, fontSize, width)).ToList()).ToList();
            var height = blocks.Select((block, i) => (wrapped[i].Count + 2) * lineHeight + block.BoxHeight).Sum() - lineHeight;
            var wraps = wrapped.Sum(lines => lines.Count) > blocks.Sum(block => block.Lines.Count);
            if ((y + height <= bottom && (!wraps || size <= valuePt - 1)) || size <= valuePt - 2)
                break;
            size -= 0.5;
        }

        for (var i = 0; i < blocks.Count; i++)
        {
            if (i > 0)
                y += lineHeight;
            TextLine(canvas, x, ref y, blocks[i].Heading, headingPt, true, lineHeight, bottom);
            foreach (var line in wrapped[i])
                TextLine(canvas, x, ref y, line, size, false, lineHeight, bottom);
            if (blocks[i].BoxHeight > 0)
            {
                CornerMarks(canvas, x, y + 0.5, blocks[i].BoxWidth, blocks[i].BoxHeight);
                y += blocks[i].BoxHeight;
            }
        }
    }

    private static void TextLine(ICanvas canvas, double x, ref double y, string text, double sizePt, bool bold,
        double lineHeight, double bottom)
    {
        if (y + lineHeight <= bottom + 0.01)
            canvas.Text(x, y + lineHeight * 0.8, text, sizePt, bold);
        y += lineHeight;
    }

    // Splits a line at spaces (or inside overlong words) into lines that fit the width.
    private static IEnumerable<string> Wrap(ICanvas canvas, string text, double sizePt, double width)
    {
        var line = "";
        foreach (var word in text.Split(' ', StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = line.Length == 0 ? word : line + " " + word;
            if (line.Length > 0 && canvas.TextWidth(candidate, sizePt, false) > width)
            {
                yield return line;
                candidate = word;
            }
            while (candidate.Length > 1 && canvas.TextWidth(candidate, sizePt, false) > width)
            {
                var length = candidate.Length - 1;
                while (length > 1 && canvas.TextWidth(candidate[..length], sizePt, false) > width)
                    length--;
                yield return candidate[..length];
                candidate = candidate[length..];
            }
            line = candidate;
        }
        if (line.Length > 0)
            yield return line;
    }

    private static void DrawAmount(ICanvas canvas, Bill bill, string[] texts, double x, double y, double amountOffset,
        double headingPt, double valuePt, double boxX, double boxWidth, double boxHeight)
    {
        var lineHeight = (valuePt + 1) * PtToMm;
        var baseline = y + lineHeight * 0.8;
        canvas.Text(x, baseline, texts[CurrencyHeading], headingPt, true);
        canvas.Text(x + amountOffset, baseline, texts[AmountHeading], headingPt, true);
        canvas.Text(x, baseline + lineHeight, bill.Currency, valuePt, false);
        if (bill.Amount is { } amount)
            canvas.Text(x + amountOffset, baseline + lineHeight, amount.ToString("N2", AmountFormat), valuePt, false);
        else
            CornerMarks(canvas, boxX, y + lineHeight + 0.5, boxWidth, boxHeight);
    }

    private static void CornerMarks(ICanvas canvas, double x, double y, double width, double height)
    {
        const double arm = 3;
        foreach (var (cornerX, dx) in new[] { (x, 1.0), (x + width, -1.0) })
        {
            foreach (var (cornerY, dy) in new[] { (y, 1.0), (y + height, -1.0) })
            {
                canvas.Line(cornerX, cornerY, cornerX + dx * arm, cornerY, CornerLinePt);
                canvas.Line(cornerX, cornerY, cornerX, cornerY + dy * arm, CornerLinePt);
            }
        }
    }

    // QR code modules scaled to the given size, with the 7 mm Swiss cross in its centre.
    private static void DrawQrCode(ICanvas canvas, QrCode qrCode, double x, double y, double size)
    {
        var module = size / qrCode.Size;
        foreach (var r in qrCode.ToRectangles())
            canvas.FillRect(x + r.X * module, y + r.Y * module, r.Width * module, r.Height * module);

        const double arm = 3.75, bar = 1.125; // the proportions of the Swiss flag on a 6 mm square
        var centerX = x + size / 2;
        var centerY = y + size / 2;
        canvas.FillRect(centerX - 3.5, centerY - 3.5, 7, 7, true);
        canvas.FillRect(centerX - 3, centerY - 3, 6, 6);
        canvas.FillRect(centerX - bar / 2, centerY - arm / 2, bar, arm, true);
        canvas.FillRect(centerX - arm / 2, centerY - bar / 2, arm, bar, true);
    }

    // Dashed lines above the bill and between receipt and payment part, each with a scissors symbol.
    private static void DrawSeparators(ICanvas canvas, double width, double top, double paymentPartX)
    {
        const double scissorsPt = 12;
        var em = scissorsPt * PtToMm;
        canvas.Line(0, top, width, top, SeparatorLinePt, true);
        // centred on the line, but kept on the page when the line is its top edge
        canvas.Text(Margin, Math.Max(top, 0.4 * em) + 0.35 * em, "\u2702", scissorsPt, false);
        if (paymentPartX <= 0)
            return;
        canvas.Line(paymentPartX, top, paymentPartX, top + BillHeight, SeparatorLinePt, true);
        canvas.Text(paymentPartX - 0.35 * em, top + 10, "\u2702", scissorsPt, false, false, 90);
    }
}
