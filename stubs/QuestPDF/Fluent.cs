// Stand-in for the QuestPDF package, which is not served here. Only the members that
// CollageToPDF's PdfService calls are present; the drawing is handed to SkiaSharp's PDF backend.
using QuestPDF.Infrastructure;
using SkiaSharp;

namespace QuestPDF.Fluent;

public sealed class Document
{
    private readonly List<PageDescriptor> _pages = new();

    private Document() { }

    public static Document Create(Action<DocumentContainer> handler)
    {
        var document = new Document();
        handler(new DocumentContainer(document._pages));
        return document;
    }

    /// <summary>Writes one PDF page for each Page call, in order.</summary>
    public void GeneratePdf(string filePath)
    {
        using var stream = File.Create(filePath);
        using var pdf = SKDocument.CreatePdf(stream);
        foreach (var page in _pages)
        {
            var canvas = pdf.BeginPage(page.Width, page.Height);
            page.Draw(canvas);
            pdf.EndPage();
        }
        pdf.Close();
    }
}

public sealed class DocumentContainer
{
    private readonly List<PageDescriptor> _pages;

    internal DocumentContainer(List<PageDescriptor> pages) => _pages = pages;

    public void Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        _pages.Add(page);
    }
}

public sealed class PageDescriptor
{
    private readonly PageContent _content = new();
    private float _margin;

    // A4 in points until Size is called.
    internal float Width { get; private set; } = 595.28f;
    internal float Height { get; private set; } = 841.89f;

    public void Size(float width, float height, Unit unit)
    {
        Width = width.ToPoints(unit);
        Height = height.ToPoints(unit);
    }

    public void Margin(float value, Unit unit) => _margin = value.ToPoints(unit);

    public PageContent Content() => _content;

    internal void Draw(SKCanvas canvas) => _content.Draw(canvas, _margin, _margin, Width - 2 * _margin);
}

public sealed class PageContent
{
    private TableDescriptor? _table;

    public void Table(Action<TableDescriptor> handler)
    {
        _table = new TableDescriptor();
        handler(_table);
    }

    internal void Draw(SKCanvas canvas, float left, float top, float width) => _table?.Draw(canvas, left, top, width);
}

public sealed class TableColumnsDefinitionDescriptor
{
    private readonly List<(float Size, bool Relative)> _columns;

    internal TableColumnsDefinitionDescriptor(List<(float Size, bool Relative)> columns) => _columns = columns;

    public void RelativeColumn(float size = 1) => _columns.Add((size, true));

    public void ConstantColumn(float width, Unit unit) => _columns.Add((width.ToPoints(unit), false));
}

public sealed class TableDescriptor
{
    private readonly List<(float Size, bool Relative)> _columns = new();
    private readonly List<TableCell> _cells = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler)
        => handler(new TableColumnsDefinitionDescriptor(_columns));

    /// <summary>Cells fill the columns left to right, then start the next row.</summary>
    public TableCell Cell()
    {
        var cell = new TableCell();
        _cells.Add(cell);
        return cell;
    }

    internal void Draw(SKCanvas canvas, float left, float top, float width)
    {
        if (_columns.Count == 0) return;

        // Constant columns take their width; relative columns share what is left in proportion.
        float constantWidth = _columns.Where(c => !c.Relative).Sum(c => c.Size);
        float relativeTotal = _columns.Where(c => c.Relative).Sum(c => c.Size);
        float perRelative = relativeTotal > 0 ? Math.Max(0, width - constantWidth) / relativeTotal : 0;
        var widths = _columns.Select(c => c.Relative ? c.Size * perRelative : c.Size).ToArray();

        float y = top;
        for (int start = 0; start < _cells.Count; start += widths.Length)
        {
            var row = _cells.Skip(start).Take(widths.Length).ToList();
            // A row is as tall as its tallest cell.
            float rowHeight = row.Select((cell, i) => cell.MeasureHeight(widths[i])).Max();
            float x = left;
            for (int i = 0; i < row.Count; i++)
            {
                row[i].Draw(canvas, x, y, widths[i]);
                x += widths[i];
            }
            y += rowHeight;
        }
    }
}

public sealed class TableCell
{
    private float _height;
    private ImageDescriptor? _image;

    public TableCell Height(float value, Unit unit)
    {
        _height = value.ToPoints(unit);
        return this;
    }

    public ImageDescriptor Image(byte[] imageData)
    {
        _image = new ImageDescriptor(imageData);
        return _image;
    }

    internal float MeasureHeight(float width) => Math.Max(_height, _image?.HeightFor(width) ?? 0);

    internal void Draw(SKCanvas canvas, float x, float y, float width) => _image?.Draw(canvas, x, y, width);
}

public sealed class ImageDescriptor
{
    private readonly byte[] _data;
    private readonly SKImageInfo _info;

    internal ImageDescriptor(byte[] data)
    {
        _data = data;
        _info = SKBitmap.DecodeBounds(data);
    }

    /// <summary>
    /// The image takes the column's width and the height that keeps its aspect ratio; the row
    /// grows to hold it, so the image fills its area.
    /// </summary>
    public ImageDescriptor FitArea() => this;

    internal float HeightFor(float width) => _info.Width > 0 ? width * _info.Height / _info.Width : 0;

    internal void Draw(SKCanvas canvas, float x, float y, float width)
    {
        using var image = SKImage.FromEncodedData(_data);
        if (image is null) return;
        canvas.DrawImage(image, SKRect.Create(x, y, width, HeightFor(width)));
    }
}
