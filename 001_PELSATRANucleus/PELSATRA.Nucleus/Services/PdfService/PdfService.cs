/*
 * Builds a work request PDF. It first loads the department, status and priority names, falling
 * back to names on the input or derived from the status id. It then feeds labelled fields and
 * titled sections into a private Writer that lays out text on A4 pages with PDFsharp and returns
 * the document bytes. Fields and sections with no text are left out. A static constructor installs
 * a font resolver that maps every family to two bundled faces, so PDFsharp has fonts to draw with.
 */
using Newtonsoft.Json.Linq;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.WPFonts;

namespace PELSATRA.Nucleus.Services.PdfService;

/// <summary>The PDFs the client downloads.</summary>
public interface IPdfService
{
    ValueTask<byte[]> CreateWorkOrderPdf(WorkOrderPdfInput input);
}

/// <summary>Writes a work request, its fields, specifications, links, files and tasks, as a PDF (PDFsharp).</summary>
public class PdfService : IPdfService
{
    /// <summary>
    /// Margin applies on all sides. Field values start at Margin + LabelWidth = 190 pt from the
    /// left edge.
    /// </summary>
    private const double Margin = 40;
    private const double LabelWidth = 150;

    private readonly IUnitOfWork _unitOfWork;

    static PdfService()
    {
        // The static constructor runs once before the first use, and ??= keeps any resolver
        // already set elsewhere.
        GlobalFontSettings.FontResolver ??= new PdfFontResolver();
    }

    public PdfService(IUnitOfWork unitOfWork) => _unitOfWork = unitOfWork;

    public async ValueTask<byte[]> CreateWorkOrderPdf(WorkOrderPdfInput input)
    {
        var department = input.WorkOrderTypeName
            ?? (await _unitOfWork.Repository<WorkRequestType>().GetById(input.WorkOrderTypeId, true))?.Name;
        // The status name defined for this request type wins. Otherwise the generic name for the
        // status id is humanized.
        var status = (await _unitOfWork.Repository<WorkRequestTypeStatus>().Entities.AsNoTracking()
                .FirstOrDefaultAsync(s => s.WorkRequestTypeId == input.WorkOrderTypeId && s.StatusId == input.StatusId))?.Name
            ?? WorkOrderStatus.StatusIdToName(input.StatusId).Humanize();
        var priority = (await _unitOfWork.Repository<WorkOrderPriority>().GetById(input.PriorityId, true))?.Name;

        var writer = new Writer($"Work request {input.Name}");
        writer.Heading("Work request", 10);
        writer.Heading(input.Name, 18);
        writer.Field("Department", department);
        writer.Field("Project", input.ProjectName);
        writer.Field("Customer", input.ProjectCustomerName);
        writer.Field("Status", status);
        writer.Field("Priority", priority);
        // The requestor is printed only when the input has an Owner.
        writer.Field("Requestor", input.Owner == null ? null : input.OwnerFullName);
        writer.Field("Assignees", input.AssigneesFullNames);
        writer.Field("Submitted on", Date(input.CreatedOn));
        writer.Field("Start date", Date(input.StartDate));
        writer.Field("Due date", Date(input.DueDate));
        writer.Field("Estimated completion", Date(input.EstimatedCompletionDate));
        writer.Field("Completed on", Date(input.CompletedOn));
        writer.Field("Estimated hours", Hours(input.EstimatedHours));
        writer.Field("Projected hours", Hours(input.ProjectedHours));
        writer.Field("Hours worked", Hours(input.HoursWorked));
        // This value is never blank, so the line always appears. With all hours null it reads
        // "0.00 (0.00 standard, 0.00 overtime)".
        writer.Field("Billed hours", $"{Hours(input.BilledHours)} ({Hours(input.STBilledHours)} standard, {Hours(input.OTBilledHours)} overtime)");

        // Each section drops blank lines and is left out entirely when none remain.
        writer.Section("Description", new[] { input.Description });
        writer.Section("Request specifications", Specifications(input.AdditionalData));
        writer.Section("Request links", input.LanLinks);
        writer.Section("Files", input.Files.Select(f => f.Name + f.Extension));
        writer.Section("Tasks", input.Tasks.Select(t =>
            $"{t.Name}: {WorkOrderStatus.StatusIdToName(t.StatusId).Humanize()}, due {Date(t.DueDate)}, " +
            $"{Hours(t.EstimatedHours)} h estimated, {Hours(t.HoursWorked)} h worked" +
            (string.IsNullOrWhiteSpace(t.AssigneesFullNames) ? "" : $", assigned to {t.AssigneesFullNames}")));
        return writer.Save();
    }

    /// <summary>
    /// Null and default dates give null, which makes Field skip the line.
    /// </summary>
    private static string? Date(DateTime? date) => date == null || date == default(DateTime) ? null : date.Value.ToString("yyyy-MM-dd");

    /// <summary>
    /// N2 follows the current culture. Null prints as 0.00, and 1234.5 prints as "1,234.50" under
    /// en-US.
    /// </summary>
    private static string Hours(decimal? hours) => (hours ?? 0).ToString("N2");

    /// <summary>The request specifications (a JSON object of requirement names and values) as "name: value" lines.</summary>
    private static IEnumerable<string> Specifications(string? additionalData)
    {
        if (string.IsNullOrWhiteSpace(additionalData))
        {
            return Enumerable.Empty<string>();
        }

        try
        {
            // A JSON object gives one line per property: scalars print raw and nested values as
            // compact JSON, so {"Pins":[1,2]} gives "Pins: [1,2]". Any other JSON, or text that
            // fails to parse, prints as one raw line.
            return JToken.Parse(additionalData) is JObject json
                ? json.Properties().Select(p => $"{p.Name}: {(p.Value is JValue value ? value.ToString() : p.Value.ToString(Newtonsoft.Json.Formatting.None))}")
                : new[] { additionalData };
        }
        catch (Newtonsoft.Json.JsonException)
        {
            return new[] { additionalData };
        }
    }

    /// <summary>Lays text out top to bottom on A4 pages, wrapping long values and starting a new page when one is full.</summary>
    private class Writer
    {
        /// <summary>
        /// The writer keeps one current page, its graphics and a y cursor in points from the top.
        /// NewPage replaces all three.
        /// </summary>
        private readonly PdfDocument _document = new();
        private readonly XFont _label = new("Segoe WP", 10, XFontStyleEx.Bold);
        private readonly XFont _text = new("Segoe WP", 10, XFontStyleEx.Regular);
        /// <summary>
        /// Both fields are set by NewPage, which the constructor calls before any drawing.
        /// </summary>
        private XGraphics _graphics = null!;
        private PdfPage _page = null!;
        private double _y;

        public Writer(string title)
        {
            _document.Info.Title = title;
            NewPage();
        }

        public void Heading(string? text, double size)
        {
            Lines(text ?? "", new XFont("Segoe WP", size, XFontStyleEx.Bold), Margin);
            // After a heading, the cursor moves down an extra half of the font size as spacing.
            _y += size / 2;
        }

        public void Field(string label, string? value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            // Checking the fit first keeps the label on the page where the value begins. Lines
            // repeats the same check, which then passes, so the first value line stays beside the
            // label.
            Fit(_text.GetHeight());
            _graphics.DrawString(label, _label, XBrushes.Black, new XRect(Margin, _y, LabelWidth, _text.GetHeight()), XStringFormats.TopLeft);
            Lines(value, _text, Margin + LabelWidth);
        }

        public void Section(string title, IEnumerable<string?> lines)
        {
            var present = lines.Where(l => !string.IsNullOrWhiteSpace(l)).ToList();
            if (present.Count == 0)
            {
                return;
            }

            // A 10 pt gap separates each section from what comes before it.
            _y += 10;
            Lines(title, _label, Margin);
            foreach (var line in present)
            {
                Lines(line!, _text, Margin);
            }
        }

        public byte[] Save()
        {
            using var stream = new MemoryStream();
            _document.Save(stream, false);
            return stream.ToArray();
        }

        private void Lines(string text, XFont font, double x)
        {
            // Text runs from x to the right margin. On an A4 page about 595 pt wide, a value
            // column is about 595 - 40 - 190 = 365 pt.
            var width = _page.Width.Point - Margin - x;
            // Carriage returns are dropped and each newline starts a paragraph. An empty paragraph
            // still draws one empty line, which moves the cursor down.
            foreach (var paragraph in text.Replace("\r", "").Split('\n'))
            {
                foreach (var line in Wrap(paragraph, font, width))
                {
                    Fit(font.GetHeight());
                    _graphics.DrawString(line, font, XBrushes.Black, new XRect(x, _y, width, font.GetHeight()), XStringFormats.TopLeft);
                    _y += font.GetHeight();
                }
            }
        }

        /// <summary>
        /// Greedy word wrap: words are added while the measured line fits. A single word wider than
        /// the column stays alone on its line, unbroken, and may overflow.
        /// </summary>
        private IEnumerable<string> Wrap(string paragraph, XFont font, double width)
        {
            var line = "";
            foreach (var word in paragraph.Split(' '))
            {
                var candidate = line.Length == 0 ? word : line + " " + word;
                if (line.Length > 0 && _graphics.MeasureString(candidate, font).Width > width)
                {
                    yield return line;
                    line = word;
                }
                else
                {
                    line = candidate;
                }
            }

            // The last line is always yielded, even when empty.
            yield return line;
        }

        private void Fit(double height)
        {
            // A line that would cross the bottom margin starts a new page, with the cursor back at
            // the top margin.
            if (_y + height > _page.Height.Point - Margin)
            {
                NewPage();
            }
        }

        private void NewPage()
        {
            // The previous page's graphics are disposed before the next page is added. On the
            // first call there are none.
            _graphics?.Dispose();
            _page = _document.AddPage();
            _page.Size = PdfSharp.PageSize.A4;
            _graphics = XGraphics.FromPdfPage(_page);
            _y = Margin;
        }
    }
}

/// <summary>Gives PDFsharp the Segoe WP faces it ships, so that PDFs are written alike on every machine.</summary>
public class PdfFontResolver : IFontResolver
{
    /// <summary>
    /// The requested family name is ignored and bold picks the face. Italic is passed on as a
    /// request for simulated italics.
    /// </summary>
    public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) =>
        new(bold ? "SegoeWP-Bold" : "SegoeWP", false, italic);

    public byte[] GetFont(string faceName) => faceName == "SegoeWP-Bold" ? FontDataHelper.SegoeWPBold : FontDataHelper.SegoeWP;
}
