/*
 * Builds the page for importing a broker trade statement. The user picks a file, and the backend
 * (broker_open) reads it and proposes a role for each column, which the user can correct. Each
 * change to a column role or to the account asks the backend again (broker_rows) and lists the
 * parsed rows with checkboxes. Import sends broker_import with the indices of unchecked rows, then
 * resets the page and awaits done. The nested functions and handlers share captured locals: rows,
 * columnCodes, opened, limit, skipped and loads.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Zalvavio;

/// <summary>把券商软件导出的交割单导进来。先读文件、再由你确认每一列的含义，最后才真正写入。</summary>
internal static class BrokerImport
{
    /// <summary>
    /// Number of rows added to the list per step. The "more" link raises limit by this much, and
    /// rows past the limit are still imported because only excluded indices are sent.
    /// </summary>
    private const int PageSize = 300;
    /// <summary>
    /// Action text the backend gives rows it could not classify. Rows with this action are marked
    /// Unknown, and the same text is reused as a status label and as the row's state cell.
    /// </summary>
    private const string UnknownAction = "未识别";

    /// <summary>
    /// Returns the scrolling page. setStatus receives label, count and optional colour triples on
    /// every UpdateStatus, and done is awaited only after a successful import and its dialog.
    /// </summary>
    public static async Task<UIElement> Page(Engine engine, IntPtr window,
        Action<IReadOnlyList<(string, string, Windows.UI.Color?)>> setStatus, Func<Task> done)
    {
        var reply = await engine.Call("list_accounts")!;
        // If the reply or its accounts array is missing, both pickers end up empty; after a file
        // is opened, the page then asks the user to create an account.
        var all = reply?["accounts"]?.AsArray()?.ToList() ?? [];
        // Filters accounts by their kind string and maps each to a Choice of name and id; the
        // combo boxes display the name through Choice.ToString.
        List<Choice> Pick(params string[] kinds) =>
            all.Where(a => kinds.Contains(Ui.Str(a!["kind"]))).Select(a => new Choice(Ui.Str(a!["name"]), Ui.Str(a!["id"]))).ToList();
        var accounts = Pick("securities", "fund");
        var banks = Pick("debitCard", "cash", "stored");
        // The entry with an empty code at index 0 means no bank card, and import sends
        // bank_account only when the code is non-empty.
        banks.Insert(0, new("（不选）", ""));

        var pick  = new Button { Content = "选择文件…", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        var account = new ComboBox { ItemsSource = accounts, MinWidth = 140, PlaceholderText = "选择证券账户" };
        // Preselects the first securities or fund account. With none, SelectedItem stays null, so
        // Load lists nothing and import stays disabled.
        account.SelectedItem = accounts.FirstOrDefault();
        var bank = new ComboBox { ItemsSource = banks, MinWidth = 120, SelectedIndex = 0 };

        var bookingItem = TradeDialog.GainBookings.Select(b => b.Item2).ToList();
        var booking = new ComboBox { ItemsSource = bookingItem, MinWidth = 120, SelectedIndex = Settings.ImportGainToCost != false ? 1 : 0 };
        ToolTipService.SetToolTip(booking, "投资收益：盈亏单独算作交易盈亏或分红。摊薄成本：卖出所得或分红直接冲减持仓成本，清仓时才体现盈亏。");
        booking.SelectionChanged += (_, _) => Settings.ImportGainToCost = booking.SelectedIndex == 1;

        var importButton = new Button { Content = "导入", IsEnabled = false, Style = (Style)Application.Current.Resources["AccentButtonStyle"] };

        var note      = Ui.Secondary("从券商软件导出交割单（或对账单）为 .csv / .xlsx / .xls 网页格式。会识别买入、卖出、分红、红股、银证转账和税费扣款，自动新建证券并跳过已导入的记录。", 12);
        note.TextWrapping = TextWrapping.Wrap;
        var fileName  = Ui.Secondary("未选择文件", 13);
        fileName.VerticalAlignment = VerticalAlignment.Center;
        fileName.MaxWidth = 220;
        var error = Ui.Text("", 13, color: Ui.Solid(Ui.Red));
        error.TextWrapping = TextWrapping.Wrap;
        error.Visibility = Visibility.Collapsed;
        var emptyHint = Ui.Secondary("同花顺、通达信、东方财富等软件里的“交割单 / 历史成交 / 资金流水”都可以导出。", 12);
        emptyHint.TextWrapping = TextWrapping.Wrap;
        var mappingNote = Ui.Secondary("", 12);
        mappingNote.TextWrapping = TextWrapping.Wrap;
        var mapping = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var mappingArea = new StackPanel { Spacing = 6, Visibility = Visibility.Collapsed };
        mappingArea.Children.Add(mappingNote);
        mappingArea.Children.Add(new ScrollViewer { Content = mapping, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto, HorizontalScrollMode = ScrollMode.Auto,
                                                    VerticalScrollBarVisibility = ScrollBarVisibility.Disabled, VerticalScrollMode = ScrollMode.Disabled, Padding = new(0, 0, 0, 8) });
        var summary = Ui.Secondary("", 12);
        summary.TextWrapping = TextWrapping.Wrap;
        summary.Visibility = Visibility.Collapsed;
        var more  = new HyperlinkButton { Visibility = Visibility.Collapsed, Padding = new(0) };
        var list  = new ListView { SelectionMode = ListViewSelectionMode.None };

        // rows holds every parsed row, not just the listed ones. columnCodes holds one role code
        // per file column, in file order. loads numbers each reload so that a late reply can be
        // recognised.
        var rows             = new List<Row>();
        JsonArray columnCodes = new();
        bool opened          = false;
        int limit            = PageSize;
        int skipped          = 0;
        int loads            = 0;

        void ShowError(string text)
        {
            error.Text = text;
            error.Visibility = text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        }

        // Recomputes everything from rows on each call. Import is enabled only when at least one
        // row is included and an account is chosen. For example, 650 rows with limit 300 add a
        // note that only the first 300 are listed.
        void UpdateStatus()
        {
            var included = rows.Where(r => r.Include).ToList();
            importButton.Content = included.Count > 0 ? $"导入 {included.Count} 条" : "导入";
            importButton.IsEnabled = included.Count > 0 && account.SelectedItem is Choice;
            var kinds = string.Join("　", included.GroupBy(r => r.Action).Select(g => $"{g.Key} {g.Count()}"));
            summary.Text = $"共 {rows.Count} 条，将导入 {included.Count} 条"
                + (kinds.Length > 0 ? "　" + kinds : "")
                + (rows.Count > limit ? $"。下面只列出前 {limit} 条，其余的照样会导入。" : "");
            summary.Visibility = opened && rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            setStatus([
                ("记录", Invariant(rows.Count), null),
                ("将导入", Invariant(included.Count), Ui.Accent),
                ("已导入过", Invariant(rows.Count(r => r.Duplicate)), Ui.Orange),
                (UnknownAction, Invariant(rows.Count(r => r.Unknown)), null),
                ("跳过", Invariant(skipped), null),
            ]);
        }

        // Rebuilds the list from scratch up to limit. The checkbox handlers change Row.Include in
        // place and refresh only the counts. Duplicate and unknown rows get disabled boxes and
        // start unchecked.
        void ShowRows()
        {
            list.Items.Clear();
            foreach (var r in rows.Take(limit))
            {
                var box = new CheckBox { IsChecked = r.Include, IsEnabled = !r.Duplicate && !r.Unknown, MinWidth = 0, Padding = new(0) };
                box.Checked += (_, _) => { r.Include = true;  UpdateStatus(); };
                box.Unchecked += (_, _) => { r.Include = false; UpdateStatus(); };
                var muted = r.Duplicate || r.Unknown ? Ui.Muted : (Windows.UI.Color?)null;
                // A muted colour overrides everything else. Otherwise a negative Net is red, zero
                // or positive is green, and a missing Net has no colour.
                var color = muted ?? (r.Net is { } net ? (net < 0 ? Ui.Red : Ui.Green) : null);
                // Appends the file's own action text in parentheses when it is present and differs
                // from the recognised action.
                var action = r.ActionText.Length > 0 && r.ActionText != r.Action ? r.Action + "（" + r.ActionText + "）" : r.Action;
                var grid = Ui.Row(Columns, box,
                    DataPages.Cell(r.Date, muted),
                    DataPages.Cell(action, muted),
                    DataPages.Cell((r.Name + " " + r.Code).Trim(), muted),
                    DataPages.Cell(r.Quantity == 0 ? "—" : r.Quantity.ToString("#,##0.####", CultureInfo.InvariantCulture), muted, right: true),
                    DataPages.Cell(r.Price == 0 ? "—" : r.Price.ToString("0.####", CultureInfo.InvariantCulture), muted, right: true),
                    DataPages.Cell(r.Turnover == 0 ? "—" : Money(r.Turnover), muted, right: true),
                    DataPages.Cell(r.Fee == 0 ? "—" : Money(r.Fee), muted ?? Ui.Muted, right: true),
                    DataPages.Cell(r.Net is { } amt ? Money(amt) : "—", color, right: true),
                    DataPages.Cell(r.Duplicate ? "已导入" : r.Unknown ? UnknownAction : "", r.Duplicate ? Ui.Orange : Ui.Muted));
                grid.MinHeight = Ui.Warm ? 40 : 34;
                DataPages.Stripe(grid, list.Items.Count);
                list.Items.Add(grid);
            }
            // Example: with 650 rows and limit 300, left is 350 and the link offers 300. After one
            // click limit is 600 and it offers 50. At 900, left is negative and the link hides.
            var left = rows.Count - limit;
            more.Content = $"再显示 {Math.Min(PageSize, Math.Max(left, 0))} 条";
            more.Visibility = left > 0 ? Visibility.Visible : Visibility.Collapsed;
            UpdateStatus();
        }

        more.Click += (_, _) => { limit += PageSize; ShowRows(); };

        // 改了对应账户、改了列的含义，都要重新识别一遍。
        async Task Load()
        {
            // Any reload resets the paging and the skipped count before the backend is asked
            // again. Only the latest reload's reply is listed.
            var load = ++loads;
            rows.Clear();
            skipped = 0;
            limit = PageSize;
            // With no file opened or no account chosen, the list is left empty and the backend is
            // not called.
            if (!opened || account.SelectedItem is not Choice chosen) { ShowRows(); return; }
            // At least one column must carry the "date" role before the backend is asked for rows.
            if (!columnCodes.Any(c => Ui.Str(c) == "date"))
            {
                ShowError("没有认出交易。看看下面每一列的含义对不对，至少要有成交日期。");
                ShowRows();
                return;
            }
            // The array is cloned because a JsonNode can have only one parent, and columnCodes
            // must stay editable by the column pickers after the request object takes ownership.
            // The emptied list is shown first, so import stays off while the backend is asked.
            ShowRows();
            var reply   = await engine.Request("broker_rows", new JsonObject { ["account"] = chosen.Code, ["columns"] = columnCodes.DeepClone() });
            if (load != loads) return;
            // skipped is the count the backend reports for lines it did not turn into rows; it
            // appears only in the status bar.
            skipped = (int)Ui.Num(reply?["skipped"]);
            foreach (var row in reply?["rows"]?.AsArray() ?? [])
            {
                // A missing duplicate flag counts as not yet imported.
                var duplicate = row!["duplicate"]?.GetValue<bool>() ?? false;
                var unknown   = Ui.Str(row["action"]) == UnknownAction;
                rows.Add(new()
                {
                    Index = (int)Ui.Num(row["index"]), Date = Ui.Str(row["date"]), Code = Ui.Str(row["code"]), Name = Ui.Str(row["name"]),
                    Action = Ui.Str(row["action"]), ActionText = Ui.Str(row["action_text"]),
                    Quantity = Ui.Num(row["quantity"]), Price = Ui.Num(row["price"]), Turnover = Ui.Num(row["turnover"]), Fee = Ui.Num(row["fee"]),
                    Net = row["net"] is { } net ? Ui.Num(net) : null,
                    Duplicate = duplicate, Unknown = unknown, Include = !duplicate && !unknown,
                });
            }
            ShowError(rows.Count == 0 ? "没有认出交易。看看下面每一列的含义对不对，至少要有成交日期。" : "");
            ShowRows();
        }

        // Used by the handlers that reload. On failure it empties rows, which also disables
        // import, and then reports the exception.
        async Task Reopen() { try { await Load(); } catch (Exception ex) { rows.Clear(); ShowRows(); await MasterData.Fail(list.XamlRoot, ex); } }

        // Takes the broker_open reply. The column codes are cloned so that later picker edits do
        // not change the reply. One picker is built per column code; if the header is shorter or a
        // name is blank, the fallback label numbers columns from 1.
        void AcceptColumns(JsonNode reply)
        {
            var choices = reply["choices"]?.AsArray()?.Select(c => new Choice(Ui.Str(c!["title"]), Ui.Str(c!["code"]))).ToList() ?? [];
            var header  = reply["header"]?.AsArray() ?? new JsonArray();
            columnCodes = reply["columns"] as JsonArray is { } raw ? (JsonArray)raw.DeepClone() : new JsonArray();
            var found   = reply["detected"]?.GetValue<bool>() ?? false;
            mappingNote.Text = found ? "每一列的含义（已自动识别，不对可以改）" : "没能自动识别列，请在下方为每一列指定含义。";
            mappingNote.Foreground = found ? Ui.Res("TextFillColorSecondaryBrush") : Ui.Solid(Ui.Red);

            mapping.Children.Clear();
            for (var i = 0; i < columnCodes.Count; i++)
            {
                // Copied so that each picker's handler writes to its own column rather than to the
                // final loop value.
                var index = i;
                var name  = Ui.Secondary(index < header.Count && Ui.Str(header[index]).Length > 0 ? Ui.Str(header[index]) : $"第 {index + 1} 列", 12);
                name.MaxWidth = 124;
                var role  = new ComboBox { ItemsSource = choices, Width = 124 };
                role.SelectedItem = choices.FirstOrDefault(c => c.Code == Ui.Str(columnCodes[index]));
                // Clearing a picker stores "ignore" for that column, and every role change reloads
                // the rows.
                role.SelectionChanged += async (_, _) => { columnCodes[index] = (role.SelectedItem as Choice)?.Code ?? "ignore"; await Reopen(); };
                var panel = new StackPanel { Spacing = 4 };
                panel.Children.Add(name);
                panel.Children.Add(role);
                mapping.Children.Add(panel);
            }
            mappingArea.Visibility = Visibility.Visible;
        }

        pick.Click += async (_, _) =>
        {
            try
            {
                var picker = new Windows.Storage.Pickers.FileOpenPicker();
                WinRT.Interop.InitializeWithWindow.Initialize(picker, window);
                foreach (var ext in new[] { ".csv", ".xlsx", ".xls", ".txt", ".tsv" })
                    picker.FileTypeFilter.Add(ext);
                var file = await picker.PickSingleFileAsync();
                if (file is null) return;
                // A null reply leaves the earlier file, columns and rows as they were.
                var reply = await engine.Request("broker_open", new JsonObject { ["path"] = file.Path });
                if (reply is null) return;
                opened = true;
                fileName.Text = Ui.Str(reply["name"]);
                emptyHint.Visibility = Visibility.Collapsed;
                ShowError("");
                AcceptColumns(reply);
                await Load();
                // Runs after Load because, with no account, Load returns without clearing the
                // error, so this message stays visible.
                if (accounts.Count == 0) ShowError("还没有证券账户或基金账户，请先在账户中心新建一个。");
            }
            catch (Exception ex) { await MasterData.Fail(list.XamlRoot, ex); }
        };

        account.SelectionChanged += async (_, _) => await Reopen();

        importButton.Click += async (_, _) =>
        {
            try
            {
                if (account.SelectedItem is not Choice chosen) return;
                // Stays off while the request runs. The catch path turns it back on through
                // UpdateStatus when rows are still included.
                importButton.IsEnabled = false;
                var exclude = new JsonArray();
                // Excludes by the backend's row Index, so rows beyond the listed limit remain
                // included unless unchecked.
                foreach (var row in rows.Where(x => !x.Include)) exclude.Add(row.Index);
                var args = new JsonObject { ["account"] = chosen.Code, ["exclude"] = exclude };
                if ((bank.SelectedItem as Choice) is { Code: var bankCode } && bankCode.Length > 0) args["bank_account"] = bankCode;
                args["gain_to_cost"] = booking.SelectedIndex == 1;
                var result = await engine.Request("broker_import", args);
                var count  = (string key) => (int)Ui.Num(result?[key]);
                var text   = Ui.Secondary($"已导入 {count("trades")} 笔交易、{count("transactions")} 笔资金变动"
                    + (count("securities") > 0 ? $"，新增 {count("securities")} 只证券" : "")
                    + (count("skipped_margin") > 0 ? $"。有 {count("skipped_margin")} 行两融交易没导入：先在这个账户页的「两融/期货」里开通融资融券，再导入一次。" : "。"), 14);
                text.TextWrapping = TextWrapping.Wrap;
                // The page is emptied before the dialog opens, so after closing it the user sees a
                // blank import page and done is then awaited.
                opened = false;
                rows.Clear();
                columnCodes = new JsonArray();
                fileName.Text = "未选择文件";
                mappingArea.Visibility = Visibility.Collapsed;
                emptyHint.Visibility = Visibility.Visible;
                ShowRows();
                await new Dialog { XamlRoot = list.XamlRoot, Title = "导入完成", Content = text, CloseButtonText = "查看投资" }.ShowAsync();
                await done();
            }
            catch (Exception ex)
            {
                UpdateStatus();
                await MasterData.Fail(list.XamlRoot, ex);
            }
        };

        UpdateStatus();

        var head = new StackPanel { Spacing = 4 };
        head.Children.Add(Ui.Text("导入股票交割单", Ui.TitleSize, bold: true));
        head.Children.Add(note);

        var form = Ui.Form(out var add, 132);
        add("证券账户", account);
        add("银证转账对应银行卡", bank);
        add("卖出和红利盈亏记为", booking);
        form.HorizontalAlignment = HorizontalAlignment.Left;

        var stack = new StackPanel { Spacing = 6, Margin = new(28, 0, 28, 10) };
        foreach (var e in new UIElement[] { form, error, emptyHint, mappingArea, summary, more })
            stack.Children.Add(e);

        var top = new StackPanel();
        top.Children.Add(DataPages.TwoLines(head, [pick, importButton, fileName]));
        top.Children.Add(stack);

        var page    = DataPages.Layout(top, DataPages.Header(Columns, "导入", "日期", "业务", "证券", ">数量", ">价格", ">成交额", ">费用", ">发生金额", "状态"), list, 900);
        var scroll  = new ScrollViewer
        {
            Content = page,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollMode = ScrollMode.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Disabled,
        };
        // Keeps the page at least as tall as the viewport, or the top section plus 280 pixels so
        // the list keeps room. It does nothing before layout, while ActualHeight is still 0.
        void Fit()
        {
            if (scroll.ActualHeight <= 0) return;
            page.Height = Math.Max(scroll.ActualHeight, top.ActualHeight + 280);
        }
        scroll.SizeChanged += (_, _) => Fit();
        top.SizeChanged += (_, _) => Fit();
        return scroll;
    }

    /// <summary>
    /// Ten widths: the checkbox, then the nine cells built in ShowRows, matching the ten header
    /// titles. The security column takes the leftover width.
    /// </summary>
    static readonly GridLength[] Columns = [
        Ui.Px(40), Ui.Px(92), Ui.Px(140), Ui.Star(1), Ui.Px(84), Ui.Px(80), Ui.Px(104), Ui.Px(76), Ui.Px(104), Ui.Px(60),
    ];

    static string Invariant(int n) => n.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Two decimals with group separators, regardless of the system culture; for example 12345.6
    /// becomes "12,345.60".
    /// </summary>
    static string Money(decimal v) => v.ToString("#,##0.00", CultureInfo.InvariantCulture);

    /// <summary>
    /// Title is what a ComboBox shows through ToString; Code is the id or role code sent to the
    /// backend.
    /// </summary>
    private record Choice(string Title, string Code)
    {
        public override string ToString() => Title;
    }

    /// <summary>
    /// One parsed statement line. Index is the backend's row number used in the exclude list, and
    /// Include is the only field the checkboxes change.
    /// </summary>
    private sealed class Row
    {
        public int    Index;
        public string Date = "", Code = "", Name = "", Action = "";
        public string ActionText = "";
        public decimal Quantity, Price, Turnover, Fee;
        public decimal? Net;
        public bool Include, Duplicate, Unknown;
    }
}
