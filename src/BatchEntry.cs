/*
 * Builds and shows a modal dialog for entering several income and expense transactions at once,
 * and returns whether they were saved. Show first loads the visible accounts and categories from
 * the engine. Each row is a tuple of controls that is kept in the shared rows list and mirrored in
 * the lines panel. Recalc, Rows and the save handler all read that list in order. The template
 * flyout reloads saved templates each time it opens and can replace every row from one. The
 * primary button checks the rows and sends them in one add_transactions call, and any error keeps
 * the dialog open.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Zalvavio;

/// <summary>
/// 表格批量记账：一次录入多行收支，也可以把表格存成模板反复套用。
/// </summary>
internal static class BatchEntry
{
    /// <summary>
    /// Returns true only when add_transactions finished without throwing. The account argument
    /// picks the account that new rows start with.
    /// </summary>
    public static async Task<bool> Show(Engine engine, XamlRoot xamlRoot, string account)
    {
        // An entry stays unless its "hidden" is true, so a missing flag counts as visible. A null
        // reply or a missing array gives an empty list.
        var accounts = (await engine.Call("list_accounts"))?["accounts"]?.AsArray()
            .Where(a => a?["hidden"]?.GetValue<bool>() != true)
            .Select(a => new Option(Ui.Str(a!["name"]), Ui.Str(a!["id"]))).ToList()
            ?? [];
        // Each tuple is (id, kind, path), with the path's " › " separators stored as "/". The
        // combo boxes convert them back to " › " for display, and lookups convert again.
        var categories = (await engine.Call("list_categories"))?["categories"]?.AsArray()
            .Where(c => c?["hidden"]?.GetValue<bool>() != true)
            .Select(c => (Ui.Str(c!["id"]), Ui.Str(c!["kind"]), Ui.Str(c!["path"]).Replace(" › ", "/")))
            .ToList()
            ?? [];
        // Without an account no row could pass the account check, so the dialog is not shown and
        // the method returns false. An empty category list does not stop the dialog.
        if (accounts.Count == 0)
        {
            await MasterData.Fail(xamlRoot, new InvalidOperationException("还没有账户，请先在账户中心新建一个。"));
            return false;
        }

        // When the given account is hidden or unknown, the first visible account is used.
        var startAccount = accounts.FirstOrDefault(a => a.Value == account) ?? accounts[0];
        var date = new CalendarDatePicker { Date = DateTimeOffset.Now, DateFormat = "{year.full}-{month.integer(2)}-{day.integer(2)}", Width = 150 };
        var total = Ui.Secondary("", 13);
        total.VerticalAlignment = VerticalAlignment.Center;
        var message = Ui.Text("", 13, foreground: Ui.Solid(Ui.Red));
        message.TextWrapping = TextWrapping.Wrap;
        // The six widths line up kind, category, amount, account, note and the delete button in
        // both the header and every row.
        var columns = new[] { Ui.Px(76), Ui.Px(170), Ui.Px(90), Ui.Px(130), Ui.Px(130), Ui.Px(32) };
        var lines = new StackPanel { Spacing = 6 };
        // Delete-template items gathered while the menu loads, so they can be appended after the
        // save item.
        var deletes = new List<MenuFlyoutItem>();
        // The list order is the on-screen order, and the save handler uses it for 1-based row
        // numbers in its messages.
        var rows = new List<(ComboBox kind, ComboBox category, TextBox amount, ComboBox acct, TextBox note, Grid view)>();

        // 一行先按支出铺底，切换时再跟着重排收支项目
        void Add(JsonNode? from = null)
        {
            // With no rows, last is the default tuple whose controls are null. A new blank row
            // copies the previous row's kind and account.
            var last = rows.Count > 0 ? rows[^1] : default;
            var kind = new ComboBox
            {
                ItemsSource = new[] { "支出", "收入" },
                SelectedIndex = from != null ? Ui.Str(from["kind"]) == "income" ? 1 : 0
                                            : last.kind == null ? 0 : last.kind.SelectedIndex,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            var category = new ComboBox { PlaceholderText = "收支项目", HorizontalAlignment = HorizontalAlignment.Stretch };
            // The category list holds only display paths of the selected kind, not ids. Later code
            // maps a choice back by matching kind and path.
            void Reload()
            {
                var isIncome = kind.SelectedIndex == 1;
                category.ItemsSource = categories.Where(c => c.Item2 == (isIncome ? "income" : "expense"))
                    .Select(c => c.Item3.Replace("/", " › ")).ToList();
            }
            Reload();
            kind.SelectionChanged += (_, _) => { Reload(); Recalc(); };
            var amount = new TextBox { PlaceholderText = "金额", TextAlignment = TextAlignment.Right };
            amount.TextChanged += (_, _) => Recalc();
            var acct = new ComboBox
            {
                ItemsSource = accounts,
                SelectedItem = last.acct?.SelectedItem ?? startAccount,
                HorizontalAlignment = HorizontalAlignment.Stretch
            };
            var note = new TextBox { PlaceholderText = "备注" };
            if (from != null)
            {
                // 模板里记着的收支项目可能已经删掉了，找不到就先空着
                var existing = categories.FirstOrDefault(c => c.Item1 == Ui.Str(from["category_id"]));
                // A missing category gives a default tuple with a null id, so nothing is selected.
                if (!string.IsNullOrEmpty(existing.Item1)) category.SelectedItem = existing.Item3.Replace("/", " › ");
                var templateAccount = accounts.FirstOrDefault(a => a.Value == Ui.Str(from["account_id"]));
                if (templateAccount != null) acct.SelectedItem = templateAccount;
                // A zero or missing amount leaves the box empty, while 12.5 shows as "12.5" and 12
                // as "12".
                if (Ui.Num(from["amount"]) > 0) amount.Text = Ui.Num(from["amount"]).ToString("0.##", CultureInfo.InvariantCulture);
                note.Text = Ui.Str(from["note"]);
            }
            var delete = new Button
            {
                Content = new SymbolIcon(Symbol.Remove),
                Padding = new Thickness(6)
            };
            Ui.Tip(delete, "删除这一行");
            var view = Ui.Row(columns, kind, category, amount, acct, note, delete);
            view.ColumnSpacing = 6;
            // The delete handler captures this tuple. Tuple equality compares the same control
            // references, so Remove finds exactly this row.
            var row = (kind, category, amount, acct, note, view);
            delete.Click += (_, _) =>
            {
                rows.Remove(row);
                lines.Children.Remove(view);
                Recalc();
            };
            rows.Add(row);
            lines.Children.Add(view);
        }

        // Example: amounts "30" (expense), "abc" and "20" (income) give "2 笔 · 支出 30.00 · 收入
        // 20.00". Expense always shows once any row counts, but income shows only when above zero.
        void Recalc()
        {
            var expense = 0M;
            var income = 0M;
            var filled = 0;
            foreach (var (kind, _, amount, _, _, _) in rows)
            {
                // Text that cannot be parsed and amounts of zero or less are ignored here, as they
                // are on save.
                if (!Ui.TryAmount(amount.Text, out var value) || value <= 0) continue;
                filled++;
                if (kind.SelectedIndex == 1) income += value; else expense += value;
            }
            total.Text = filled == 0 ? ""
                : $"{filled} 笔 · 支出 {expense.ToString("#,##0.00", CultureInfo.InvariantCulture)}"
                  + (income > 0 ? " · 收入 " + income.ToString("#,##0.00", CultureInfo.InvariantCulture) : "");
        }

        // The table opens with four blank rows.
        for (var i = 0; i < 4; i++) Add();
        // The empty Border fills the delete-button column so the headings line up.
        var header = Ui.Row(columns, Ui.Secondary("类型"), Ui.Secondary("收支项目"),
            Ui.Right(Ui.Secondary("金额")), Ui.Secondary("账户"), Ui.Secondary("备注"), new Border());
        header.ColumnSpacing = 6;
        var add = new HyperlinkButton { Content = "＋ 添加一行" };
        add.Click += (_, _) => Add();

        var controls = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        var dateLabel = Ui.Text("日期");
        dateLabel.VerticalAlignment = VerticalAlignment.Center;

        // 模板：选一个填满整张表，改金额改日期就能保存，比一行一行重填快得多。
        var templateMenu = new MenuFlyout();
        var templateName = new TextBox { PlaceholderText = "模板名称", Width = 200 };
        var naming = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Visibility = Visibility.Collapsed };
        // Runs on every Opening and rebuilds the menu as: apply items, a separator, the save item,
        // then a separator and the delete items. Engine errors are swallowed so the save item is
        // still offered.
        async void LoadTemplates(object? _, object _2)
        {
            templateMenu.Items.Clear();
            try
            {
                // Templates flagged as transfer are skipped.
                foreach (var t in (await engine.Request("batch_templates"))?["items"]?.AsArray()
                    ?? new JsonArray())
                {
                    // 转账模板不在这里列出
                    if (t != null && t["transfer"]?.GetValue<bool>() != true)
                    {
                        var apply = new MenuFlyoutItem { Text = Ui.Str(t["name"]) };
                        apply.Click += (_, _) =>
                        {
                            // 选模板是换一张表，已经填的行会被替换
                            rows.Clear();
                            lines.Children.Clear();
                            foreach (var r in t["rows"]?.AsArray() ?? new JsonArray()) Add(r);
                            if (rows.Count == 0) Add();
                            // Copies the template name into the name box, so saving it again
                            // reuses that name.
                            templateName.Text = Ui.Str(t["name"]);
                            Recalc();
                        };
                        var id = Ui.Str(t["id"]);
                        var remove = new MenuFlyoutItem { Text = "删除「" + Ui.Str(t["name"]) + "」" };
                        remove.Click += async (_, _) =>
                        {
                            // The menu is not refreshed here, and the next opening reloads the
                            // list from the engine.
                            try { await engine.Request("delete_batch_template", new JsonObject { ["id"] = id }); }
                            catch (EngineException exception) { message.Foreground = Ui.Solid(Ui.Red); message.Text = exception.Message; }
                        };
                        templateMenu.Items.Add(apply);
                        deletes.Add(remove);
                    }
                }
            }
            catch (EngineException) { }
            if (templateMenu.Items.Count > 0) templateMenu.Items.Add(new MenuFlyoutSeparator());
            var save = new MenuFlyoutItem { Text = "把现在的表格存为模板…" };
            save.Click += (_, _) => { naming.Visibility = Visibility.Visible; templateName.Focus(FocusState.Programmatic); };
            templateMenu.Items.Add(save);
            // Delete items are held in a separate list so they end up below the save item. The
            // list is cleared so the next load starts fresh.
            if (deletes.Count > 0)
            {
                templateMenu.Items.Add(new MenuFlyoutSeparator());
                foreach (var d in deletes) templateMenu.Items.Add(d);
                deletes.Clear();
            }
        }
        templateMenu.Opening += LoadTemplates;
        var templates = new DropDownButton { Content = "模板", Flyout = templateMenu };
        var saveTemplate = new Button { Content = "保存模板" };
        saveTemplate.Click += async (_, _) =>
        {
            // Red is reset first so a failure after an earlier green success shows in red.
            message.Foreground = Ui.Solid(Ui.Red);
            var name = templateName.Text.Trim();
            if (name.Length == 0) { message.Text = "请给模板起个名字。"; return; }
            var tplRows = Rows();
            if (tplRows == null || tplRows.Count == 0)
            {
                message.Text = "至少有一行选好了收支项目和账户，才能存为模板。";
                return;
            }
            try
            {
                await engine.Request("save_batch_template", new JsonObject { ["name"] = name, ["rows"] = tplRows });
                naming.Visibility = Visibility.Collapsed;
                message.Foreground = Ui.Solid(Ui.Green);
                message.Text = $"已存为模板「{name}」。";
            }
            catch (EngineException exception) { message.Foreground = Ui.Solid(Ui.Red); message.Text = exception.Message; }
        };
        naming.Children.Add(templateName);
        naming.Children.Add(saveTemplate);
        controls.Children.Add(dateLabel);
        controls.Children.Add(date);
        controls.Children.Add(templates);
        controls.Children.Add(total);

        var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
        toolbar.Children.Add(add);
        var hint = Ui.Secondary("没填金额的行不会保存。");
        hint.VerticalAlignment = VerticalAlignment.Center;
        toolbar.Children.Add(hint);

        var table = new StackPanel { Spacing = 6 };
        table.Children.Add(header);
        table.Children.Add(lines);
        var content = new StackPanel { Spacing = 12 };
        content.Children.Add(controls);
        content.Children.Add(naming);
        content.Children.Add(new ScrollViewer
        {
            Content = table,
            MaxHeight = Math.Clamp(xamlRoot.Size.Height - 300, 160, 420),
            Padding = new Thickness(0, 0, 14, 0),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Auto
        });
        content.Children.Add(toolbar);
        content.Children.Add(message);

        var dialog = new Dialog
        {
            XamlRoot = xamlRoot,
            Title = "批量记账",
            Content = content,
            PrimaryButtonText = "全部保存",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary
        };
        // 限定对话框最大宽度，免得内容过宽时右侧越出窗口被截掉
        dialog.Resources["ContentDialogMaxWidth"] = 760.0;

        // 模板只收选好了收支项目和账户的行，金额可以空着
        JsonArray? Rows()
        {
            var result = new JsonArray();
            foreach (var (kind, category, amount, acct, note, _) in rows)
            {
                if (category.SelectedItem is not string path || acct.SelectedItem is not Option selected) continue;
                var kindKey = kind.SelectedIndex == 1 ? "income" : "expense";
                var item = new JsonObject
                {
                    ["kind"] = kindKey,
                    ["account_id"] = selected.Value,
                    ["note"] = note.Text.Trim(),
                    ["category_id"] = categories.FirstOrDefault(c =>
                        c.Item2 == kindKey
                        && c.Item3 == path.Replace(" › ", "/")).Item1
                };
                if (Ui.TryAmount(amount.Text, out var value) && value > 0) item["amount"] = value;
                result.Add(item);
            }
            return result;
        }

        var saved = false;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // The deferral makes the dialog wait for this async handler, and args.Cancel keeps it
            // open. Each early return still passes through finally, so the deferral is always
            // completed.
            var deferral = args.GetDeferral();
            message.Foreground = Ui.Solid(Ui.Red);
            try
            {
                var items = new JsonArray();
                // With no date picked, today is used, formatted as yyyy-MM-dd regardless of
                // culture.
                var d = date.Date ?? DateTimeOffset.Now;
                var day = d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                foreach (var ((kind, category, amount, acct, note, _), i) in rows.Select((r, i) => (r, i)))
                {
                    // The amount is checked first, so a row with a category but no amount is
                    // skipped silently. A bad row stops the whole save and names its number.
                    if (amount.Text.Trim().Length == 0) continue;        // 没填金额的行跳过
                    if (!Ui.TryAmount(amount.Text, out var value) || value <= 0)
                    { message.Text = $"第 {i + 1} 行的金额不对。"; args.Cancel = true; return; }
                    if (category.SelectedItem is not string path)
                    { message.Text = $"第 {i + 1} 行还没选收支项目。"; args.Cancel = true; return; }
                    if (acct.SelectedItem is not Option selected)
                    { message.Text = $"第 {i + 1} 行还没选账户。"; args.Cancel = true; return; }
                    items.Add(new JsonObject
                    {
                        ["kind"] = kind.SelectedIndex == 1 ? "income" : "expense",
                        ["category"] = path.Replace(" › ", "/"),
                        ["amount"] = value,
                        ["account"] = selected.Value,
                        ["date"] = day,
                        ["note"] = note.Text.Trim()
                    });
                }
                if (items.Count == 0) { message.Text = "至少填一行的金额。"; args.Cancel = true; return; }
                await engine.Call("add_transactions", new JsonObject { ["items"] = items });
                // Set only after the engine call returns. Any exception, not just an engine error,
                // is shown and keeps the dialog open.
                saved = true;
            }
            catch (Exception exception) { message.Text = exception.Message; args.Cancel = true; }
            finally { deferral.Complete(); }
        };
        // The result reflects whether the primary button's save completed before the dialog
        // closed.
        await dialog.ShowAsync();
        return saved;
    }

    /// <summary>
    /// ToString returns Title so the account combo shows the name, while Value carries the id sent
    /// to the engine.
    /// </summary>
    private record Option(string Title, string Value)
    {
        public override string ToString() => Title;
    }
}
