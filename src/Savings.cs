/*
 * Builds the savings-plan page: it fetches goals from the engine and renders one card per goal. A
 * card shows progress and then one of two layouts: a grid of numbered slots to check in, or, when
 * the goal has no slots, a free-amount deposit box with its latest deposits. Page owns a Load
 * closure that clears and refills the body. Creating, editing, archiving, deleting, checking in
 * and undoing each call an engine command and then that same reload, so cards always reflect the
 * engine's latest reply. Edit opens a form dialog whose visible fields follow the chosen method
 * and saves only when the engine call succeeds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Zalvavio;

/// <summary>存钱计划：52 周 / 365 天 / 定额 / 灵活，每次打卡算一笔存款，格子一点点填满。</summary>
internal static class Savings
{
    /// <summary>
    /// Text shown under the method picker in the edit dialog; any value other than the three named
    /// ones, including "flexible", gets the last description.
    /// </summary>
    private static string Summary(string method) => method switch
    {
        "week52" => "第 1 周存 1 份，第 2 周存 2 份……第 52 周存 52 份，一年存下 1378 份。",
        "day365" => "第 1 天存 1 份，第 2 天存 2 份……第 365 天存 365 份，可以不按顺序挑着存。",
        "fixed" => "每天、每周或每月存同样的金额，存满设定的次数。",
        _ => "定一个目标金额，有钱就存，存多少都行。",
    };

    /// <summary>
    /// Accent color used for a card's progress bar, percentage and checked-in tiles; unknown
    /// methods get the last color.
    /// </summary>
    private static Color Tint(string method) => method switch
    {
        "week52" => Ui.Orange,
        "day365" => Color.FromArgb(255, 0xE8, 0x4A, 0x8A),
        "fixed" => Color.FromArgb(255, 0x14, 0xA3, 0x9A),
        _ => Color.FromArgb(255, 0x63, 0x66, 0xF1),
    };

    /// <summary>
    /// Awaits the first load before returning, so the page arrives already filled with cards, the
    /// empty-state card or the error text.
    /// </summary>
    public static async Task<UIElement> Page(Engine engine, DataPages.StatusSetter status)
    {
        // Captured by Load and changed by the toggle; it decides whether active or archived goals
        // are requested.
        bool archived = false;
        // Example: toggling twice quickly starts loads 2 and 3; when load 2's reply arrives, loads
        // is already 3, so that reply is dropped and only load 3 fills the body.
        var loads = 0;
        var body = Ui.Staggered(new StackPanel { Spacing = 18 });
        async Task Load()
        {
            // The list is cleared before the await. If the call throws, the body shows only the
            // error text and no stale cards. Only the latest load's reply is shown.
            var load = ++loads;
            body.Children.Clear();
            try
            {
                var reply = await engine.Call("list_savings_goals", new JsonObject { ["archived"] = archived });
                if (load != loads) return;
                // A missing reply or missing "goals" key becomes an empty array and falls into the
                // empty-state card below.
                var goals = reply?["goals"]?.AsArray() ?? [];
                if (goals.Count == 0)
                {
                    var empty = Ui.Secondary(archived ? "没有已归档的计划。"
                        : "还没有存钱计划。点「新建存钱计划」，用 52 周、365 天、定额或灵活的方式攒一笔钱。每次存钱打个卡，设了账户的话会顺便记一笔转账。", 13);
                    empty.TextWrapping = TextWrapping.Wrap;
                    body.Children.Add(Ui.Card(empty, 16));
                }
                // Every card gets Load itself as its reload callback, so an action inside one card
                // rebuilds the whole list.
                foreach (var goal in goals) body.Children.Add(Card(engine, goal, Load, status));
            }
            catch (Exception exception) { body.Children.Add(Ui.Text("出错了：" + exception.Message, 14, false, Ui.Solid(Ui.Red))); }
        }
        await Load();

        var add = new Button { Content = "新建存钱计划", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        add.Click += async (_, _) =>
        {
            // Edit returns true only after a successful save, so cancelling skips the reload; its
            // list_accounts call runs before the dialog opens, and failures there land in Fail.
            try { if (await Edit(engine, add.XamlRoot, null)) await Load(); }
            catch (Exception exception) { await MasterData.Fail(add.XamlRoot, exception); }
        };
        var showArchived = new ToggleSwitch { OnContent = "已归档", OffContent = "进行中", IsOn = false };
        // The flag is updated before Load so the new request carries the switch's current state.
        showArchived.Toggled += async (_, _) => { archived = showArchived.IsOn; await Load(); };

        var stack = new StackPanel { Spacing = 16 };
        var caption = Ui.Secondary("每次存钱打个卡，看着格子一点点填满。", 13);
        caption.TextWrapping = TextWrapping.Wrap;
        caption.VerticalAlignment = VerticalAlignment.Center;
        stack.Children.Add(Ui.Row([Ui.Star(), GridLength.Auto, GridLength.Auto],
            caption,
            showArchived, add));
        stack.Children.Add(body);
        // Horizontal scrolling is disabled so wrapped captions and the tile grid are laid out to
        // the page width.
        return new ScrollViewer
        {
            Content = stack,
            Padding = new Thickness(28, 0, 28, 28),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };
    }

    /// <summary>
    /// Builds one goal card from the goal JSON. The local CheckIn and Undo functions at the end
    /// share this goal's id and the reload callback with every button on the card.
    /// </summary>
    private static Border Card(Engine engine, JsonNode g, Func<Task> reload, DataPages.StatusSetter status)
    {
        var id = Ui.Str(g["id"]);
        var method = Ui.Str(g["method"]);
        var tint = Tint(method);
        var stack = new StackPanel { Spacing = 12 };

        var header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        header.Children.Add(Ui.Text(Ui.Str(g["name"]), 16, true));
        // Fixed goals add the period title and per-check amount after the method title; other
        // methods show the title alone.
        var methodText = Ui.Secondary(method == "fixed"
            ? $"{Ui.Str(g["method_title"])} · {Ui.Str(g["period_title"])} {Ui.Money(Ui.Num(g["amount"]))}"
            : Ui.Str(g["method_title"]), 12);
        methodText.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(methodText);
        // The account route appears only when both from_account and to_account are present in the
        // goal.
        if (g["from_account"] is { } from && g["to_account"] is { } to)
        {
            var accountsText = Ui.Secondary(Ui.Str(from) + " → " + Ui.Str(to), 12);
            accountsText.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(accountsText);
        }
        var edit = new HyperlinkButton { Content = "编辑" };
        edit.Click += async (_, _) =>
        {
            try { if (await Edit(engine, edit.XamlRoot, g)) await reload(); }
            catch (Exception exception) { await MasterData.Fail(edit.XamlRoot, exception); }
        };
        // Read once when the card is built; the button sends the negation, so label and request
        // stay consistent until the reload replaces the card.
        bool isArchived = g["archived"]?.GetValue<bool>() == true;
        var archive = new HyperlinkButton { Content = isArchived ? "取消归档" : "归档" };
        archive.Click += async (_, _) =>
        {
            try
            {
                await engine.Call("set_savings_goal_archived",
                    new JsonObject { ["goal"] = id, ["archived"] = !isArchived });
                await reload();
            }
            catch (Exception exception) { await MasterData.Fail(archive.XamlRoot, exception); }
        };
        var delete = new HyperlinkButton { Content = "删除" };
        delete.Click += async (_, _) =>
        {
            // Declining the confirmation returns before any engine call.
            if (!await MasterData.Confirm(delete.XamlRoot, "删除存钱计划", $"删除「{Ui.Str(g["name"])}」？已经记下的转账会保留。")) return;
            try
            {
                await engine.Call("delete_savings_goal", new JsonObject { ["goal"] = id });
                await reload();
            }
            catch (Exception exception) { await MasterData.Fail(delete.XamlRoot, exception); }
        };
        stack.Children.Add(Ui.Row([Ui.Star(), GridLength.Auto, GridLength.Auto, GridLength.Auto],
            header, edit, archive, delete));

        var saved = Ui.Num(g["saved"]);
        var target = Ui.Num(g["target"]);
        var amounts = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        amounts.Children.Add(Ui.Text(Ui.Money(saved), 22, true));
        var targetText = Ui.Secondary("/ 目标 " + Ui.Money(target), 14);
        targetText.VerticalAlignment = VerticalAlignment.Bottom;
        amounts.Children.Add(targetText);
        // A complete goal replaces the percentage with a green finished label.
        var complete = g["complete"]?.GetValue<bool>() == true;
        stack.Children.Add(Ui.Row([Ui.Star(), GridLength.Auto],
            amounts,
            Ui.Right(Ui.Text(complete ? "已完成" : Ui.Pct(Ui.Num(g["progress"]), 1), 14, true,
                Ui.Solid(complete ? Ui.Green : tint)))));
        stack.Children.Add(Ui.Bar((double)Ui.Num(g["progress"]), tint, 8));

        // slot_count picks the layout: above zero gives the slot grid and next-slot row, otherwise
        // the flexible deposit box is built.
        var slotCount = (int)Ui.Num(g["slot_count"]);
        if (slotCount > 0)
            stack.Children.Add(Ui.Secondary($"{Ui.Str(g["start"])} 开始，{Ui.Str(g["end"])} 结束 · " +
                                            $"已打卡 {(int)Ui.Num(g["done_count"])}/{slotCount} 次", 12));

        if (slotCount > 0)
        {
            // The check-in row appears only when the engine supplies next_slot.
            var next = g["next_slot"];
            if (next is not null)
            {
                var n = (int)Ui.Num(next);
                // Example: slot 7 reads as week 7 for week52, day 7 for day365, and the 7th time
                // for any other method.
                var unit = method switch { "week52" => $"第 {n} 周", "day365" => $"第 {n} 天", _ => $"第 {n} 次" };
                var overdueCount = (int)Ui.Num(g["overdue"]);
                var nextRow = new StackPanel { Spacing = 2 };
                nextRow.Children.Add(Ui.Text("下一次：" + unit + "，存 " + Ui.Money(Ui.Num(g["next_amount"])), 14, true));
                // With overdue 3 the line reads "from the due date, 3 overdue"; with 0 or 1 it
                // shows just the due date. Any overdue count above 0 turns the line orange.
                nextRow.Children.Add(Ui.Text(overdueCount > 1 ? $"{Ui.Str(g["next_due"])} 起，已有 {overdueCount} 次到期未存" : Ui.Str(g["next_due"]) + " 到期", 12,
                    false, overdueCount > 0 ? Ui.Solid(Ui.Orange) : Ui.Res("TextFillColorSecondaryBrush")));
                var check = new Button { Content = "打卡", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
                // Only the slot number is sent here; CheckIn adds the goal id.
                check.Click += async (_, _) => await CheckIn(new JsonObject { ["slot"] = n }, check.XamlRoot);
                stack.Children.Add(Ui.Row([Ui.Star(), GridLength.Auto], nextRow, check));
            }
            // Example: 52 slots gives 46-pixel tiles with an amount line, 13 per row, 4 rows. 365
            // slots gives 30-pixel tiles showing only the number, 21 per row, 18 rows. Five fixed
            // slots give one row of 5.
            bool small = slotCount <= 60;
            double tileSize = small ? 46 : 30;
            var grid = new VariableSizedWrapGrid
            {
                Orientation = Orientation.Horizontal,
                ItemWidth = tileSize + 4,
                ItemHeight = tileSize + 4,
                MaximumRowsOrColumns = small ? Math.Min(slotCount, 13) : 21,
            };
            foreach (var item in g["slots"]?.AsArray() ?? [])
            {
                // Slot entries are assumed non-null; a null entry would throw here.
                int n = (int)Ui.Num(item!["n"]);
                bool done = item["done"]?.GetValue<bool>() == true;
                bool overdue = item["overdue"]?.GetValue<bool>() == true;
                var content = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
                // Text is white on a done tile's tinted fill, orange on an overdue open tile, and
                // secondary otherwise.
                var foreground = done ? Ui.Solid(Microsoft.UI.Colors.White) : overdue ? Ui.Solid(Ui.Orange) : Ui.Res("TextFillColorSecondaryBrush");
                content.Children.Add(new TextBlock
                {
                    Text = n.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    FontSize = small ? 13 : 10,
                    FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                    Foreground = foreground,
                    HorizontalAlignment = HorizontalAlignment.Center,
                });
                if (small)
                    content.Children.Add(new TextBlock
                    {
                        Text = Ui.Money(Ui.Num(item["amount"])).Replace(".00", ""),
                        FontSize = 8,
                        Foreground = foreground,
                        HorizontalAlignment = HorizontalAlignment.Center,
                    });
                var tile = new Button
                {
                    Width = tileSize,
                    Height = tileSize,
                    Padding = new Thickness(0),
                    Content = content,
                    CornerRadius = new CornerRadius(6),
                    Background = done ? Ui.Solid(tint) : Ui.Res("SubtleFillColorSecondaryBrush"),
                    BorderBrush = !done && overdue ? Ui.Solid(Ui.Orange) : Ui.Solid(Microsoft.UI.Colors.Transparent),
                    BorderThickness = new Thickness(1),
                };
                ToolTipService.SetToolTip(tile, done ? "已存 · 右键可撤销"
                    : Ui.Str(item["due"]) + " · 点一下存 " + Ui.Money(Ui.Num(item["amount"])));
                // A done tile can only be undone from its context menu, and clicking it does
                // nothing; an open tile checks in on click.
                if (done)
                {
                    var flyout = new MenuFlyout();
                    var undo = new MenuFlyoutItem { Text = "撤销这次存钱" };
                    undo.Click += async (_, _) => await Undo(new JsonObject { ["slot"] = n }, tile.XamlRoot);
                    flyout.Items.Add(undo);
                    tile.ContextFlyout = flyout;
                }
                else tile.Click += async (_, _) => await CheckIn(new JsonObject { ["slot"] = n }, tile.XamlRoot);
                grid.Children.Add(tile);
            }
            stack.Children.Add(grid);
        }
        else
        {
            // Flexible: a deposit box and the most recent deposits.
            var deposits = g["deposits"]?.AsArray() ?? [];
            // Two-decimal amount box for free-amount deposits.
            var amount = Ui.Number(null, 2, 160);
            amount.PlaceholderText = "金额";
            var save = new Button { Content = "存一笔", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
            save.Click += async (_, _) =>
            {
                var value = Ui.Value(amount);
                // An empty, zero or negative amount is ignored with no message.
                if (value is null or <= 0) return;
                await CheckIn(new JsonObject { ["amount"] = value.Value }, save.XamlRoot);
            };
            var box = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            box.Children.Add(amount);
            box.Children.Add(save);
            stack.Children.Add(Ui.Row([Ui.Star(), GridLength.Auto],
                Ui.Secondary($"已存 {deposits.Count} 次", 12), box));
            // The count label uses all deposits, but only the first five in the engine's order get
            // a row.
            foreach (var d in deposits.Take(5))
            {
                var undo = new HyperlinkButton { Content = "撤销" };
                // The id is copied per iteration so each undo link targets its own deposit.
                string depositID = Ui.Str(d!["id"]);
                undo.Click += async (_, _) => await Undo(new JsonObject { ["deposit"] = depositID }, undo.XamlRoot);
                stack.Children.Add(Ui.Row([Ui.Star(), GridLength.Auto, GridLength.Auto],
                    Ui.Secondary(Ui.Str(d["date"]), 13), Ui.Right(Ui.Text(Ui.Money(Ui.Num(d["amount"])), 14)), undo));
            }
        }
        return Ui.Hover(Ui.Card(stack, 16));

        // Adds the goal id, records the deposit, and posts a status naming the stored amount and
        // whether a transfer was recorded. On failure it shows the error and skips the reload.
        async Task CheckIn(JsonObject args, XamlRoot root)
        {
            try
            {
                args["goal"] = id;
                var reply = await engine.Call("savings_check_in", args);
                status(("存钱", "已存 " + Ui.Money(Ui.Num(reply?["deposit"]?["amount"])) +
                       (reply?["deposit"]?["transfer"]?.GetValue<bool>() == true ? "，已记转账" : ""), null));
                await reload();
            }
            catch (Exception exception) { await MasterData.Fail(root, exception); }
        }

        // Args carry either a slot number or a deposit id; the goal id is added before the call.
        async Task Undo(JsonObject args, XamlRoot root)
        {
            try
            {
                args["goal"] = id;
                await engine.Call("savings_undo", args);
                await reload();
            }
            catch (Exception exception) { await MasterData.Fail(root, exception); }
        }
    }

    /// <summary>
    /// ComboBox shows an item's ToString, so users see Title while Value is what gets compared and
    /// sent.
    /// </summary>
    private record Option(string Title, string Value)
    {
        public override string ToString() => Title;
    }

    /// <summary>
    /// The first entry is the default method for a new goal or an unrecognized one.
    /// </summary>
    private static readonly Option[] Methods =
    [
        new("52 周存钱法", "week52"),
        new("365 天存钱法", "day365"),
        new("定额存钱", "fixed"),
        new("灵活存钱", "flexible"),
    ];

    /// <summary>
    /// A new goal or unrecognized period defaults to the monthly entry at index 2.
    /// </summary>
    private static readonly Option[] Periods = [new("每天", "day"), new("每周", "week"), new("每月", "month")];

    /// <summary>
    /// Passing null for existing creates a new goal; otherwise the form is prefilled from the goal.
    /// The result is true only when the dialog closes through a successful save.
    /// </summary>
    private static async Task<bool> Edit(Engine engine, XamlRoot root, JsonNode? existing)
    {
        var accounts = await engine.Call("list_accounts");
        // Archived accounts are left out, so a goal pointing at an archived account shows "no
        // transfer" for that picker.
        var accountOptions = (accounts?["accounts"]?.AsArray() ?? [])
            .Where(a => a!["archived"]?.GetValue<bool>() != true)
            .Select(a => new Option(Ui.Str(a!["name"]), Ui.Str(a["id"]))).ToList();
        // The no-transfer entry has an empty Value, which is sent as-is when chosen.
        var none = new Option("不转账", "");
        var accountList = new List<Option> { none };
        accountList.AddRange(accountOptions);

        var name = new TextBox { Width = 300, PlaceholderText = "如：旅行基金", Text = Ui.Str(existing?["name"]) };
        var method = new ComboBox { Width = 300, ItemsSource = Methods };
        method.SelectedItem = Methods.FirstOrDefault(o => o.Value == Ui.Str(existing?["method"])) ?? Methods[0];
        var summary = Ui.Secondary("", 12);
        summary.TextWrapping = TextWrapping.Wrap;
        summary.Width = 300;
        // New goals start from 10 per part, 12 times, a 10000 target, monthly, and today.
        var amount = Ui.Number(existing == null ? 10 : (double)Ui.Num(existing["amount"]), 2, 300);
        var period = new ComboBox { Width = 300, ItemsSource = Periods };
        period.SelectedItem = Periods.FirstOrDefault(o => o.Value == Ui.Str(existing?["period"])) ?? Periods[2];
        var times = Ui.Number(existing?["times"] is { } v ? (double)Ui.Num(v) : 12, 0, 300);
        // The target is prefilled only for an existing flexible goal; all other cases start at
        // 10000.
        var target = Ui.Number(existing != null && Ui.Str(existing["method"]) == "flexible"
            ? (double)Ui.Num(existing["target"]) : 10000, 2, 300);
        var start = new CalendarDatePicker
        {
            Width = 300,
            Date = DateTime.TryParse(Ui.Str(existing?["start"]), System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.None, out var day) ? day : DateTime.Today,
        };
        var from = new ComboBox { Width = 300, ItemsSource = accountList };
        // When no account matches the stored id, the picker falls back to the no-transfer entry.
        from.SelectedItem = accountList.FirstOrDefault(o => o.Value != "" && o.Value == Ui.Str(existing?["from_account_id"])) ?? none;
        var to = new ComboBox { Width = 300, ItemsSource = accountList };
        to.SelectedItem = accountList.FirstOrDefault(o => o.Value != "" && o.Value == Ui.Str(existing?["to_account_id"])) ?? none;
        var hint = Ui.Secondary("两个账户都选了，每次打卡会记一笔转账（撤销打卡时一起撤销）；不选就只记进度。", 12);
        hint.TextWrapping = TextWrapping.Wrap;
        hint.Width = 300;

        var grid = Ui.Form(out var add, 100);
        add("名称", name);
        add("存法", method);
        add("", summary);
        add("金额", amount);
        add("频率", period);
        add("次数", times);
        add("目标金额", target);
        add("开始日期", start);
        add("从账户", from);
        add("存到账户", to);
        add("", hint);

        // Flexible hides the amount and shows the target; fixed adds period and times; week52 and
        // day365 show only the amount. It runs once below so the initial layout matches the
        // preselected method.
        void ShowMethodFields()
        {
            string value = ((Option)method.SelectedItem).Value;
            summary.Text = Summary(value);
            ToolTipService.SetToolTip(amount, value == "fixed" ? "每次存的金额" : "每份的金额（第 n 周 / 天存 n 份）");
            amount.Visibility = value == "flexible" ? Visibility.Collapsed : Visibility.Visible;
            period.Visibility = times.Visibility = value == "fixed" ? Visibility.Visible : Visibility.Collapsed;
            target.Visibility = value == "flexible" ? Visibility.Visible : Visibility.Collapsed;
        }
        method.SelectionChanged += (_, _) => ShowMethodFields();
        ShowMethodFields();

        var message = Ui.Text("", 13, false, Ui.Solid(Ui.Red));
        message.TextWrapping = TextWrapping.Wrap;
        var body = new StackPanel { Spacing = 8, Width = 440 };
        body.Children.Add(Ui.DialogScroll(grid, root));
        body.Children.Add(message);

        var dialog = new Dialog
        {
            XamlRoot = root,
            Title = existing == null ? "新建存钱计划" : "编辑存钱计划",
            Content = body,
            PrimaryButtonText = "保存",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
        };
        // The deferral keeps the dialog open while the save is awaited. Setting Cancel keeps it
        // open with a message after an empty name or an engine error, and finally completes the
        // deferral on every path, including the early return.
        dialog.PrimaryButtonClick += async (_, e) =>
        {
            var deferral = e.GetDeferral();
            try
            {
                if (name.Text.Trim().Length == 0) { message.Text = "请填写名称。"; e.Cancel = true; return; }
                string chosen = ((Option)method.SelectedItem).Value;
                var args = new JsonObject
                {
                    ["name"] = name.Text.Trim(),
                    ["method"] = chosen,
                    ["start"] = Zalvavio.Periods.Day((start.Date ?? DateTimeOffset.Now).Date),
                    ["from_account"] = ((Option)from.SelectedItem).Value,
                    ["to_account"] = ((Option)to.SelectedItem).Value,
                };
                // Only the fields the chosen method uses are sent, and an empty number box sends
                // 0.
                if (chosen != "flexible") args["amount"] = Ui.Value(amount) ?? 0;
                if (chosen == "fixed")
                {
                    args["period"] = ((Option)period.SelectedItem).Value;
                    args["times"] = (int)(Ui.Value(times) ?? 0);
                }
                if (chosen == "flexible") args["target"] = Ui.Value(target) ?? 0;
                // An edit sends the existing goal's id; a new goal sends none.
                if (existing != null) args["id"] = Ui.Str(existing["id"]);
                await engine.Call("save_savings_goal", args);
            }
            catch (Exception exception) { message.Text = exception.Message; e.Cancel = true; }
            finally { deferral.Complete(); }
        };
        // The result is Primary only when the save handler did not cancel.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
}
