/*
 * Builds the plans page: a list of recurring bookings loaded from the engine, with buttons to add,
 * edit and delete plans, "book" and "skip" actions on each due row, and a status line counting
 * plans and overdue ones. Page wires up the controls and then relies on the local functions
 * Refresh, Skip, Edit and Open, which all share the same ListView and engine. Refresh rebuilds
 * every row from "list_plans" and runs after each successful change; each row's Tag holds its plan
 * JSON, which Selected reads back. Edit builds a form dialog, validates it on the primary click
 * and sends "save_plan". Repeat and Normalize fold older stored rule and path forms into the
 * current ones.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;

namespace Zalvavio;

/// <summary>计划列表</summary>
static class Plans
{
    // ----- 旧字段兼容 -----

    /// <summary>旧协议「每 1 周 周一」→「每周」，读时折叠；写时不会再产生</summary>
    static string Repeat(string rule)
    {
        // Empty entries are dropped, so runs of spaces still give three parts; only a three-part
        // rule whose first part is "每" and whose interval is exactly "1" gets folded.
        var p = rule.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        var unit = p.Length == 3 && p[0] == "每" && p[1] == "1" ? p[2] : null;
        // Traced: "每 1 周" gives unit "周" and returns "每周"; "每 1 一次" returns "一次"; "每 2 月" has
        // interval 2, so unit is null and the rule comes back unchanged.
        return unit switch { null => rule, "一次" => "一次", _ => "每" + unit };
    }

    /// <summary>旧的 phone「账户 › 某部门」路径折平成 engine 的「账户/收支项目」</summary>
    static string Normalize(string path) => path.Replace(" › ", "/");

    /// <summary>
    /// status receives (label, value, optional color) tuples for the page's status line; booked is
    /// awaited after each successful booking or skip. The returned Grid holds the header and the
    /// list card.
    /// </summary>
    public static async Task<UIElement> Page(Engine engine, DataPages.StatusSetter status,
        Func<Task> booked)
    {
        var list = new ListView { SelectionMode = ListViewSelectionMode.Single };
        var add = new Button { Content = "＋ 新增计划" };
        var edit = new Button { Content = "修改" };
        var delete = new Button { Content = "删除" };
        // Column widths for every plan row: the name stretches, then fixed widths for amount, date
        // and repeat, and the action buttons.
        var cols = new[] { Ui.Star(1), Ui.Px(110), Ui.Px(130), Ui.Px(124) };

        add.Click += async (_, _) => await Open(null);
        // Edit and double-tap do nothing when nothing is selected or the selected item is not a
        // plan row.
        edit.Click += async (_, _) => { if (Selected() is { } cur) await Open(cur); };
        list.DoubleTapped += async (_, _) => { if (Selected() is { } cur) await Open(cur); };
        delete.Click += async (_, _) =>
        {
            if (Selected() is not { } cur) return;
            var confirm = new Dialog
            {
                XamlRoot = list.XamlRoot,
                Title = "删除计划",
                Content = Ui.Secondary($"删除「{Ui.Str(cur["name"])}」？已经记的流水会保留。", 13),
                PrimaryButtonText = "删除",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Close,
            };
            // Close is the default button, so pressing Enter cancels; only an explicit Primary
            // result deletes.
            if (await confirm.ShowAsync() != ContentDialogResult.Primary) return;
            try
            {
                // The plan id is the only argument; any failure from the call or the following
                // Refresh goes to MasterData.Fail and leaves the list as it was.
                await engine.Call("delete_plan", new JsonObject { ["plan"] = Ui.Str(cur["id"]) });
                await Refresh();
            }
            catch (Exception e) { await MasterData.Fail(list.XamlRoot, e); }
        };
        // The list is filled before the header and card are built; this is fine because
        // list.XamlRoot is only read inside click handlers, which run later.
        await Refresh();

        // Only rows built by Refresh carry a JsonNode in Tag; the empty-state text has none, so
        // selecting it yields null.
        JsonNode? Selected() => (list.SelectedItem as FrameworkElement)?.Tag as JsonNode;

        // Edit reads the accounts and categories before its dialog opens; a failure there is shown.
        async Task Open(JsonNode? plan)
        {
            try { await Edit(plan); }
            catch (Exception e) { await MasterData.Fail(list.XamlRoot, e); }
        }

        // ---------- 列表 ----------

        async Task Refresh()
        {
            // A missing "plans" array is treated as an empty list rather than an error.
            var res = await engine.Call("list_plans");
            var plans = res?["plans"]?.AsArray() ?? [];
            // Plans are sorted by the text of next_date, which puts them in date order as long as
            // dates are stored as fixed-width yyyy-MM-dd strings, the format Edit parses.
            var items = plans.Select(p => p!)
                .OrderBy(p => Ui.Str(p["next_date"])).ToList();
            var today = Periods.Day(DateTime.Today);

            list.Items.Clear();
            var overdue = 0;
            foreach (var p in items)
            {
                var t = p["template"]!;
                var kind = Ui.Str(t["kind"]);
                // A plan with no "active" field counts as stopped here: it gets no actions and is
                // never due.
                var active = p["active"]?.GetValue<bool>() ?? false;
                // Due means active and next_date compares ordinally at or before today's string,
                // so a plan whose date equals today is already due and counts toward overdue.
                var due = active && string.CompareOrdinal(Ui.Str(p["next_date"]), today) <= 0;
                if (due) overdue++;

                // Transfers show "from → to"; income and expense show "category · account".
                var desc = kind == "transfer"
                    ? $"{Ui.Str(t["account"])} → {Ui.Str(t["to_account"])}"
                    : $"{Ui.Str(t["category"])} · {Ui.Str(t["account"])}";
                var name = new StackPanel
                {
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        Ui.Text(Ui.Str(p["name"]), 14, bold: true,
                            color: active ? null : Ui.Res("TextFillColorTertiaryBrush")),
                        Ui.Secondary(desc, 12),
                    },
                };

                // 记账：把到期这期记成流水；跳过：这期不记，下期照常
                var skipped = p;
                // Due rows get skip and book buttons; other rows get only a status label.
                UIElement side;
                if (due)
                {
                    var book = new Button { Content = "记账", HorizontalAlignment = HorizontalAlignment.Right };
                    book.Click += async (_, _) =>
                    {
                        try
                        {
                            // The list is rebuilt before booked is awaited; if Refresh throws, the
                            // error lands in this dialog and booked is not called.
                            await engine.Call("book_plan", new JsonObject { ["plan"] = Ui.Str(p["id"]) });
                            await Refresh();
                            await booked();
                        }
                        catch (Exception e)
                        {
                            await new Dialog
                            {
                                XamlRoot = list.XamlRoot,
                                Title = "没有记上",
                                Content = e.Message,
                                CloseButtonText = "好",
                            }.ShowAsync();
                        }
                    };
                    var skip = Ui.Subtle(new Button { Content = "跳过", HorizontalAlignment = HorizontalAlignment.Right });
                    ToolTipService.SetToolTip(skip, $"这一期（{Ui.Str(p["next_date"])}）不记，计划转到下一期");
                    // Skip is shared with the row's context menu, so both paths refresh and notify
                    // in the same way.
                    skip.Click += async (_, _) => await Skip(skipped);
                    side = new StackPanel
                    {
                        Orientation = Orientation.Horizontal,
                        Spacing = 4,
                        HorizontalAlignment = HorizontalAlignment.Right,
                        Children = { skip, book },
                    };
                }
                else
                {
                    // An active plan that is not yet due shows an empty label; only inactive ones
                    // show "已停用".
                    side = Ui.Right(Ui.Secondary(active ? "" : "已停用", 12));
                }

                // Expense amounts are negated for display, so an expense of 1200 is passed to
                // Money as -1200 while income and transfers keep their sign.
                var num = Ui.Num(t["amount"]);
                var row = Ui.Row(cols,
                    name,
                    Ui.Right(Ui.Text(Ui.Money(kind == "expense" ? -num : num, Ui.Str(t["currency"])),
                        14, color: Ui.Solid(Ui.KindColor(kind)))),
                    new StackPanel
                    {
                        VerticalAlignment = VerticalAlignment.Center,
                        Children =
                        {
                            Ui.Right(Ui.Text(Ui.Str(p["next_date"]), 13, bold: due,
                                color: due ? Ui.Solid(Ui.Red) : null)),
                            Ui.Right(Ui.Secondary(Repeat(Ui.Str(p["repeat"]))
                                + (p["end_date"] == null ? "" : $"，至 {Ui.Str(p["end_date"])}"), 12)),
                        },
                    },
                    side);
                // Only TextBlocks that are direct children are centred; the StackPanel cells set
                // their own alignment.
                foreach (var tb in row.Children.OfType<TextBlock>()) tb.VerticalAlignment = VerticalAlignment.Center;
                row.MinHeight = 46;   // 放上「记账」后别被挤压
                // Selected reads the plan back from this Tag for edit, delete and double-tap.
                row.Tag = p;
                // Any active plan, due or not, gets the skip menu, so a not-yet-due period can
                // also be skipped from here.
                if (active)
                {
                    var m = new MenuFlyoutItem
                        { Text = $"跳过 {Ui.Str(p["next_date"])} 这一期", Icon = Ui.Icon("\uE893") };
                    m.Click += async (_, _) => await Skip(skipped);
                    row.ContextFlyout = new MenuFlyout { Items = { m } };
                    row.Background = Ui.Solid(Microsoft.UI.Colors.Transparent);   // 刷命中测试，右键到哪一行都算
                }
                list.Items.Add(row);
            }
            // The empty-state message is added as a plain TextBlock without a Tag, so it can never
            // act as a selected plan.
            if (items.Count == 0)
                list.Items.Add(Ui.Secondary(
                    "还没有计划。房租、工资、还贷这类每月固定的收支建成计划，到期会提醒，一点就能记账。", 13));
            // The overdue count turns red only when it is above zero.
            status(("计划", items.Count.ToString(CultureInfo.InvariantCulture), null),
                ("已到期", overdue.ToString(CultureInfo.InvariantCulture), overdue > 0 ? Ui.Red : null));
        }

        // ---------- 跳过这一期 ----------

        async Task Skip(JsonNode plan)
        {
            try
            {
                // A successful skip follows the same order as booking: rebuild the list, then
                // await booked; any error is shown in a dialog and the list is left alone.
                await engine.Request("skip_plan", new JsonObject { ["plan"] = Ui.Str(plan["id"]) });
                await Refresh();
                await booked();
            }
            catch (Exception e)
            {
                await new Dialog
                {
                    XamlRoot = list.XamlRoot,
                    Title = "没有跳过",
                    Content = e.Message,
                    CloseButtonText = "好",
                }.ShowAsync();
            }
        }

        // ---------- 新增 / 修改计划 ----------

        async Task Edit(JsonNode? existing)
        {
            // Hidden accounts and categories are left out; account options show the name and carry
            // the id as their value.
            var accounts = (await engine.Call("list_accounts"))?["accounts"]?.AsArray() ?? [];
            var accs = accounts.Where(a => a?["hidden"]?.GetValue<bool>() != true)
                .Select(a => new Option(Ui.Str(a!["name"]), Ui.Str(a!["id"]))).ToList();
            var cats = (await engine.Call("list_categories"))?["categories"]?.AsArray() ?? [];
            // Category options keep the raw path as their title and the normalized "account/item"
            // path as their value, which is what gets saved.
            var categories = cats.Where(c => c?["hidden"]?.GetValue<bool>() != true)
                .Select(c => (kind: Ui.Str(c!["kind"]),
                    option: new Option(Ui.Str(c!["path"]), Normalize(Ui.Str(c!["path"]))))).ToList();
            // t is null for a new plan, so every lookup on it below falls back to a default.
            var t = existing?["template"];

            var name = new TextBox { Width = 300, PlaceholderText = "如 房租、工资", Text = Ui.Str(existing?["name"]) };
            // An unknown or missing kind falls back to Kinds[0], expense.
            var kind = new ComboBox { Width = 300, ItemsSource = Kinds, SelectedItem = Kinds.FirstOrDefault(k => k.Value == Ui.Str(t?["kind"])) ?? Kinds[0] };
            // The amount is shown with up to two decimals in invariant format: 1200 shows as
            // "1200" and 1200.5 as "1200.5".
            var amount = new TextBox { Width = 300, TextAlignment = TextAlignment.Right, Text = t == null ? "" : Ui.Num(t["amount"]).ToString("0.##", CultureInfo.InvariantCulture) };
            // The template's account is matched against the option title (the name), while saving
            // sends the option value (the id); with no match the first visible account is chosen.
            var account = new ComboBox { Width = 300, ItemsSource = accs,
                SelectedItem = accs.FirstOrDefault(a => a.Title == Ui.Str(t?["account"])) ?? accs.FirstOrDefault() };
            // The to-account has no fallback and stays empty unless the template names a visible
            // account.
            var toAccount = new ComboBox { Width = 300, ItemsSource = accs,
                SelectedItem = accs.FirstOrDefault(a => a.Title == Ui.Str(t?["to_account"])) };
            var category = new ComboBox { Width = 300 };
            // Units[3] is the monthly unit.
            var unit = new ComboBox { Width = 140, ItemsSource = Units, SelectedItem = Units[3] };   // 默认每月
            var interval = new NumberBox { Width = 150, Minimum = 1, Maximum = 99, Value = 1,
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact, Header = null };
            var next = new CalendarDatePicker { Width = 300, Date = DateTimeOffset.Now, DateFormat = "{year.full}-{month.integer(2)}-{day.integer(2)}" };
            var hasEnd = new CheckBox { Content = "到期结束" };
            var end = new CalendarDatePicker { Width = 300, IsEnabled = false, DateFormat = "{year.full}-{month.integer(2)}-{day.integer(2)}" };
            // New plans default to a reminder one day ahead.
            var remind = new NumberBox { Width = 150, Minimum = 0, Maximum = 60, Value = existing is null ? 1 : (double)Ui.Num(existing["remind_days_before"]),
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact };
            // Here a plan counts as enabled unless "active" is explicitly false, so a missing
            // field shows as enabled.
            var active = new CheckBox { Content = "启用", IsChecked = existing == null || existing["active"]?.GetValue<bool>() != false };
            var message = Ui.Text("", 13, color: Ui.Solid(Ui.Red));

            if (existing != null)
            {
                // Only a three-part rule such as "每 2 月" is read back: interval 2, and the unit
                // whose title ends in "月", that is "每月"; any other form keeps interval 1 and
                // monthly.
                var parts = Ui.Str(existing["repeat"]).Split(' ', StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 3 && int.TryParse(parts[1], out var n)) interval.Value = n;
                if (parts.Length == 3)
                    unit.SelectedItem = Units.FirstOrDefault(u => u.Title.EndsWith(parts[2])) ?? Units[3];
                // If next_date does not parse as yyyy-MM-dd, the picker keeps today's date.
                if (DateTime.TryParseExact(Ui.Str(existing["next_date"]), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var nextDate)) next.Date = nextDate;
                // A parseable end date turns on the checkbox and enables the picker together with
                // its value.
                if (existing["end_date"] is { } ed && DateTime.TryParseExact(Ui.Str(ed), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out var endDate))
                {
                    hasEnd.IsChecked = true;
                    end.IsEnabled = true;
                    end.Date = endDate;
                }
            }

            // The end picker is enabled only while the checkbox is checked; its date is also
            // ignored on save unless the box is checked.
            hasEnd.Checked += (_, _) => end.IsEnabled = true;
            hasEnd.Unchecked += (_, _) => end.IsEnabled = false;

            // Shows the to-account for transfers and the category otherwise, refilters categories
            // to the selected kind, and reselects the template's category by its normalized path;
            // after a kind switch that category is usually absent and the selection becomes null.
            void RefreshKind()
            {
                var k = ((Option)kind.SelectedItem!).Value;
                toAccount.Visibility = k == "transfer" ? Visibility.Visible : Visibility.Collapsed;
                category.Visibility = k == "transfer" ? Visibility.Collapsed : Visibility.Visible;
                category.ItemsSource = categories.Where(c => c.kind == k).Select(c => c.option).ToList();
                category.SelectedItem = (category.ItemsSource as List<Option>)?
                    .FirstOrDefault(o => o.Value == Normalize(Ui.Str(t?["category"])));
            }
            kind.SelectionChanged += (_, _) => RefreshKind();
            // This runs before the form rows are built, so Row copies the correct starting
            // visibility for the to-account and category fields.
            RefreshKind();

            // 控件各占一个两列格子，不是裹在一个带标签的 StackPanel 里——
            // 那样 UIElement.Visibility 碰不到里面的 ComboBox
            var form = new Grid { ColumnSpacing = 16, RowSpacing = 10 };
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(76) });
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            void Row(string label, FrameworkElement field)
            {
                // The new row's index is the current row count, so the order of Row calls sets the
                // order of fields on screen.
                var r = form.RowDefinitions.Count;
                form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var l = Ui.Right(Ui.Text(label, 14));
                l.VerticalAlignment = VerticalAlignment.Center;
                field.HorizontalAlignment = HorizontalAlignment.Left;
                // 转账没有项目：标签一起藏掉
                l.Visibility = field.Visibility;
                // The callback keeps the label's visibility in step with later changes made by
                // RefreshKind.
                field.RegisterPropertyChangedCallback(UIElement.VisibilityProperty,
                    (_, _) => l.Visibility = field.Visibility);
                Grid.SetRow(l, r);
                Grid.SetRow(field, r);
                Grid.SetColumn(field, 1);
                form.Children.Add(l);
                form.Children.Add(field);
            }

            var repeat = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { Ui.Text("每", 14), interval, unit },
            };
            (repeat.Children[0] as FrameworkElement)!.VerticalAlignment = VerticalAlignment.Center;
            var endRow = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Children = { hasEnd, end },
            };

            // Asterisks mark the fields the save handler insists on; the category is optional.
            Row("名称 *", name);
            Row("类型", kind);
            Row("金额 *", amount);
            Row("账户 *", account);
            Row("转入账户", toAccount);
            Row("收支项目", category);
            Row("", repeat);
            Row("下次日期", next);
            Row("", endRow);
            Row("提前提醒", remind);
            Row("", active);

            var body = new StackPanel
            {
                Spacing = 10,
                Children =
                {
                    new ScrollViewer { Content = form, MaxHeight = 500, Padding = new Thickness(0, 0, 14, 0) },
                    message,
                },
            };
            var d = new Dialog
            {
                XamlRoot = list.XamlRoot,
                Title = existing == null ? "新增计划" : "修改计划",
                Content = body,
                PrimaryButtonText = "保存",
                CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Primary,
            };
            // The handler is async, so a deferral holds the dialog until validation and save_plan
            // finish; setting e.Cancel keeps the dialog open with the message shown.
            d.PrimaryButtonClick += async (_, e) =>
            {
                var deferral = e.GetDeferral();
                try
                {
                    var k = ((Option)kind.SelectedItem!).Value;
                    if (string.IsNullOrWhiteSpace(name.Text)) { message.Text = "请输入名称。"; e.Cancel = true; return; }
                    // The amount must parse and be above zero; zero and negative values are
                    // rejected.
                    if (!Ui.TryAmount(amount.Text, out var amt) || amt <= 0)
                        { message.Text = "请输入大于 0 的金额。"; e.Cancel = true; return; }
                    if (account.SelectedItem is not Option a) { message.Text = "请选择账户。"; e.Cancel = true; return; }
                    var obj = new JsonObject
                    {
                        ["name"] = name.Text.Trim(),
                        ["kind"] = k,
                        ["amount"] = amt,
                        ["account"] = a.Value,
                        ["unit"] = ((Option)unit.SelectedItem!).Value,
                        ["interval"] = (int)(double.IsNaN(interval.Value) ? 1 : interval.Value),
                        ["next_date"] = Periods.Day((next.Date ?? DateTimeOffset.Now).Date),
                        ["end_date"] = hasEnd.IsChecked == true && end.Date is { } ed ? Periods.Day(ed.Date) : null,
                        ["remind_days_before"] = (int)(double.IsNaN(remind.Value) ? 0 : remind.Value),
                        ["active"] = active.IsChecked == true,
                    };
                    if (k == "transfer")
                    {
                        // A transfer needs a to-account different from the source account.
                        if (toAccount.SelectedItem is not Option to || to.Value == a.Value)
                            { message.Text = "请选择另一个转入账户。"; e.Cancel = true; return; }
                        obj["to_account"] = to.Value;
                    }
                    else if (category.SelectedItem is Option c)
                    {
                        obj["category"] = c.Value;
                    }
                    // Only an edit carries the id; without one the engine receives a new plan.
                    if (existing != null) obj["id"] = Ui.Str(existing["id"]);
                    await engine.Call("save_plan", obj);
                }
                catch (Exception ex) { message.Text = ex.Message; e.Cancel = true; }
                finally { deferral.Complete(); }
            };
            // Primary is only returned when the handler did not cancel, that is after save_plan
            // succeeded.
            if (await d.ShowAsync() == ContentDialogResult.Primary) await Refresh();
        }

        // ---------- 界面 ----------

        var head = new StackPanel { Spacing = 10, Margin = new Thickness(28, 18, 28, 10) };
        head.Children.Add(Ui.Text("计划与提醒", Ui.TitleSize, bold: true));
        var intro = Ui.Secondary("到期的计划点「记账」就记成流水，下次日期自动顺延。", 12);
        intro.TextWrapping = TextWrapping.Wrap;
        intro.Margin = new Thickness(0, -6, 0, 0);
        head.Children.Add(intro);
        head.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { add, edit, delete },
        });

        // The list card sits in a star-height second row, so it fills the space left below the
        // auto-height header.
        var card = Ui.Card(list, 4);
        card.Margin = new Thickness(28, 0, 28, 16);
        var stack = new Grid();
        stack.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        stack.RowDefinitions.Add(new RowDefinition { Height = Ui.Star(1) });
        Grid.SetRow(card, 1);
        stack.Children.Add(head);
        stack.Children.Add(card);
        return stack;
    }

    /// <summary>
    /// Title is what the dialog shows; Value is what is sent as "unit".
    /// </summary>
    static readonly Option[] Units =
    [
        new("一次", "once"), new("每天", "day"), new("每周", "week"), new("每月", "month"), new("每年", "year"),
    ];

    static readonly Option[] Kinds =
    [
        new("支出", "expense"), new("收入", "income"), new("转账", "transfer"),
    ];

    /// <summary>
    /// ToString returns Title so combo boxes display the readable title, while code reads Value.
    /// </summary>
    record Option(string Title, string Value)
    {
        public override string ToString() => Title;
    }
}
