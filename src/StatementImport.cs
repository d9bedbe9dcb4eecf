/*
 * Builds the page that imports statement records from an outside file into one account, talking to
 * the engine in three steps: "statement_open" reads the file, "statement_rows" turns it into rows,
 * and "statement_import" writes the chosen rows. The page holds its state in locals that its
 * nested functions share: rows, the per-column role codes, the skipped count and a re-read
 * counter. After a file is opened, Reimport runs again whenever a column role or the target
 * account changes. Render rebuilds the list from rows, and the Import button sends each row's
 * index, include flag and category back to the engine.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.Storage.Pickers;
using WinRT.Interop;

namespace Zalvavio;

// 从别人家的账本搬一份流水过来：银行网银导出的 csv，微信和支付宝邮件里
// 收到的 zip 账单，或者照着模板填的 csv。挑哪些收留、给没有分类的记录配上
// 分类的动作全在这里，最后交给引擎按自己的去重规则落到账户里。
internal static class StatementImport
{
    /// <summary>
    /// Returns the finished layout. accountId only preselects a target account, and imported is
    /// awaited with the target account's code after a successful import.
    /// </summary>
    public static async Task<UIElement> Page(Engine engine, nint hwnd, string accountId,
        DataPages.StatusSetter status, Func<string, Task> imported)
    {
        var accounts = (await engine.Call("list_accounts"))?["accounts"]?.AsArray() ?? [];
        // Receivable and payable accounts are not offered as targets. Every other kind is,
        // including accounts with no kind.
        var sameBook = accounts.Where(a => Ui.Str(a!["kind"]) is not ("receivable" or "payable"))
            .Select(a => new Choice(Ui.Str(a!["name"]), Ui.Str(a!["id"]))).ToList();

        var categoryList = (await engine.Call("list_categories"))?["categories"]?.AsArray() ?? [];
        // A category is dropped only when it has "hidden" set to true; one with no such key is
        // kept.
        var categories = categoryList.Where(c => c!["hidden"]?.GetValue<bool>() != true).ToList()!;

        var open = new Button { Content = "选择文件…", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        var account = new ComboBox { ItemsSource = sameBook, MinWidth = 150, PlaceholderText = "导入到哪个账户" };
        // If accountId is not among the offered accounts, nothing is selected and import stays
        // disabled until the user picks one.
        account.SelectedItem = sameBook.FirstOrDefault(a => a.Code == accountId);
        var template = new HyperlinkButton { Content = "下载标准模板…" };
        var importButton = new Button { Content = "导入", IsEnabled = false, Style = (Style)Application.Current.Resources["AccentButtonStyle"] };

        var fileName = Ui.Secondary("支持银行导出的 csv / xlsx / xls，微信、支付宝邮件里的账单 zip，以及标准模板。", 12);
        fileName.TextWrapping = TextWrapping.Wrap;
        var mapping = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var source = Ui.Secondary("", 12);
        // 这句提示和下面的列角色选择器只有在真正从文件里读出东西以后才有话
        // 要说，一开始要是摆在那儿，就是拿一堆不知道在干什么的日期和金额选
        // 框把人吓退。
        var mappingArea = new StackPanel
        {
            Spacing = 6, Margin = new Thickness(28, 0, 28, 10), Visibility = Visibility.Collapsed,
        };
        mappingArea.Children.Add(source);
        // 列多的时候一排下拉框会长得没边，横向滚动条只在需要的时候出来
        mappingArea.Children.Add(new ScrollViewer
        {
            Content = mapping, HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Auto, VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollMode = ScrollMode.Disabled, Padding = new Thickness(0, 0, 0, 8),
        });

        // The codes here are the ones matched by the filter switch in Render.
        var show = new ComboBox
        {
            ItemsSource = new[] { new Choice("全部", "all"), new Choice("将导入的", "in"),
                new Choice("不导入的", "out"), new Choice("重复的", "dup") },
            SelectedIndex = 0, MinWidth = 110,
        };
        var includeAll = new Button { Content = "勾选所选" };
        var includeNone = new Button { Content = "取消勾选所选" };
        var setCategory = new DropDownButton { Content = "所选设为分类" };

        var actionBar = new StackPanel
        {
            Orientation = Orientation.Horizontal, Spacing = 8, Margin = new Thickness(28, 0, 28, 10),
            Visibility = Visibility.Collapsed,
        };
        foreach (UIElement b in new UIElement[] { show, includeAll, includeNone, setCategory })
            actionBar.Children.Add(b);
        var hint = Ui.Secondary("按住 Ctrl 或 Shift 可多选；分类只设给收支方向相符的记录。", 12);
        hint.VerticalAlignment = VerticalAlignment.Center;
        actionBar.Children.Add(hint);

        // Extended selection lets the bulk buttons and the category menu act on several rows at
        // once.
        var list = new ListView { SelectionMode = ListViewSelectionMode.Extended };
        var rows = new List<Row>();
        // Holds one role code per source column. It stays empty until a file is opened, and while
        // it is empty Reimport sends no request.
        var columnCodes = new JsonArray();
        var skipped = 0;
        // Generation counter that Reimport uses to drop replies to requests that have since been
        // superseded.
        var reads = 0;

        setCategory.Flyout = CategoryMenu(categories, (id, path) =>
        {
            // 只把分类落到收支方向与该分类相符的所选记录上
            var income = categories.FirstOrDefault(c => Ui.Str(c!["id"]) == id)?["kind"]?.GetValue<string>()
                == "income";
            foreach (var r in Selected().Where(r => (r.Amount >= 0) == income))
            {
                r.CategoryId = id;
                r.Category = path;
            }
            Render();
        });

        // Counts come from all rows, not only the rows the current filter shows.
        void UpdateSummary()
        {
            var count = rows.Count(r => r.Include);
            importButton.Content = count > 0 ? $"导入 {count} 条" : "导入";
            // Import needs at least one included row and a chosen account.
            importButton.IsEnabled = count > 0 && account.SelectedItem is Choice;
            status([("记录", rows.Count.ToString(CultureInfo.InvariantCulture), null),
                ("将导入", count.ToString(CultureInfo.InvariantCulture), Ui.Accent),
                ("重复", rows.Count(r => r.Duplicate).ToString(CultureInfo.InvariantCulture), null),
                ("无法识别而跳过", skipped.ToString(CultureInfo.InvariantCulture), null)]);
        }

        void Render()
        {
            var filter = (show.SelectedItem as Choice)?.Code ?? "all";
            // Clearing the items also drops the current selection, so each bulk action ends with
            // nothing selected.
            list.Items.Clear();
            foreach (var r in rows.Where(r => filter switch
            {
                "in" => r.Include, "out" => !r.Include, "dup" => r.Duplicate, _ => true,
            }))
            {
                var include = new CheckBox { IsChecked = r.Include, MinWidth = 0, Padding = new Thickness(0) };
                // Toggling a checkbox updates the row and the totals but does not re-render. A row
                // toggled under the "in" or "out" filter stays visible until the next Render.
                include.Checked += (_, _) => { r.Include = true; UpdateSummary(); };
                include.Unchecked += (_, _) => { r.Include = false; UpdateSummary(); };
                // Shows the assigned category path. Otherwise it shows the file's own category
                // name in full-width parentheses, and otherwise the uncategorized label.
                var category = r.Category.Length > 0 ? r.Category
                    : r.SourceCategory.Length > 0 ? $"（{r.SourceCategory}）"
                    : "未分类";
                var grid = Ui.Row(Columns, include,
                    DataPages.Cell(r.Date),
                    DataPages.Cell(r.Amount.ToString("#,##0.00", CultureInfo.InvariantCulture), r.Amount < 0 ? Ui.Red : Ui.Green, true),
                    DataPages.Cell(r.Counterparty), DataPages.Cell(r.Note, Ui.Muted),
                    DataPages.Cell(category, r.CategoryId is null ? Ui.Muted : null),
                    DataPages.Cell(r.Duplicate ? "重复" : r.Neutral ? "不计收支" : "", Ui.Orange));
                grid.MinHeight = Ui.Warm ? 40 : 34;
                // Selected() reads the row back from this Tag.
                grid.Tag = r;
                // Striping follows position in the filtered list, not the row's engine index.
                DataPages.Stripe(grid, list.Items.Count);
                list.Items.Add(grid);
            }
            UpdateSummary();
        }

        IEnumerable<Row> Selected() => list.SelectedItems.OfType<FrameworkElement>().Select(e => (Row)e.Tag!);

        includeAll.Click += (_, _) => { foreach (var r in Selected()) r.Include = true; Render(); };
        includeNone.Click += (_, _) => { foreach (var r in Selected()) r.Include = false; Render(); };
        show.SelectionChanged += (_, _) => Render();

        // 换账户要重新比对去重，换列角色整张表的字段都会变，两件事共用同一次重新读取
        async Task Reimport()
        {
            // Rows are cleared before the request. If the request throws, the list stays empty
            // instead of showing rows for the old account or columns. Only the latest re-read's
            // reply is kept.
            var read = ++reads;
            rows.Clear();
            skipped = 0;
            // With no account or no column roles there is nothing to ask for, so the emptied list
            // is shown and the method stops.
            if (account.SelectedItem is not Choice target || columnCodes.Count == 0) { Render(); return; }
            // The emptied list is shown first, so import stays off while the engine is asked.
            Render();
            // The roles are cloned because a JsonNode can have only one parent, and columnCodes is
            // reused for every request.
            var result = await engine.Request("statement_rows", new JsonObject
            {
                ["account"] = target.Code, ["columns"] = columnCodes.DeepClone(),
            });
            // Example: two quick role changes raise reads to 1 and then 2. When the reply for 1
            // arrives, reads is 2, so that reply is discarded.
            if (read != reads) return;
            // The hint depends only on the engine's "usable" flag. A missing or false flag asks
            // the user to assign the columns.
            source.Text = result is { } found && found["usable"]?.GetValue<bool>() == true
                ? $"识别为：{Ui.Str(found["source"])}。下面每列的含义可以改；至少要有日期和金额。" : "还没认出日期和金额列，请在下面为各列选好含义。";
            skipped = (int)Ui.Num(result?["skipped"]);
            // Each field is copied as the engine sent it. A missing category_id stays null, and
            // missing flags default to false.
            foreach (var r in result?["rows"]?.AsArray() ?? [])
                rows.Add(new Row
                {
                    Index = (int)Ui.Num(r!["index"]), Date = Ui.Str(r["date"]), Amount = Ui.Num(r["amount"]),
                    Counterparty = Ui.Str(r["counterparty"]), Note = Ui.Str(r["note"]),
                    SourceCategory = Ui.Str(r["category_name"]), CategoryId = r["category_id"] is { } c ? Ui.Str(c) : null,
                    Category = r["category"] is { } p ? Ui.Str(p) : "",
                    Include = r["include"]?.GetValue<bool>() ?? false, Duplicate = r["duplicate"]?.GetValue<bool>() ?? false,
                    Neutral = r["neutral"]?.GetValue<bool>() ?? false,
                });
            // The filter and bulk buttons appear only when the reply has rows.
            actionBar.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
            Render();
        }

        // Runs from a Click handler, so it is async void. Every failure after the file picker is
        // caught below and shown in a dialog.
        async void Load()
        {
            var pick = new FileOpenPicker();
            InitializeWithWindow.Initialize(pick, hwnd);
            foreach (var type in new[] { ".csv", ".xlsx", ".xls", ".zip", ".txt" })
                pick.FileTypeFilter.Add(type);
            var file = await pick.PickSingleFileAsync();
            if (file is null) return;
            try
            {
                var opened = await engine.Request("statement_open", new JsonObject { ["path"] = file.Path });
                // An archive needs an entry and maybe a password first. If that dialog is
                // cancelled, opened becomes null and the page keeps its previous file.
                if (opened?["archive"] is { } archive)
                    opened = await OpenArchive(engine, list.XamlRoot, file.Path, archive);
                if (opened is null) return;
                fileName.Text = Ui.Str(opened["name"]);
                var choices = (opened["choices"]?.AsArray() ?? []).Select(
                    c => new Choice(Ui.Str(c!["title"]), Ui.Str(c["code"]))).ToList();
                var header = opened["header"]?.AsArray() ?? [];
                // Cloned out of the reply so the array has no parent of its own and can be edited
                // in place by the role selectors.
                columnCodes = (JsonArray)opened["columns"]!.DeepClone();
                mapping.Children.Clear();
                for (var i = 0; i < columnCodes.Count; i++)
                {
                    // Copied so each handler keeps its own column position rather than the loop's
                    // final value.
                    var index = i;
                    // Falls back to a 1-based label when the header cell is missing or empty. For
                    // example, the first column becomes 第 1 列.
                    var title = Ui.Secondary(i < header.Count && Ui.Str(header[i]).Length > 0
                        ? Ui.Str(header[i]) : $"第 {i + 1} 列", 12);
                    title.MaxWidth = 120;
                    var role = new ComboBox { ItemsSource = choices, Width = 124 };
                    // Preselects the engine's guess. If the code matches no choice, the box starts
                    // empty.
                    role.SelectedItem = choices.FirstOrDefault(c => c.Code == Ui.Str(columnCodes[index]));
                    role.SelectionChanged += async (_, _) =>
                    {
                        // A cleared box is sent as "ignore".
                        columnCodes[index] = (role.SelectedItem as Choice)?.Code ?? "ignore";
                        try { await Reimport(); }
                        catch (Exception failure) { await MasterData.Fail(list.XamlRoot, failure); }
                    };
                    var group = new StackPanel { Spacing = 4 };
                    group.Children.Add(title);
                    group.Children.Add(role);
                    mapping.Children.Add(group);
                }
                // Shown only now, after the file opened without error.
                mappingArea.Visibility = Visibility.Visible;
                await Reimport();
            }
            catch (Exception e) { await MasterData.Fail(list.XamlRoot, e); }
        }

        // Changing the account re-reads the rows so duplicates are checked against the new
        // account.
        account.SelectionChanged += async (_, _) =>
        {
            try { await Reimport(); }
            catch (Exception e) { await MasterData.Fail(list.XamlRoot, e); }
        };
        template.Click += async (_, _) =>
        {
            var pick = new FileSavePicker { SuggestedFileName = "流水导入模板" };
            InitializeWithWindow.Initialize(pick, hwnd);
            pick.FileTypeChoices.Add("CSV 文件", [".csv"]);
            var file = await pick.PickSaveFileAsync();
            if (file is null) return;
            try
            {
                var data = await engine.Request("statement_template");
                // Turns LF line breaks from the engine into CRLF.
                var csv = Ui.Str(data?["csv"]).Replace("\n", "\r\n");
                // UTF8Encoding(true) writes a byte order mark at the start of the file.
                await File.WriteAllTextAsync(file.Path, csv, new System.Text.UTF8Encoding(true));
            }
            catch (Exception e) { await MasterData.Fail(list.XamlRoot, e); }
        };

        open.Click += (_, _) => Load();

        importButton.Click += async (_, _) =>
        {
            if (account.SelectedItem is not Choice target) return;
            try
            {
                // Every row is sent, excluded ones too, keyed by the engine's index and carrying
                // its include flag and chosen category.
                var selections = new JsonArray(rows.Select(r => (JsonNode)new JsonObject
                {
                    ["index"] = r.Index, ["include"] = r.Include, ["category_id"] = r.CategoryId,
                }).ToArray());
                var done = await engine.Request("statement_import", new JsonObject
                {
                    ["account"] = target.Code, ["rows"] = selections,
                });
                // "known" counts rows the engine skipped because they had been imported before.
                // The sentence about them appears only when it is above zero.
                var known = (int)Ui.Num(done?["known"]);
                var text = $"已导入 {Ui.Num(done?["imported"]):0} 条流水到「{Ui.Str(done?["account"])}」。"
                           + (known > 0 ? $"另有 {known} 条之前已经导入过，已跳过。" : "");
                await new Dialog { XamlRoot = list.XamlRoot, Title = "导入完成", Content = text,
                    CloseButtonText = "查看账户" }.ShowAsync();
                // Runs after the dialog is closed, passing the account that was imported into.
                await imported(target.Code);
            }
            catch (Exception e) { await MasterData.Fail(list.XamlRoot, e); }
        };

        // Fills the status bar with zero counts before any file is read.
        UpdateSummary();
        var bar = new StackPanel { Spacing = 4 };
        bar.Children.Add(Ui.Text("导入银行 / 微信 / 支付宝流水", Ui.TitleSize, true));
        bar.Children.Add(fileName);
        var choose = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        var to = Ui.Text("导入到", 14);
        to.VerticalAlignment = VerticalAlignment.Center;
        choose.Children.Add(to);
        choose.Children.Add(account);
        var content = new StackPanel();
        content.Children.Add(DataPages.TwoLines(bar, [open, choose, importButton, template]));
        content.Children.Add(mappingArea);
        content.Children.Add(actionBar);
        return DataPages.Layout(content, DataPages.Header(Columns, "导入", "日期", ">金额", "交易对方",
            "摘要", "分类", "说明"), list, 760);
    }

    /// <summary>
    /// Builds an expense group and an income group. Top-level categories are those whose path has
    /// no " › " separator. A top-level category with descendants becomes a submenu: its own entry,
    /// a separator, then every category whose path starts with its path plus " › ", listed by name.
    /// For example, "A" with "A › B" and "A › B › C" gets a submenu containing A, B and C.
    /// </summary>
    private static MenuFlyout CategoryMenu(IEnumerable<JsonNode?> categories, Action<string, string> pick)
    {
        var menu = new MenuFlyout();
        foreach (var (kind, title) in new[] { ("expense", "支出分类"), ("income", "收入分类") })
        {
            var group = new MenuFlyoutSubItem { Text = title };
            var all = categories.Where(c => Ui.Str(c!["kind"]) == kind).ToList()!;
            foreach (var c in all.Where(c => !Ui.Str(c!["path"]).Contains(" › ")))
            {
                var path = Ui.Str(c!["path"]);
                var children = all.Where(c => Ui.Str(c!["path"]).StartsWith($"{path} › ", StringComparison.Ordinal))
                    .ToList()!;
                if (children.Count == 0) { group.Items.Add(Item(c, path)); continue; }
                var submenu = new MenuFlyoutSubItem { Text = path };
                submenu.Items.Add(Item(c, path));
                submenu.Items.Add(new MenuFlyoutSeparator());
                foreach (var child in children) submenu.Items.Add(Item(child, Ui.Str(child!["name"])));
                group.Items.Add(submenu);
            }
            menu.Items.Add(group);
        }
        return menu;

        // Clicking passes the category id and its full path, which the caller stores on the row
        // for display.
        MenuFlyoutItem Item(JsonNode? c, string text)
        {
            var item = new MenuFlyoutItem { Text = text };
            item.Click += (_, _) => pick(Ui.Str(c!["id"]), Ui.Str(c!["path"]));
            return item;
        }
    }

    /// <summary>
    /// Per-record state. Index is the engine's own row number and is what the import request sends
    /// back, so it stays separate from the row's position in the list.
    /// </summary>
    private sealed class Row
    {
        public int Index;
        public decimal Amount;
        public string? CategoryId;
        public bool Include, Duplicate, Neutral;
        public string Date = "", Counterparty = "", Note = "", Category = "", SourceCategory = "";
    }

    /// <summary>
    /// ToString returns Title so combo boxes display the title, while Code is what gets sent to the
    /// engine.
    /// </summary>
    private record Choice(string Title, string Code)
    {
        public override string ToString() => Title;
    }

    /// <summary>
    /// Seven widths, one for the checkbox and one for each of the six cells built in Render, in the
    /// same order as the header.
    /// </summary>
    private static readonly Microsoft.UI.Xaml.GridLength[] Columns =
    [Ui.Px(40), Ui.Px(92), Ui.Px(104), Ui.Star(1.2), Ui.Star(1), Ui.Px(150), Ui.Px(76)];

    // 邮件里寄过来的账单 zip 常常带密码：读的时候由用户临场把密码填上交给
    // 引擎去解压；密码答错了就留在对话框里让人重填，别把整次导入清空。
    private static async Task<JsonNode?> OpenArchive(Engine engine, XamlRoot root, string path, JsonNode archive)
    {
        var entries = (archive["entries"]?.AsArray() ?? []).ToList()!;
        var file = new ComboBox
        {
            Header = "账单文件", Width = 360,
            ItemsSource = entries.Select(e => Ui.Str(e!["name"])).ToList(), SelectedIndex = 0,
        };
        var password = new PasswordBox { Header = "解压密码", Width = 360 };
        var hint = Ui.Secondary("微信账单的密码在“微信支付”公众号的消息里，支付宝账单的密码在支付宝 App 的消息里"
            + "（通常是 6 位数字）。", 12);
        hint.TextWrapping = TextWrapping.Wrap;
        var error = Ui.Text("", 13, false, Ui.Solid(Ui.Red));
        error.TextWrapping = TextWrapping.Wrap;
        var body = new StackPanel { Spacing = 12, Width = 360 };
        // The entry picker is shown only when the archive holds more than one file. A single entry
        // stays selected at index 0.
        if (entries.Count > 1) body.Children.Add(file);
        body.Children.Add(password);
        body.Children.Add(hint);
        body.Children.Add(error);

        // An index that matches no entry counts as not encrypted.
        bool Encrypted() => entries.ElementAtOrDefault(file.SelectedIndex)?["encrypted"]?.GetValue<bool>() == true;
        void Refresh()
        {
            // Both the password box and its hint are hidden when the chosen entry needs no
            // password.
            password.Visibility = hint.Visibility = Encrypted() ? Visibility.Visible : Visibility.Collapsed;
        }
        file.SelectionChanged += (_, _) => Refresh();
        Refresh();

        var dialog = new Dialog
        {
            XamlRoot = root, Title = Ui.Str(archive["name"]), Content = body,
            PrimaryButtonText = "读取", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Primary,
        };
        JsonNode? opened = null;
        // The deferral keeps the dialog open while the engine reads the archive. On failure, the
        // message is shown, the hint is hidden and e.Cancel keeps the dialog open so the password
        // can be entered again.
        dialog.PrimaryButtonClick += async (_, e) =>
        {
            var deferral = e.GetDeferral();
            try
            {
                var entry = entries.ElementAtOrDefault(file.SelectedIndex);
                opened = await engine.Request("statement_open", new JsonObject
                {
                    ["path"] = path, ["entry"] = entry is null ? 0 : (int)Ui.Num(entry["index"]),
                    ["password"] = password.Password,
                });
            }
            catch (Exception failure) { error.Text = failure.Message; hint.Visibility = Visibility.Collapsed; e.Cancel = true; }
            finally { deferral.Complete(); }
        };
        // Returns the opened result only when the primary button closed the dialog, which happens
        // only after a read succeeded. Cancelling returns null.
        return await dialog.ShowAsync() == ContentDialogResult.Primary ? opened : null;
    }
}
