using System.Globalization;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.ApplicationModel.DataTransfer;
using Windows.Data.Pdf;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using Windows.Storage;
using Windows.Storage.Pickers;
using Windows.Storage.Streams;
using WinRT.Interop;

namespace Zalvavio;

/// <summary>
/// 识别账单：图片、PDF 或 CSV 里找出带日期和金额的记录，勾选后一次记下。图片只在这台电脑上识别，不上传。
/// </summary>
internal static class BillScan
{
    /// <summary>One entry found in a bill. Amount is never negative; Income tells the direction.</summary>
    public record Row(DateTime Date, decimal Amount, string Note, bool Income);

    static readonly string[] Pictures = [".png", ".jpg", ".jpeg", ".bmp", ".gif", ".tif", ".tiff"];

    /// <summary>2024-03-15, 2024/3/15, 2024.03.15, 2024年3月15日 or 20240315.</summary>
    static readonly Regex fullDate = new(@"(?<!\d)(20\d{2})\s*[-/.年]\s*(\d{1,2})\s*[-/.月]\s*(\d{1,2})(?!\d)日?|(?<!\d)(20\d{2})(0[1-9]|1[0-2])(0[1-9]|[12]\d|3[01])(?!\d)");
    /// <summary>A date without its year: 03-15, 3/15 or 3月15日.</summary>
    static readonly Regex shortDate = new(@"(?<![\d.])(\d{1,2})\s*[-/月]\s*(\d{1,2})(?![\d.])日?");
    static readonly Regex clock = new(@"(?<!\d)\d{1,2}:\d{2}(:\d{2})?(?!\d)");
    /// <summary>An amount has a decimal point: -1,234.50, ¥56.00, −56.5, +200.00.</summary>
    static readonly Regex amount = new(@"(?<![\d.])([-−+]?)\s*[¥￥$]?\s*(\d{1,3}(?:,\d{3})+|\d+)\.(\d{1,2})(?![\d.])");
    /// <summary>Order, card and account numbers say nothing to a reader of the note.</summary>
    static readonly Regex longNumber = new(@"\d{6,}");

    /// <summary>
    /// The entries in a bill's text, one per line that has both a date and a non-zero amount.
    /// The first amount counts (a later one is usually a balance); a date without its year falls
    /// in the year up to today. A line saying 收入, 退款 or 还款, or an amount signed +, is income;
    /// anything else (a minus sign too, as payment apps and bank statements write it) is expense.
    /// </summary>
    public static List<Row> Rows(string text, DateTime today)
    {
        var rows = new List<Row>();
        foreach (var raw in text.Split('\n'))
        {
            var line = raw.Replace('\t', ' ').Replace('"', ' ').Trim();
            DateTime? date = null;
            var m = fullDate.Match(line);
            if (m.Success)
            {
                var (y, mo, d) = m.Groups[1].Success ? (m.Groups[1], m.Groups[2], m.Groups[3]) : (m.Groups[4], m.Groups[5], m.Groups[6]);
                date = Day(int.Parse(y.Value, CultureInfo.InvariantCulture), int.Parse(mo.Value, CultureInfo.InvariantCulture), int.Parse(d.Value, CultureInfo.InvariantCulture));
            }
            else if ((m = shortDate.Match(line)).Success)
            {
                int mo = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), d = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                date = Day(today.Year, mo, d) is { } day && day > today.Date ? Day(today.Year - 1, mo, d) : Day(today.Year, mo, d);
            }
            if (date is null) continue;
            // Every date and time goes, the posting date beside the transaction date too.
            var rest = clock.Replace(shortDate.Replace(fullDate.Replace(line, " "), " "), " ");
            var found = amount.Matches(rest).Select(a => (a, value: decimal.Parse(a.Groups[2].Value.Replace(",", "") + "." + a.Groups[3].Value, CultureInfo.InvariantCulture)))
                .FirstOrDefault(x => x.value != 0);
            if (found.a is null) continue;
            var note = longNumber.Replace(amount.Replace(rest, " "), " ").Replace(',', ' ').Replace('，', ' ');
            note = Regex.Replace(note, @"\s+", " ").Trim();
            var income = Regex.IsMatch(line, "收入|退款|还款") || found.a.Groups[1].Value == "+";
            rows.Add(new Row(date.Value, found.value, note, income));
        }
        return rows;

        static DateTime? Day(int y, int m, int d)
            => m is >= 1 and <= 12 && d >= 1 && d <= DateTime.DaysInMonth(y, m) ? new DateTime(y, m, d) : null;
    }

    /// <summary>A picture dropped on the window, as PNG bytes; null for anything else.</summary>
    public static async Task<byte[]?> Dropped(DataPackageView view)
    {
        if (view.Contains(StandardDataFormats.Bitmap)) return await AttachmentsEditor.Png(view);
        if (!view.Contains(StandardDataFormats.StorageItems)) return null;
        var file = (await view.GetStorageItemsAsync()).OfType<StorageFile>()
            .FirstOrDefault(f => Pictures.Contains(Path.GetExtension(f.Path).ToLowerInvariant()));
        if (file is null) return null;
        using var stream = await file.OpenReadAsync();
        return await AttachmentsEditor.Png(stream);
    }

    /// <summary>
    /// Read a bill and go through what it found. With no picture a file is picked: a picture, a
    /// PDF or a CSV. True when something was recorded.
    /// </summary>
    public static async Task<bool> Show(Engine engine, XamlRoot root, byte[]? picture)
    {
        string text;
        try
        {
            if (picture is not null)
            {
                using var stream = new InMemoryRandomAccessStream();
                await stream.WriteAsync(picture.AsBuffer());
                text = await Recognize(stream);
            }
            else
            {
                var pick = new FileOpenPicker();
                InitializeWithWindow.Initialize(pick, Ui.WindowHandle);
                foreach (var ext in Pictures.Append(".pdf").Append(".csv")) pick.FileTypeFilter.Add(ext);
                if (await pick.PickSingleFileAsync() is not { } file) return false;
                var type = Path.GetExtension(file.Path).ToLowerInvariant();
                if (type == ".csv") text = Decode(await File.ReadAllBytesAsync(file.Path));
                else if (type == ".pdf") text = await ReadPdf(file);
                else
                {
                    using var stream = await file.OpenReadAsync();
                    text = await Recognize(stream);
                }
            }
        }
        catch (Exception e) { await MasterData.Fail(root, e); return false; }
        var rows = Rows(text, DateTime.Today);
        if (rows.Count == 0)
        {
            await MasterData.Fail(root, new InvalidOperationException("账单里没有找到带日期和金额的记录。"));
            return false;
        }

        var accounts = (await engine.Call("list_accounts"))?["accounts"]?.AsArray()
            .Where(a => a?["hidden"]?.GetValue<bool>() != true && a?["archived"]?.GetValue<bool>() != true)
            .Select(a => new Option(Ui.Str(a!["name"]), Ui.Str(a["id"]))).ToList() ?? [];
        if (accounts.Count == 0)
        {
            await MasterData.Fail(root, new InvalidOperationException("还没有账户，请先在账户中心新建一个。"));
            return false;
        }
        // Category paths are sent with "/" between levels and shown with " › ", as batch entry does.
        var categories = (await engine.Call("list_categories"))?["categories"]?.AsArray()
            .Where(c => c?["hidden"]?.GetValue<bool>() != true)
            .Select(c => (Kind: Ui.Str(c!["kind"]), Path: Ui.Str(c["path"]))).ToList() ?? [];
        ComboBox Category(string kind, string header) => new()
        {
            Header = header, Width = 220,
            ItemsSource = categories.Where(c => c.Kind == kind).Select(c => c.Path).ToList(),
        };
        var account = new ComboBox { Header = "记到账户", Width = 220, ItemsSource = accounts, SelectedIndex = 0 };
        var expenseCategory = Category("expense", "支出记为");
        var incomeCategory = Category("income", "收入记为");
        var message = Ui.Text("", 13, foreground: Ui.Solid(Ui.Red));
        message.TextWrapping = TextWrapping.Wrap;

        var ticks = rows.Select(r => new CheckBox
        {
            IsChecked = true, HorizontalAlignment = HorizontalAlignment.Stretch, HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Content = Ui.Row([Ui.Px(96), Ui.Star(), Ui.Px(120)], Ui.Text(Periods.Day(r.Date), 13), Ui.Text(r.Note, 13),
                Ui.Right(Ui.Text(Ui.Money(r.Income ? r.Amount : -r.Amount), 13, color: Ui.Solid(Ui.KindColor(r.Income ? "income" : "expense"))))),
        }).ToList();
        var list = new StackPanel { Spacing = 2 };
        foreach (var t in ticks) list.Children.Add(t);

        var hint = Ui.Secondary($"找到 {rows.Count} 笔。在这台电脑上识别，不会上传。勾选要记下的，再选账户和收支项目。", 13);
        hint.TextWrapping = TextWrapping.Wrap;
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(hint);
        body.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12, Children = { account, expenseCategory, incomeCategory } });
        body.Children.Add(list);
        body.Children.Add(message);

        var dialog = new Dialog
        {
            XamlRoot = root, Title = "识别账单", Content = Ui.DialogScroll(body, root),
            PrimaryButtonText = "记下勾选的", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Primary,
        };
        dialog.Resources["ContentDialogMaxWidth"] = 760.0;
        var saved = false;
        dialog.PrimaryButtonClick += async (_, e) =>
        {
            var deferral = e.GetDeferral();
            try
            {
                var chosen = rows.Where((_, i) => ticks[i].IsChecked == true).ToList();
                if (chosen.Count == 0) { message.Text = "至少勾选一笔。"; e.Cancel = true; return; }
                if (chosen.Any(r => !r.Income) && expenseCategory.SelectedItem is null) { message.Text = "还没选支出记为哪个收支项目。"; e.Cancel = true; return; }
                if (chosen.Any(r => r.Income) && incomeCategory.SelectedItem is null) { message.Text = "还没选收入记为哪个收支项目。"; e.Cancel = true; return; }
                var items = new JsonArray();
                foreach (var r in chosen)
                    items.Add(new JsonObject
                    {
                        ["kind"] = r.Income ? "income" : "expense",
                        ["category"] = ((string)(r.Income ? incomeCategory : expenseCategory).SelectedItem).Replace(" › ", "/"),
                        ["amount"] = r.Amount,
                        ["account"] = ((Option)account.SelectedItem).Value,
                        ["date"] = Periods.Day(r.Date),
                        ["note"] = r.Note,
                    });
                // All ticked rows go in one call, one batch to undo.
                await engine.Call("add_transactions", new JsonObject { ["items"] = items });
                saved = true;
            }
            catch (Exception ex) { message.Text = ex.Message; e.Cancel = true; }
            finally { deferral.Complete(); }
        };
        await dialog.ShowAsync();
        return saved;
    }

    /// <summary>A CSV as text: UTF-8 when it is, else GB18030, which bank and payment exports use.</summary>
    static string Decode(byte[] bytes)
    {
        try { return new UTF8Encoding(false, true).GetString(bytes); }
        catch (DecoderFallbackException)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            return Encoding.GetEncoding("GB18030").GetString(bytes);
        }
    }

    /// <summary>Each page is rendered at twice its size, so small print stays readable, and read as a picture.</summary>
    static async Task<string> ReadPdf(StorageFile file)
    {
        var pdf = await PdfDocument.LoadFromFileAsync(file);
        var text = new StringBuilder();
        for (uint i = 0; i < pdf.PageCount; i++)
        {
            using var page = pdf.GetPage(i);
            using var stream = new InMemoryRandomAccessStream();
            await page.RenderToStreamAsync(stream, new PdfPageRenderOptions { DestinationWidth = (uint)(page.Size.Width * 2) });
            text.AppendLine(await Recognize(stream));
        }
        return text.ToString();
    }

    /// <summary>
    /// The text of a picture, by the recogniser of the user's languages. A table's columns can come
    /// back as separate lines, so the words are put back into lines by their height on the page.
    /// </summary>
    static async Task<string> Recognize(IRandomAccessStream stream)
    {
        var ocr = OcrEngine.TryCreateFromUserProfileLanguages()
            ?? throw new InvalidOperationException("这台电脑没有可用于识别文字的语言。请在 Windows 设置 › 时间和语言 › 语言和区域 里添加中文（简体）的语言包。");
        stream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        // Larger pictures are scaled down to what the recogniser takes.
        var scale = Math.Min(1, (double)OcrEngine.MaxImageDimension / Math.Max(decoder.OrientedPixelWidth, decoder.OrientedPixelHeight));
        var transform = new BitmapTransform
        {
            ScaledWidth = (uint)(decoder.OrientedPixelWidth * scale), ScaledHeight = (uint)(decoder.OrientedPixelHeight * scale),
            InterpolationMode = BitmapInterpolationMode.Fant,
        };
        using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied,
            transform, ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage);
        var result = await ocr.RecognizeAsync(bitmap);
        var lines = new List<List<OcrWord>>();
        foreach (var w in result.Lines.SelectMany(l => l.Words).OrderBy(w => w.BoundingRect.Y + w.BoundingRect.Height / 2))
        {
            var first = lines.LastOrDefault()?[0].BoundingRect;
            if (first is { } f && Math.Abs(w.BoundingRect.Y + w.BoundingRect.Height / 2 - (f.Y + f.Height / 2)) < f.Height / 2)
                lines[^1].Add(w);
            else
                lines.Add([w]);
        }
        // Chinese comes back a character a word; characters closer than their height are one word.
        static bool Close(OcrWord a, OcrWord b) => Cjk(a.Text[^1]) && Cjk(b.Text[0])
            && b.BoundingRect.X - (a.BoundingRect.X + a.BoundingRect.Width) < a.BoundingRect.Height;
        static bool Cjk(char c) => c is >= '\u3000' and <= '\u9fff' or >= '\uff00' and <= '\uffef';
        var text = new StringBuilder();
        foreach (var line in lines)
        {
            var words = line.OrderBy(w => w.BoundingRect.X).ToList();
            for (var i = 0; i < words.Count; i++)
                text.Append(i == 0 || Close(words[i - 1], words[i]) ? "" : " ").Append(words[i].Text);
            text.Append('\n');
        }
        return text.ToString();
    }

    private record Option(string Title, string Value)
    {
        /// <summary>The account combo box displays Option through ToString.</summary>
        public override string ToString() => Title;
    }
}
