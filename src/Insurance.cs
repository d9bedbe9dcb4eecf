/*
 * Builds the insurance page and its dialogs on top of an Engine whose Call takes a command name
 * plus an optional JSON object and returns a JSON node. Page fetches policies with list_policies,
 * shows counts and the summed amount of active policies, and adds one card per visible policy.
 * Each add, edit or delete that reports success awaits the caller's changed callback so the caller
 * can rebuild the page. Edit loads people and accounts, fills a form from an existing policy or
 * from defaults, and sends save_policy from the dialog's primary button. Valuations is a separate
 * dialog for one account that lists, adds and deletes manual valuations, refreshes its own list in
 * place and returns whether anything changed.
 */
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Windows.Foundation;
using Microsoft.UI.Xaml.Input;
using System.Text.Json.Nodes;
using System.Globalization;

namespace Zalvavio;

/// <summary>保险页：保单列表、添加/编辑/删除保单，以及账户的人工估值。</summary>
static class Insurance
{
    /// <summary>
    /// Static, so the show-expired choice outlives each rebuilt page; Page reads it for the
    /// checkbox state and for row filtering.
    /// </summary>
    static bool showEnded;

    /// <summary>保单列表页。</summary>
    public static async Task<UIElement> Page(Engine engine, Func<Task> changed)
    {
        var add = new Button { Content = "添加保单", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        // Passing null to Edit opens it in add mode, and changed runs only when Edit returns true,
        // i.e. the dialog was saved.
        add.Click += async (_, _) =>
        {
            if (await Edit(engine, add.XamlRoot, null)) await changed();
        };
        var ended = new CheckBox { Content = "显示已到期", IsChecked = showEnded };
        // Rows are not filtered here; the flag is stored and the page is rebuilt through changed,
        // which reapplies the filter.
        ended.Click += async (_, _) => { showEnded = ended.IsChecked == true; await changed(); };

        var panel = Ui.Staggered(new StackPanel { Spacing = 18 });
        try
        {
            // A null response or a missing "policies" key yields an empty list; a non-array value
            // makes AsArray throw, which the catch below reports.
            var policies = (await engine.Call("list_policies"))?["policies"]?.AsArray()
                .ToList() ?? [];
            // A policy without an "active" flag counts as expired. Example: three policies, two
            // active with amounts 100000 and 50000, give 2 active, 1 expired and a total of
            // 150000.
            var active = policies.Where(IsActive).ToList();
            panel.Children.Add(Ui.CardRow(
                Ui.MetricCount("有效保单", active.Count, Ui.Green),
                Ui.MetricCount("已到期", policies.Count - active.Count, Ui.Orange),
                Ui.MetricColored("有效保额合计", active.Sum(p => Ui.Num(p["amount"])), Ui.Accent)));

            // The toolbar is built inside the try, so if list_policies fails the page shows only
            // the error text and no add button.
            var toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 16 };
            toolbar.Children.Add(add);
            toolbar.Children.Add(ended);
            panel.Children.Add(toolbar);

            // Active policies come first, then start_date by ordinal string comparison, which is
            // chronological only while dates share a fixed-width form such as yyyy-MM-dd.
            var rows = policies.Where(p => showEnded || IsActive(p))
                .OrderBy(p => IsActive(p) ? 0 : 1).ThenBy(p => Ui.Str(p["start_date"]), StringComparer.Ordinal).ToList();
            // This placeholder also appears when policies exist but all are expired and showEnded
            // is off.
            if (rows.Count == 0)
                panel.Children.Add(Ui.Card(Ui.Secondary("还没有保单。点「添加保单」记下保险公司、被保险人和保障期间；从财智8导入的保单也会显示在这里。")));
            foreach (var p in rows) panel.Children.Add(Row(engine, p, changed));
        }
        catch (Exception e)
        {
            panel.Children.Add(Ui.Text("出错了：" + e.Message, color: Ui.Solid(Ui.Red)));
        }
        return new ScrollViewer { Content = panel, Padding = new(28, 0, 28, 28), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }

    static bool IsActive(JsonNode p) => p["active"]?.GetValue<bool>() ?? false;

    /// <summary>
    /// A null or unparsable value falls back to the current time; a parsed date with no zone gets
    /// the local offset.
    /// </summary>
    static CalendarDatePicker DateField(string? value) => new()
    {
        DateFormat = "{year.full}-{month.integer(2)}-{day.integer(2)}",
        Width = 300,
        Date = DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsed)
            ? new DateTimeOffset(parsed) : DateTimeOffset.Now
    };

    /// <summary>
    /// Builds one card: name and detail text on the left, amount and status on the right, and an
    /// actions button whose menu is also the row's context menu.
    /// </summary>
    static Border Row(Engine engine, JsonNode p, Func<Task> changed)
    {
        var active = p["active"]?.GetValue<bool>() ?? false;
        var left = new StackPanel { Spacing = 4 };
        var name = Ui.Text(Ui.Str(p["name"]), 15, bold: true);
        name.TextWrapping = TextWrapping.Wrap;
        left.Children.Add(name);
        var parts = new List<string>();
        // Skips null or empty fields; the insurer uses an empty label, so it appears as the bare
        // name.
        void Part(string label, JsonNode? v) { if (v != null && Ui.Str(v).Length > 0) parts.Add(label + Ui.Str(v)); }
        Part("", p["insurer"]);
        Part("保单号 ", p["policy_number"]);
        Part("投保人 ", p["holder"]);
        Part("被保险人 ", p["insured"]);
        // A missing beneficiaries array joins to an empty string, and then no beneficiary part is
        // added.
        var beneficiaries = string.Join("、", p["beneficiaries"]?.AsArray().Select(b => Ui.Str(b)) ?? []);
        if (beneficiaries.Length > 0) parts.Add("受益人 " + beneficiaries);
        if (parts.Count > 0) { var sub = Ui.Secondary(string.Join(" · ", parts), 12); sub.TextWrapping = TextWrapping.Wrap; left.Children.Add(sub); }
        // A missing end date shows as a dash, e.g. "2020-01-01 ~ —".
        var end = p["end_date"] == null ? "" : Ui.Str(p["end_date"]);
        left.Children.Add(Ui.Secondary(Ui.Str(p["start_date"]) + " ~ " + (end.Length > 0 ? end : "—"), 12));
        var right = new StackPanel { Spacing = 2, HorizontalAlignment = HorizontalAlignment.Right };
        right.Children.Add(Ui.Right(Ui.Text(Ui.Money(Ui.Num(p["amount"])), 18, bold: true)));
        right.Children.Add(Ui.Right(Ui.Text(active ? "保障中" : "已到期", 12, color: Ui.Solid(active ? Ui.Green : Ui.Muted))));

        // The card exists before the menu handlers, so they read card.XamlRoot at click time, once
        // the card is in the visual tree.
        var card = Ui.Hover(Ui.Card(new Grid()));
        // 右键菜单：编辑 · 删除
        var menu = new MenuFlyout();
        // Wraps one menu action: run gets the card's XamlRoot, a true result triggers changed, and
        // any exception goes to MasterData.Fail instead of escaping the async handler.
        MenuFlyoutItem Item(string text, string glyph, Func<XamlRoot, Task<bool>> run)
        {
            var item = new MenuFlyoutItem { Text = text, Icon = Ui.Icon(glyph) };
            item.Click += async (_, _) =>
            {
                try { if (await run(card.XamlRoot)) await changed(); }
                catch (Exception ex) { await MasterData.Fail(card.XamlRoot, ex); }
            };
            return item;
        }
        menu.Items.Add(Item("编辑…", "\xE70F", root => Edit(engine, root, p)));
        menu.Items.Add(Item("删除…", "\xE74D", async root =>
        {
            // Declining the confirmation returns false, so nothing is deleted and the page is not
            // rebuilt.
            if (!await MasterData.Confirm(root, "删除保单", $"删除保单「{Ui.Str(p["name"])}」？已记的保费流水会保留。")) return false;
            await engine.Call("delete_policy", new JsonObject { ["policy"] = Ui.Str(p["id"]) });
            return true;
        }));
        var actions = Ui.Subtle(new Button { Content = new SymbolIcon(Symbol.More), Flyout = menu, VerticalAlignment = VerticalAlignment.Center });
        ToolTipService.SetToolTip(actions, "编辑、删除");
        var row = Ui.Row([Ui.Star(), Ui.Px(150), GridLength.Auto], left, right, actions);
        // A transparent brush, unlike no background, makes the whole row hit-testable, so
        // right-click and double-tap work on its empty space too.
        row.Background = Ui.Solid(Microsoft.UI.Colors.Transparent);
        row.ContextFlyout = menu;
        // Double-tap does the same as the Edit menu item.
        row.DoubleTapped += async (_, _) =>
        {
            try { if (await Edit(engine, card.XamlRoot, p)) await changed(); }
            catch (Exception e) { await MasterData.Fail(card.XamlRoot, e); }
        };
        card.Child = row;
        return card;
    }

    /// <summary>添加或编辑保单。</summary>
    static async Task<bool> Edit(Engine engine, XamlRoot root, JsonNode? existing)
    {
        // Person names feed the suggestion lists of the insurer, holder and insured boxes.
        var people = (await engine.Call("list_people"))?["people"]?.AsArray()
            .Select(p => Ui.Str(p!["name"])).ToList() ?? [];
        // The first option has an empty value for "no account"; other options use the account name
        // as both title and value, so the policy refers to its account by name.
        var accounts = new List<Option> { new("不关联", "") };
        accounts.AddRange((await engine.Call("list_accounts"))?["accounts"]?.AsArray()
            .Select(a => new Option(Ui.Str(a!["name"]), Ui.Str(a["name"]))) ?? []);

        // endValue stays null for a new policy, for a lifetime policy, or when no end_date is
        // stored.
        var lifetime = existing?["lifetime"]?.GetValue<bool>() ?? false;
        var endValue = existing != null && !lifetime && existing["end_date"] != null ? Ui.Str(existing["end_date"]) : null;
        var name = new TextBox { Width = 300, PlaceholderText = "如：重疾险、车险", Text = Ui.Str(existing?["name"]) };
        var number = new TextBox { Width = 300, PlaceholderText = "可选", Text = Ui.Str(existing?["policy_number"]) };
        AutoSuggestBox Person(string key, string hint)
        {
            var box = new AutoSuggestBox { Width = 300, PlaceholderText = hint, Text = existing?[key] is { } v ? Ui.Str(v) : "" };
            box.TextChanged += (b, e) =>
            {
                // Only typing refreshes suggestions, so setting Text from code or picking a
                // suggestion does not reopen the list.
                if (e.Reason != AutoSuggestionBoxTextChangeReason.UserInput) return;
                var q = b.Text.Trim();
                // Case-insensitive substring match, at most 12 names; a blank query clears the
                // list.
                b.ItemsSource = q.Length == 0 ? null : people.Where(p => p.Contains(q, StringComparison.OrdinalIgnoreCase)).Take(12).ToList();
            };
            return box;
        }
        var insurer = Person("insurer", "输入新名称会自动添加");
        var holder = Person("holder", "可选");
        var insured = Person("insured", "可选");
        // The array is shown joined with full-width commas and is sent back as one trimmed string,
        // not an array.
        var beneficiaries = new TextBox
        {
            Width = 300, PlaceholderText = "多个用逗号分开",
            Text = string.Join("，", existing?["beneficiaries"]?.AsArray().Select(b => Ui.Str(b)) ?? [])
        };
        var account = new ComboBox { Width = 300, ItemsSource = accounts };
        // Selects the option whose value equals the stored account; a missing or unmatched account
        // falls back to the "no account" option.
        account.SelectedItem = accounts.FirstOrDefault(a => existing?["account"] is { } v && a.Value == Ui.Str(v)) ?? accounts[0];
        var amount = Ui.Number(existing == null ? null : (double)Ui.Num(existing["amount"]), width: 300);
        amount.PlaceholderText = "保额或年缴保费";
        var start = DateField(existing == null ? null : Ui.Str(existing["start_date"]));
        var forLife = new CheckBox { Content = "终身", IsChecked = lifetime };
        // New policies start with an end date; existing ones only if a non-empty end date is
        // stored.
        var hasEnd = new CheckBox { Content = "有到期日", IsChecked = existing == null || (endValue != null && endValue.Length > 0) };
        // Without a stored end date the picker defaults to today plus 20 years.
        var end = DateField(string.IsNullOrEmpty(endValue) ? DateTime.Today.AddYears(20).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) : endValue);
        var years = Ui.Number(existing == null ? 0 : (double)Ui.Num(existing["payment_years"]), digits: 0, width: 300);
        years.Minimum = 0; years.Maximum = 100;
        var note = new TextBox { Width = 300, PlaceholderText = "可选", Text = Ui.Str(existing?["note"]) };
        var error = Ui.Text("", 13, false, Ui.Solid(Ui.Red)); error.TextWrapping = TextWrapping.Wrap;
        // Lifetime hides both the end checkbox and the end date; otherwise the end date shows only
        // while its checkbox is ticked. The call after the form is built applies the initial
        // state.
        void Period()
        {
            hasEnd.Visibility = forLife.IsChecked == true ? Visibility.Collapsed : Visibility.Visible;
            end.Visibility = forLife.IsChecked == true || hasEnd.IsChecked != true ? Visibility.Collapsed : Visibility.Visible;
        }
        forLife.Click += (_, _) => Period();
        hasEnd.Click += (_, _) => Period();
        var form = Ui.Form(out var add);
        add("保险名称 *", name);
        add("保单号", number);
        add("保险公司", insurer);
        add("投保人", holder);
        add("被保险人", insured);
        add("受益人", beneficiaries);
        add("保费账户", account);
        add("金额", amount);
        add("生效日期", start);
        add("保障期间", forLife);
        add("", hasEnd);
        add("到期日期", end);
        add("缴费年限", years);
        add("备注", note);
        Period();
        var body = new StackPanel { Spacing = 8 };
        body.Children.Add(form);
        body.Children.Add(error);
        var dialog = new Dialog
        {
            XamlRoot = root,
            Title = existing == null ? "添加保单" : "编辑保单",
            Content = Ui.DialogScroll(body, root),
            PrimaryButtonText = "保存",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary
        };
        dialog.PrimaryButtonClick += async (_, e) =>
        {
            // The deferral keeps the dialog from closing until the async save ends; finally
            // completes it on every path, including the early return on a blank name.
            var deferral = e.GetDeferral();
            try
            {
                if (name.Text.Trim().Length == 0)
                {
                    error.Text = "请输入保险名称。";
                    // Cancel keeps the dialog open so the user can correct the input.
                    e.Cancel = true;
                    return;
                }
                // end_date is sent as an empty string for lifetime policies or when no end date is
                // ticked; payment_years is truncated to an int.
                var args = new JsonObject
                {
                    ["name"] = name.Text.Trim(),
                    ["policy_number"] = number.Text.Trim(),
                    ["insurer"] = insurer.Text.Trim(),
                    ["holder"] = holder.Text.Trim(),
                    ["insured"] = insured.Text.Trim(),
                    ["beneficiaries"] = beneficiaries.Text.Trim(),
                    ["account"] = (account.SelectedItem as Option)?.Value ?? "",
                    ["amount"] = Ui.Value(amount) ?? 0,
                    ["start_date"] = Periods.Day((start.Date ?? DateTimeOffset.Now).Date),
                    ["lifetime"] = forLife.IsChecked ?? false,
                    ["payment_years"] = (int)(Ui.Value(years) ?? 0),
                    ["note"] = note.Text.Trim(),
                    ["end_date"] = forLife.IsChecked != true && hasEnd.IsChecked == true
                        ? Periods.Day((end.Date ?? DateTimeOffset.Now).Date) : ""
                };
                // Only edits carry an id; a new policy is saved without one.
                if (existing != null) args["id"] = Ui.Str(existing["id"]);
                await engine.Call("save_policy", args);
            }
            catch (Exception ex)
            {
                error.Text = ex.Message;
                // A failed save leaves the dialog open with the engine's message shown under the
                // form.
                e.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };
        // True only when the primary button closed the dialog, i.e. validation and save_policy
        // both succeeded.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    private record Option(string Title, string Value)
    {
        /// <summary>
        /// The ComboBox shows options through ToString, so the title is displayed while Value is
        /// what gets saved.
        /// </summary>
        public override string ToString() => Title;
    }

    /// <summary>人工估值历史 + 录入。</summary>
    public static async Task<bool> Valuations(Engine engine, XamlRoot root, JsonNode account)
    {
        var id = Ui.Str(account["id"]);
        var currency = Ui.Str(account["currency"]);
        // Set after any successful add or delete and returned once the dialog closes, so the
        // caller knows whether to refresh.
        var changed = false;
        var date = new CalendarDatePicker
        {
            Date = DateTimeOffset.Now, DateFormat = "{year.full}-{month.integer(2)}-{day.integer(2)}",
            Width = 150
        };
        var value = Ui.Number(width: 150);
        value.PlaceholderText = "估值金额";
        var note = new TextBox { PlaceholderText = "备注（如：参考挂牌价）", Width = 190 };
        var add = new Button { Content = "记录估值", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        var error = Ui.Text("", 13, false, Ui.Solid(Ui.Red));
        var list = new StackPanel { Spacing = 2 };
        // Header and every row share these widths so the columns line up.
        var columns = new[] { Ui.Px(100), Ui.Px(120), Ui.Px(110), Ui.Star(), Ui.Px(36) };

        // 直接刷新里面的列表，不重弹窗
        async Task Refresh()
        {
            var response = await engine.Call("list_valuations", new JsonObject { ["account"] = id });
            var all = response?["valuations"]?.AsArray().ToList() ?? [];
            // The list is rebuilt from scratch on each refresh, inside the dialog that is already
            // open.
            list.Children.Clear();
            // 金额框为空时预填最新一次估值。
            if (double.IsNaN(value.Value) && all.Count > 0) value.Value = (double)Ui.Num(all[0]!["value"]);
            if (all.Count == 0)
            {
                list.Children.Add(Ui.Secondary("还没有估值。记录一次后，净资产就按最新估值计算。"));
                return;
            }
            // The header has an empty Border in the last column to keep the delete buttons' slot
            // aligned.
            var header = Ui.Row(columns,
                Ui.Secondary("估值日期", 12), Ui.Right(Ui.Secondary("估值", 12)), Ui.Right(Ui.Secondary("较上次", 12)),
                Ui.Secondary("备注", 12), new Border());
            header.Margin = new Thickness(0, 0, 0, 4);
            list.Children.Add(header);
            for (var i = 0; i < all.Count; i++)
            {
                var v = all[i];
                // Entry i is compared with entry i+1, the next older one; the oldest entry has no
                // delta. Example: values 120 then 100 show +20.00 on the first row and nothing on
                // the second.
                var delta = i + 1 < all.Count ? Ui.Num(v!["value"]) - Ui.Num(all[i + 1]!["value"]) : (decimal?)null;
                var delete = Ui.Subtle(new Button { Content = Ui.Icon("\xE74D", 14) });
                delete.Padding = new(6);
                ToolTipService.SetToolTip(delete, "删除这条估值");
                var confirm = new Button { Content = "确认删除" };
                delete.Flyout = new Flyout { Content = confirm };
                confirm.Click += async (_, _) =>
                {
                    // The confirm flyout closes before the async delete, then Refresh redraws the
                    // list without the deleted row.
                    delete.Flyout.Hide();
                    try { await engine.Call("delete_valuation", new JsonObject { ["id"] = Ui.Str(v!["id"]) }); changed = true; await Refresh(); }
                    catch (Exception e) { error.Text = e.Message; }
                };
                // Positive deltas get an explicit plus sign, negatives keep the minus from
                // formatting, and zero shows 0.00 with no sign; GainLoss supplies the colour.
                var row = Ui.Row(columns,
                    DataPages.Cell(Ui.Str(v!["date"]), null, false),
                    DataPages.Cell(Ui.Money(Ui.Num(v["value"]), currency), null, true),
                    DataPages.Cell(delta is { } d ? (d > 0 ? "+" : "") + d.ToString("#,##0.00", CultureInfo.InvariantCulture) : "", delta is { } p ? Ui.GainLoss(p) : null, true),
                    DataPages.Cell(Ui.Str(v["note"]), Ui.Muted, false),
                    delete);
                row.MinHeight = 32;
                list.Children.Add(row);
            }
        }
        add.Click += async (_, _) =>
        {
            error.Text = "";
            // Rejects an empty box, zero and negative amounts before calling the engine.
            if (!(Ui.Value(value) is { } amount && amount > 0)) { error.Text = "请输入大于 0 的估值金额。"; return; }
            try
            {
                await engine.Call("add_valuation", new JsonObject
                {
                    ["account"] = id, ["value"] = amount,
                    ["date"] = Periods.Day((date.Date ?? DateTimeOffset.Now).Date),
                    ["note"] = note.Text.Trim()
                });
                changed = true;
                // Only the note is cleared after saving; the date and amount stay for the next
                // entry.
                note.Text = "";
                await Refresh();
            }
            catch (Exception e) { error.Text = e.Message; }
        };

        // The first refresh runs before the dialog opens so the amount box can be prefilled; since
        // it is outside any try, a failure here propagates to the caller.
        await Refresh();
        var form = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var input in new UIElement[] { date, value, note, add }) form.Children.Add(input);
        var body = new StackPanel { Spacing = 12 };
        body.Children.Add(form);
        body.Children.Add(error);
        body.Children.Add(Ui.Card(list, 12));
        // Awaits until the dialog closes; the resource override widens it to 720 so the five
        // columns fit.
        await new Dialog
        {
            XamlRoot = root,
            Title = $"「{Ui.Str(account["name"])}」的估值", Content = Ui.DialogScroll(body, root),
            CloseButtonText = "关闭",
            Resources = { ["ContentDialogMaxWidth"] = 720.0 }
        }.ShowAsync();
        return changed;
    }
}
