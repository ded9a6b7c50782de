/*
 * Draws a titled table on A4 pages as a FixedDocument and prints it. Every page carries the
 * business name, title and column header; the first page also the subtitle and header lines; the
 * last page the totals row and the footer. Rows move to a new page when the page is full.
 */
using System.Globalization;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace ZalbeTix.WPF.Services.Printing;

/// <summary>Tablo sütunu: başlık, genişlik (px ya da yıldız payı), hizalama, kaydırma.</summary>
public sealed class PrintColumn
{
    public string Header { get; }
    /// <summary>
    /// Pixels for a fixed column. For a star column it is a share of the remaining width, raised to
    /// at least 1 in Row.
    /// </summary>
    public double Width { get; }
    public TextAlignment Alignment { get; }
    /// <summary>Yıldız sütunu kalan genişliği paylaşır.</summary>
    public bool WidthIsStar { get; }
    public bool Wrap { get; }

    public PrintColumn(string header, double width, TextAlignment alignment = TextAlignment.Left,
        bool widthIsStar = false, bool wrap = false)
    {
        Header = header; Width = width; Alignment = alignment; WidthIsStar = widthIsStar; Wrap = wrap;
    }
}

public static class TablePrinter
{
    /// <summary>Yazdırılacak belge: başlıklar, sütunlar, satırlar, toplam satırı.</summary>
    public sealed class Doc
    {
        public string Title { get; set; } = string.Empty;
        public string? Subtitle { get; set; }
        public string? BusinessName { get; set; }
        public string? Footer { get; set; }
        /// <summary>
        /// The title is drawn 6 points larger and the business name 2 points larger than this size.
        /// </summary>
        public double FontSize { get; set; } = 10;
        /// <summary>
        /// Swaps the page's width and height in Build, and Print also sets the print ticket to
        /// landscape.
        /// </summary>
        public bool Landscape { get; set; }
        public List<string> HeaderLines { get; } = new();
        public List<PrintColumn> Columns { get; } = new();
        /// <summary>
        /// Cells past the column count are ignored, and missing or null cells print blank.
        /// </summary>
        public List<string[]> Rows { get; } = new();
        public string[]? TotalsRow { get; set; }
    }

    /// <summary>
    /// A4 in WPF units of 1/96 inch (210 × 297 mm). With the 40-unit margin, a portrait page leaves
    /// 713.7 × 1042.5 for content.
    /// </summary>
    private const double A4Width = 793.7, A4Height = 1122.5, Margin = 40;
    /// <summary>
    /// Money always uses Turkish formatting, whatever the current culture: 1234.5 gives "1.234,50".
    /// </summary>
    private static readonly CultureInfo Tr = CultureInfo.GetCultureInfo("tr-TR");

    public static string Money(decimal v) => v.ToString("#,##0.00", Tr);

    /// <summary>Belgeyi sayfalara dizer.</summary>
    public static FixedDocument Build(Doc doc)
    {
        var page = doc.Landscape ? new Size(A4Height, A4Width) : new Size(A4Width, A4Height);
        var width = page.Width - 2 * Margin;
        var height = page.Height - 2 * Margin;
        var fd = new FixedDocument();
        // The paginator uses this size, so every page shares one orientation.
        fd.DocumentPaginator.PageSize = page;

        // Every page repeats the business name, title and column header; only the first page also
        // shows the subtitle and the header lines.
        StackPanel NewBody(bool first)
        {
            var body = new StackPanel { Width = width };
            if (!string.IsNullOrWhiteSpace(doc.BusinessName))
                body.Children.Add(Text(doc.BusinessName!, doc.FontSize + 2, FontWeights.SemiBold));
            body.Children.Add(Text(doc.Title, doc.FontSize + 6, FontWeights.Bold));
            if (first)
            {
                if (!string.IsNullOrWhiteSpace(doc.Subtitle)) body.Children.Add(Text(doc.Subtitle!, doc.FontSize, FontWeights.Normal));
                foreach (var l in doc.HeaderLines) body.Children.Add(Text(l, doc.FontSize, FontWeights.Normal));
            }
            var head = Row(doc, doc.Columns.Select(c => c.Header).ToArray(), FontWeights.Bold);
            head.Margin = new Thickness(0, 8, 0, 0);
            head.Background = Brushes.Gainsboro;
            body.Children.Add(head);
            return body;
        }

        // Measures with unlimited height and compares against the content height left inside the
        // margins.
        bool Fits(StackPanel body)
        {
            body.Measure(new Size(width, double.PositiveInfinity));
            return body.DesiredSize.Height <= height;
        }

        void AddPage(StackPanel body)
        {
            var fp = new FixedPage { Width = page.Width, Height = page.Height };
            FixedPage.SetLeft(body, Margin);
            FixedPage.SetTop(body, Margin);
            fp.Children.Add(body);
            fd.Pages.Add(new PageContent { Child = fp });
        }

        // A row that does not fit moves to a new page, unless it is already the page's only row.
        var current = NewBody(true);
        // The number of header elements; a count of headCount + 1 means the page holds just one
        // row.
        var headCount = current.Children.Count;
        foreach (var r in doc.Rows)
        {
            var row = Row(doc, r, FontWeights.Normal);
            current.Children.Add(row);
            // A single row taller than a page stays where it is and runs past the bottom, because
            // moving it would not help.
            if (Fits(current) || current.Children.Count == headCount + 1) continue;
            current.Children.Remove(row);
            AddPage(current);
            current = NewBody(false);
            headCount = current.Children.Count;
            // The row that did not fit opens the next page, right under that page's header.
            current.Children.Add(row);
        }

        // Toplam satırı ve alt not son sayfada; sığmazlarsa yeni sayfaya geçerler.
        var tail = new List<UIElement>();
        if (doc.TotalsRow is { } tot)
        {
            var t = Row(doc, tot, FontWeights.Bold);
            t.Background = Brushes.Gainsboro;
            tail.Add(t);
        }
        if (!string.IsNullOrWhiteSpace(doc.Footer))
        {
            var f = Text(doc.Footer!, doc.FontSize, FontWeights.Normal);
            f.Margin = new Thickness(0, 12, 0, 0);
            tail.Add(f);
        }
        foreach (var e in tail) current.Children.Add(e);
        // The tail moves only when the page also holds rows; on a page that has just its header,
        // it stays even if it overflows.
        if (tail.Count > 0 && !Fits(current) && current.Children.Count > headCount + tail.Count)
        {
            foreach (var e in tail) current.Children.Remove(e);
            AddPage(current);
            current = NewBody(false);
            // headCount is not needed after this step, so it is left unchanged.
            foreach (var e in tail) current.Children.Add(e);
        }
        // The last page is always added, so a document with no rows still prints one page with its
        // header and tail.
        AddPage(current);
        return fd;
    }

    /// <summary>
    /// Yazdırır: yazıcı adı verilmiş ve bulunmuşsa doğrudan ona, yoksa yazdırma penceresiyle.
    /// Vazgeçilirse false.
    /// </summary>
    public static bool Print(Doc doc, string? printer, string jobTitle)
    {
        var dlg = new PrintDialog();
        var named = false;
        if (!string.IsNullOrWhiteSpace(printer))
        {
            // GetPrintQueue throws when no printer has that name; named stays false and the dialog
            // opens.
            try { dlg.PrintQueue = new LocalPrintServer().GetPrintQueue(printer); named = true; }
            catch { /* yazıcı bulunamadı: pencere açılır */ }
        }
        if (!named && dlg.ShowDialog() != true) return false;
        // Set after the printer is chosen, so it applies to the named printer and to the one
        // picked in the dialog.
        if (doc.Landscape) dlg.PrintTicket.PageOrientation = PageOrientation.Landscape;
        dlg.PrintDocument(Build(doc).DocumentPaginator, jobTitle);
        return true;
    }

    private static TextBlock Text(string s, double size, FontWeight weight) => new()
    {
        Text = s, FontSize = size, FontWeight = weight, TextWrapping = TextWrapping.Wrap,
        FontFamily = new FontFamily("Segoe UI"), Margin = new Thickness(0, 1, 0, 1),
    };

    /// <summary>
    /// Each row is its own Grid built from the same column definitions, which keeps the columns
    /// lined up across rows. A wrapping cell makes its whole row taller; other cells are cut with
    /// an ellipsis.
    /// </summary>
    private static Grid Row(Doc doc, string[] cells, FontWeight weight)
    {
        var g = new Grid();
        for (var i = 0; i < doc.Columns.Count; i++)
        {
            var c = doc.Columns[i];
            g.ColumnDefinitions.Add(new ColumnDefinition
            {
                Width = c.WidthIsStar ? new GridLength(Math.Max(c.Width, 1), GridUnitType.Star) : new GridLength(c.Width),
            });
            var tb = Text(i < cells.Length ? cells[i] ?? "" : "", doc.FontSize, weight);
            tb.TextAlignment = c.Alignment;
            tb.Margin = new Thickness(3, 2, 3, 2);
            if (!c.Wrap) { tb.TextWrapping = TextWrapping.NoWrap; tb.TextTrimming = TextTrimming.CharacterEllipsis; }
            Grid.SetColumn(tb, i);
            g.Children.Add(tb);
        }
        // A thin bottom rule across every column; it spans at least one column even when there are
        // none.
        var line = new Border { BorderBrush = Brushes.LightGray, BorderThickness = new Thickness(0, 0, 0, 0.5) };
        Grid.SetColumnSpan(line, Math.Max(doc.Columns.Count, 1));
        g.Children.Add(line);
        return g;
    }
}
