// Stand-in for Codecrete.SwissQRBill.Generator, written from the plug-in's calls and the Swiss Payment Standards.
using System.Globalization;
using System.Security;
using System.Text;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace Codecrete.SwissQRBill.Generator;

/// <summary>Drawing surface of <see cref="BillLayout"/>: lengths in mm (y downwards), font sizes in pt.</summary>
internal interface ICanvas
{
    void FillRect(double x, double y, double width, double height, bool white = false);

    void Line(double x1, double y1, double x2, double y2, double widthPt, bool dashed = false);

    /// <summary>Draws text with its baseline at y, starting (or, right-aligned, ending) at x, rotated clockwise about (x, y).</summary>
    void Text(double x, double y, string text, double sizePt, bool bold, bool alignRight = false, double angle = 0);

    double TextWidth(string text, double sizePt, bool bold);

    byte[] ToBytes();
}

/// <summary>Writes SVG with a viewBox in mm.</summary>
internal sealed class SvgCanvas : ICanvas
{
    private readonly StringBuilder _svg = new();

    public SvgCanvas(double width, double height)
    {
        _svg.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>\n")
            .Append($"<svg xmlns=\"http://www.w3.org/2000/svg\" version=\"1.1\" width=\"{N(width)}mm\" height=\"{N(height)}mm\" ")
            .Append($"viewBox=\"0 0 {N(width)} {N(height)}\" shape-rendering=\"crispEdges\">\n");
    }

    public void FillRect(double x, double y, double width, double height, bool white = false) =>
        _svg.Append($"<rect x=\"{N(x)}\" y=\"{N(y)}\" width=\"{N(width)}\" height=\"{N(height)}\" fill=\"{(white ? "#fff" : "#000")}\"/>\n");

    public void Line(double x1, double y1, double x2, double y2, double widthPt, bool dashed = false) =>
        _svg.Append($"<line x1=\"{N(x1)}\" y1=\"{N(y1)}\" x2=\"{N(x2)}\" y2=\"{N(y2)}\" stroke=\"#000\" ")
            .Append($"stroke-width=\"{N(widthPt * BillLayout.PtToMm)}\"")
            .Append(dashed ? " stroke-dasharray=\"1 0.6\"/>\n" : " stroke-linecap=\"square\"/>\n");

    public void Text(double x, double y, string text, double sizePt, bool bold, bool alignRight = false, double angle = 0)
    {
        _svg.Append($"<text x=\"{N(x)}\" y=\"{N(y)}\" font-family=\"Helvetica,Arial,sans-serif\" font-size=\"{N(sizePt * BillLayout.PtToMm)}\"");
        if (bold)
            _svg.Append(" font-weight=\"bold\"");
        if (alignRight)
            _svg.Append(" text-anchor=\"end\"");
        if (angle != 0)
            _svg.Append($" transform=\"rotate({N(angle)} {N(x)} {N(y)})\"");
        _svg.Append('>').Append(SecurityElement.Escape(text)).Append("</text>\n");
    }

    // The viewer's font is unknown: estimate with Helvetica-like average widths.
    public double TextWidth(string text, double sizePt, bool bold) =>
        text.Sum(c => c == ' ' ? 0.28 : bold ? 0.61 : 0.56) * sizePt * BillLayout.PtToMm;

    public byte[] ToBytes() => Encoding.UTF8.GetBytes(_svg + "</svg>\n");

    private static string N(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);
}

/// <summary>Draws a one-page PDF with PDFsharp, in DejaVu Sans.</summary>
internal sealed class PdfCanvas : ICanvas
{
    private readonly PdfDocument _document = new();
    private readonly XGraphics _graphics;
    private readonly Dictionary<(double, bool), XFont> _fonts = new();

    public PdfCanvas(double width, double height)
    {
        DejaVuFontResolver.Register();
        var page = _document.AddPage();
        page.Width = XUnit.FromMillimeter(width);
        page.Height = XUnit.FromMillimeter(height);
        _graphics = XGraphics.FromPdfPage(page, XGraphicsUnit.Millimeter);
    }

    public void FillRect(double x, double y, double width, double height, bool white = false) =>
        _graphics.DrawRectangle(white ? XBrushes.White : XBrushes.Black, x, y, width, height);

    public void Line(double x1, double y1, double x2, double y2, double widthPt, bool dashed = false)
    {
        var pen = new XPen(XColors.Black, widthPt * BillLayout.PtToMm);
        if (dashed)
            pen.DashPattern = new[] { 1 / pen.Width, 0.6 / pen.Width }; // in multiples of the pen width
        else
            pen.LineCap = XLineCap.Square;
        _graphics.DrawLine(pen, x1, y1, x2, y2);
    }

    public void Text(double x, double y, string text, double sizePt, bool bold, bool alignRight = false, double angle = 0)
    {
        var font = Font(sizePt, bold);
        if (alignRight)
            x -= _graphics.MeasureString(text, font).Width;
        var state = _graphics.Save();
        if (angle != 0)
            _graphics.RotateAtTransform(angle, new XPoint(x, y));
        _graphics.DrawString(text, font, XBrushes.Black, x, y);
        _graphics.Restore(state);
    }

    public double TextWidth(string text, double sizePt, bool bold) => _graphics.MeasureString(text, Font(sizePt, bold)).Width;

    public byte[] ToBytes()
    {
        _graphics.Dispose();
        using var stream = new MemoryStream();
        _document.Save(stream, false);
        return stream.ToArray();
    }

    private XFont Font(double sizePt, bool bold)
    {
        if (!_fonts.TryGetValue((sizePt, bold), out var font))
        {
            font = new XFont(DejaVuFontResolver.FamilyName, sizePt * BillLayout.PtToMm,
                bold ? XFontStyleEx.Bold : XFontStyleEx.Regular, new XPdfFontOptions(PdfFontEncoding.Unicode));
            _fonts[(sizePt, bold)] = font;
        }
        return font;
    }
}

/// <summary>Serves DejaVu Sans (regular and bold) from the system font folder to PDFsharp.</summary>
internal sealed class DejaVuFontResolver : IFontResolver
{
    internal const string FamilyName = "DejaVu Sans";
    private const string FontFolder = "/usr/share/fonts/truetype/dejavu/";
    private static readonly object RegisterLock = new();
    private static readonly DejaVuFontResolver Instance = new();

    /// <summary>Installs the resolver once, unless the application already installed one.</summary>
    internal static void Register()
    {
        lock (RegisterLock)
        {
            if (GlobalFontSettings.FontResolver == null)
                GlobalFontSettings.FontResolver = Instance;
        }
    }

    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) =>
        new(bold ? "DejaVuSans-Bold" : "DejaVuSans");

    /// <summary>
    /// Reads the TrueType file from a fixed Linux font folder, so PDF output in this stub fails
    /// where DejaVu Sans is not installed there; the library writes its PDF without PDFsharp and
    /// needs no font files.
    /// </summary>
    public byte[] GetFont(string faceName) => File.ReadAllBytes(Path.Combine(FontFolder, faceName + ".ttf"));
}
