/*
 * Saves a table as a CSV file the user picks: semicolon-separated (as spreadsheet programs expect
 * with Turkish settings), UTF-8 with a byte-order mark, fields quoted when they need it.
 */
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace ZalbeTix.WPF.Helpers;

public static class CsvExport
{
    /// <summary>Kaydetme penceresi açar ve tabloyu yazar. Yazılan dosyanın yolu; vazgeçilirse null.</summary>
    public static string? Save(string title, IReadOnlyList<string> headers, IEnumerable<IReadOnlyList<string>> rows)
    {
        var name = string.Concat(title.Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c)).Trim();
        var dlg = new SaveFileDialog { FileName = name + ".csv", Filter = "CSV dosyası (*.csv)|*.csv", DefaultExt = ".csv" };
        if (dlg.ShowDialog() != true) return null;

        var sb = new StringBuilder();
        sb.AppendLine(string.Join(";", headers.Select(Field)));
        foreach (var r in rows) sb.AppendLine(string.Join(";", r.Select(Field)));
        File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
        return dlg.FileName;
    }

    private static string Field(string? v)
    {
        v ??= "";
        return v.IndexOfAny(new[] { ';', '"', '\n', '\r' }) >= 0 ? "\"" + v.Replace("\"", "\"\"") + "\"" : v;
    }
}
