using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Zalvavio;

/// <summary>把表格导出为 CSV 文件（Excel、WPS 可以打开）。</summary>
internal static class Export
{
    /// <summary>
    /// The title is the suggested file name. The file gets CRLF line endings and a UTF-8 byte
    /// order mark, as the statement template does, so Excel reads the Chinese text right.
    /// </summary>
    public static async Task Csv(string title, string[] header, IEnumerable<string[]> rows)
    {
        var pick = new FileSavePicker { SuggestedFileName = title };
        InitializeWithWindow.Initialize(pick, Ui.WindowHandle);
        pick.FileTypeChoices.Add("CSV 文件", [".csv"]);
        var file = await pick.PickSaveFileAsync();
        // A null file means the user cancelled.
        if (file is null) return;
        var text = new StringBuilder();
        foreach (var row in rows.Prepend(header))
            text.Append(string.Join(",", row.Select(Cell))).Append("\r\n");
        try { await File.WriteAllTextAsync(file.Path, text.ToString(), new UTF8Encoding(true)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            Ui.Notice?.Invoke("没有导出：" + e.Message);
        }
    }

    /// <summary>A cell holding a comma, quote or line break is quoted, its quotes doubled.</summary>
    static string Cell(string s)
        => s.IndexOfAny([',', '"', '\r', '\n']) < 0 ? s : "\"" + s.Replace("\"", "\"\"") + "\"";

    /// <summary>报表格子里显示的文字；条形图之类不是文字的格子为空。</summary>
    public static string TextOf(UIElement cell) => cell is TextBlock t ? t.Text : "";

    /// <summary>
    /// An amount, with or without its currency ("¥1,234.50", "USD 1,234.50", "-1,234.50"), or a
    /// percentage.
    /// </summary>
    static readonly Regex figure = new(@"^([+-]?)(?:¥|[A-Z]{3} )?(\d{1,3}(?:,\d{3})+|\d+)(\.\d+)?(%?)$");

    /// <summary>
    /// No group separators or currency, so a CSV cell holds a bare number ("-¥1,234.50" gives
    /// "-1234.50"). Any other text, names and "—" included, is kept as shown.
    /// </summary>
    public static string Figure(string shown)
    {
        var m = figure.Match(shown.Trim());
        return m.Success
            ? m.Groups[1].Value + m.Groups[2].Value.Replace(",", "") + m.Groups[3].Value + m.Groups[4].Value
            : shown;
    }
}
