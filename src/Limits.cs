/*
 * Builds the limit-alert page: a list of alerts fetched from the engine, with buttons to add,
 * edit, enable or disable, and delete them. Load calls list_limit_alerts, rebuilds every row,
 * stores each alert's JSON in its row's Tag, reports counts through the status setter, and then
 * refreshes the button state via OnSelect. Edit fetches securities or accounts as the choice list,
 * shows a form dialog and sends save_limit_alert. Every change reloads the whole list instead of
 * patching one row.
 */
using System.Globalization;
using System.Linq;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.Globalization.NumberFormatting;

namespace Zalvavio;

/// 限额提醒：一条提醒挂在一个账户（或一只证券）上，
/// 余额 / 透支额 / 市价超出限线时报出来。余额提醒可以只设下限或只设上限；透支提醒只设上限。
internal static class Limits
{
    /// 价格：带千分位，至少 2 位、最多 4 位小数。
    private static string Price(decimal v) => v.ToString("#,##0.00##", CultureInfo.InvariantCulture);

    /// <summary>
    /// Builds the condition caption. Overdraft alerts use only "above". For other kinds each bound
    /// that is present and not JSON null is added, and the bounds are joined with " 或 ". For
    /// example, below 2000 and above 9000 give "余额小于 2,000… 或 大于 9,000…". With neither bound set,
    /// only "余额" or "价格" remains.
    /// </summary>
    private static string Condition(JsonNode a)
    {
        string kind = Ui.Str(a["kind"]);
        string cur = Ui.Str(a["currency"]);
        string Fmt(JsonNode n) => kind == "price" ? Price(Ui.Num(n)) : Ui.Money(Ui.Num(n), cur);
        if (kind == "overdraft") return "透支额达到 " + Fmt(a["above"]);
        string what = kind == "price" ? "价格" : "余额";
        var parts = new List<string>();
        if (a["below"] is JsonNode b) parts.Add("小于 " + Fmt(b));
        if (a["above"] is JsonNode c) parts.Add("大于 " + Fmt(c));
        return what + string.Join(" 或 ", parts);
    }

    /// <summary>
    /// Awaits the first Load before assembling the layout, so the returned page already holds data
    /// and status counts.
    /// </summary>
    public static async Task<UIElement> Page(Engine engine, DataPages.StatusSetter status)
    {
        var list = new ListView { SelectionMode = ListViewSelectionMode.Single };
        var edit = new Button { Content = "修改" };
        var toggle = new Button { Content = "停用" };
        var delete = new Button { Content = "删除" };
        // Columns hold the kind title, the target with its condition, the current value, and the
        // active label.
        var cols = new[] { Ui.Px(96), Ui.Star(1), Ui.Px(120), Ui.Px(64) };
        var add = new DropDownButton { Content = "＋ 新增提醒" };
        var addMenu = new MenuFlyout();
        foreach (var (title, kind) in new[] { ("账户余额提醒", "balance"), ("信用卡透支额提醒", "overdraft"), ("证券市价提醒", "price") })
        {
            var item = new MenuFlyoutItem { Text = title };
            // Each handler captures its own kind; passing null as the existing alert makes Edit
            // create a new one.
            item.Click += async (_, _) => await Edit(kind, null);
            addMenu.Items.Add(item);
        }
        add.Flyout = addMenu;

        // Only alert rows carry a Tag, so selecting the empty-list message yields null and
        // disables the action buttons.
        JsonNode? Selected() => (list.SelectedItem as FrameworkElement)?.Tag as JsonNode;

        async Task Load()
        {
            var r = await engine.Call("list_limit_alerts");
            // A missing "alerts" array counts as empty; entries are assumed to be non-null.
            var alerts = (r?["alerts"]?.AsArray() ?? new JsonArray()).Select(a => a!).ToList();
            list.Items.Clear();
            foreach (var a in alerts)
            {
                // A missing flag counts as false, so such alerts show as disabled and untriggered.
                bool active = a["active"]?.GetValue<bool>() ?? false;
                bool triggered = a["triggered"]?.GetValue<bool>() ?? false;
                // Inactive rows get the tertiary brush to look dimmed; active rows pass null.
                var dim = active ? null : Ui.Res("TextFillColorTertiaryBrush");
                JsonNode? cur = a["current"];
                // Without a current value the row shows a dash. Price alerts use the plain price
                // format, and other kinds use money in the alert's currency.
                string now = cur is null ? "—" : Ui.Str(a["kind"]) == "price"
                    ? Price(Ui.Num(cur)) : Ui.Money(Ui.Num(cur), Ui.Str(a["currency"]));
                var current = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children =
                    { Ui.Right(Ui.Text(now, 14, bold: triggered, triggered ? Ui.Solid(Ui.Red) : dim)),
                      Ui.Right(Ui.Secondary(triggered ? "已触发" : Ui.Str(a["kind"]) == "overdraft" ? "当前透支" : "当前")) } };
                // Recolours the caption line red as well when triggered; this relies on Ui.Right
                // returning the TextBlock itself.
                if (triggered) ((TextBlock)current.Children[1]).Foreground = Ui.Solid(Ui.Red);
                var grid = Ui.Row(cols,
                    Ui.Text(Ui.Str(a["kind_title"]), 13, false, dim),
                    new StackPanel { VerticalAlignment = VerticalAlignment.Center, Children =
                        { Ui.Text(Ui.Str(a["target"]), 14, bold: true, dim), Ui.Secondary(Condition(a)) } },
                    current,
                    Ui.Right(Ui.Secondary(active ? "生效" : "已停用")));
                // Only direct TextBlock children are centred; the nested StackPanels set their own
                // alignment.
                foreach (var t in grid.Children.OfType<TextBlock>()) t.VerticalAlignment = VerticalAlignment.Center;
                grid.MinHeight = 46;
                grid.Tag = a;
                list.Items.Add(grid);
            }
            // The placeholder text is added only when no alerts exist, so it never sits beside
            // real rows.
            if (alerts.Count == 0)
            {
                var empty = Ui.Secondary("还没有限额提醒。比如：活期卡余额低于 2,000 时提醒补钱，信用卡透支到 8,000 时提醒，关注的股票跌到某个价时提醒。", 13);
                empty.TextWrapping = TextWrapping.Wrap;
                empty.TextTrimming = Microsoft.UI.Xaml.TextTrimming.None;
                list.Items.Add(empty);
            }
            // Counts only alerts whose triggered flag is exactly true.
            int tripped = alerts.Count(a => a["triggered"]?.GetValue<bool>() == true);
            status(("提醒", alerts.Count.ToString(CultureInfo.InvariantCulture), null),
                   ("已触发", tripped.ToString(CultureInfo.InvariantCulture), tripped > 0 ? Ui.Red : null));
            // Items.Clear dropped the selection, so this call resets the buttons to disabled after
            // each reload.
            OnSelect();
        }

        void OnSelect()
        {
            var a = Selected();
            edit.IsEnabled = toggle.IsEnabled = delete.IsEnabled = a is not null;
            // Only an explicit false shows "启用"; a missing flag leaves the label as "停用".
            toggle.Content = a?["active"]?.GetValue<bool>() == false ? "启用" : "停用";
        }
        list.SelectionChanged += (_, _) => OnSelect();
        // The kind comes from the stored alert, so the edit form matches its type.
        edit.Click += async (_, _) => { if (Selected() is { } x) await Edit(Ui.Str(x["kind"]), x); };
        list.DoubleTapped += async (_, _) => { if (Selected() is { } x) await Edit(Ui.Str(x["kind"]), x); };
        toggle.Click += async (_, _) =>
        {
            if (Selected() is not { } x) return;
            // Sends only the id and the flipped flag. A missing flag counts as not active, so
            // toggling it turns the alert on.
            await engine.Call("save_limit_alert", new JsonObject { ["id"] = Ui.Str(x["id"]), ["active"] = x["active"]?.GetValue<bool>() != true });
            await Load();
        };
        delete.Click += async (_, _) =>
        {
            if (Selected() is not { } x) return;
            // The default button is Close, so pressing Enter cancels rather than deletes.
            var ok = await new Dialog
            {
                XamlRoot = list.XamlRoot,
                Title = "删除限额提醒",
                Content = Ui.Secondary($"删除「{Ui.Str(x["target"])}」的{Ui.Str(x["kind_title"])}提醒？", 13),
                PrimaryButtonText = "删除", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Close,
            }.ShowAsync() == ContentDialogResult.Primary;
            // Nothing is sent and the list is not reloaded when the dialog is dismissed.
            if (!ok) return;
            await engine.Call("delete_limit_alert", new JsonObject { ["id"] = Ui.Str(x["id"]) });
            await Load();
        };

        async Task Edit(string kind, JsonNode? existing)
        {
            List<Option> options;
            // Price alerts choose among securities, labelled as name with code; other kinds choose
            // among accounts.
            if (kind == "price")
            {
                var sr = await engine.Call("list_securities");
                var all = sr?["securities"]?.AsArray() ?? new JsonArray();
                options = all.Select(x => new Option(Ui.Str(x!["name"]) + "（" + Ui.Str(x["code"]) + "）", Ui.Str(x["id"]))).ToList();
            }
            else
            {
                var ar = await engine.Call("list_accounts");
                var all = ar?["accounts"]?.AsArray() ?? new JsonArray();
                // Hidden accounts are left out, and overdraft alerts keep only accounts whose kind
                // is creditCard.
                options = all.Where(x => x is null || (!(x["hidden"]?.GetValue<bool>() ?? false)
                    && (kind != "overdraft" || Ui.Str(x["kind"]) == "creditCard"))).Select(x => new Option(Ui.Str(x!["name"]), Ui.Str(x["id"]))).ToList();
            }
            // With nothing to choose, an explanatory dialog is shown and the form never opens.
            if (options.Count == 0)
            {
                await new Dialog
                {
                    XamlRoot = list.XamlRoot,
                    Title = "没法新增",
                    Content = kind == "price" ? "账本里还没有证券或基金。" : kind == "overdraft" ? "还没有信用卡账户。" : "还没有账户。",
                    CloseButtonText = "好",
                }.ShowAsync();
                return;
            }
            var target = new ComboBox
            {
                Width = 280,
                ItemsSource = options,
                SelectedItem = options.FirstOrDefault(t => t.Value == Ui.Str(existing?["target_id"])) ?? options[0],
            };
            // NaN shows as an empty box meaning no limit. Price boxes format three decimal places
            // and money boxes two.
            NumberBox Num(JsonNode? v) => new NumberBox
            {
                Width = 280,
                Value = v is null ? double.NaN : (double)Ui.Num(v),
                PlaceholderText = "不设",
                SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden,
                NumberFormatter = new DecimalFormatter { FractionDigits = kind == "price" ? 3 : 2 },
            };
            var above = Num(existing?["above"]);
            var below = Num(existing?["below"]);
            var message = Ui.Text("", 13, foreground: Ui.Solid(Ui.Red));
            message.TextWrapping = TextWrapping.Wrap;

            var form = new Grid { ColumnSpacing = 16, RowSpacing = 12 };
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
            form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Each call appends one row; the index is read before adding the definition, so it
            // equals the new row's index.
            void Row(string label, FrameworkElement field)
            {
                int r = form.RowDefinitions.Count;
                form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
                var l = Ui.Right(Ui.Text(label));
                l.VerticalAlignment = VerticalAlignment.Center;
                Grid.SetRow(l, r);
                Grid.SetRow(field, r);
                Grid.SetColumn(field, 1);
                form.Children.Add(l);
                form.Children.Add(field);
            }
            Row(kind == "overdraft" ? "当信用卡 *" : kind == "price" ? "当证券 *" : "当账户 *", target);
            // Overdraft forms place only the upper box; the unplaced lower box is also never sent.
            if (kind == "overdraft") Row("透支额达到", above);
            else if (kind == "price") { Row("价格小于", below); Row("或大于", above); }
            else { Row("余额小于", below); Row("或大于", above); }

            var panel = new StackPanel { Spacing = 12, Children = { form, message } };
            string name = kind == "overdraft" ? "信用卡透支额提醒" : kind == "price" ? "证券市价提醒" : "账户余额提醒";
            var dialog = new Dialog
            {
                XamlRoot = list.XamlRoot,
                Title = name,
                Content = panel,
                PrimaryButtonText = "保存", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Primary,
            };
            // 保存出错就留住对话框再报
            dialog.PrimaryButtonClick += async (_, e) =>
            {
                // The deferral keeps the dialog waiting while the async save runs; finally always
                // completes it, including after a failure.
                var d = e.GetDeferral();
                try
                {
                    var req = new JsonObject
                    {
                        ["kind"] = kind,
                        ["target"] = ((Option)target.SelectedItem!).Value,
                        ["above"] = Limit(above),
                    };
                    if (kind != "overdraft") req["below"] = Limit(below);
                    // Only edits send an id; without one the request describes a new alert.
                    if (existing is not null) req["id"] = Ui.Str(existing["id"]);
                    await engine.Call("save_limit_alert", req);
                }
                catch (Exception ex) { message.Text = ex.Message; e.Cancel = true; }
                finally { d.Complete(); }
            };
            // The list reloads only after a successful save; cancelling leaves it unchanged.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary) await Load();
        }

        await Load();
        var menu = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { add, edit, toggle, delete } };
        var body = new StackPanel { Spacing = 10, Margin = new Thickness(28, 18, 28, 10) };
        body.Children.Add(Ui.Text("限额提醒", Ui.TitleSize, bold: true));
        var note = Ui.Secondary("超出限额的会标红，也会出现在「概况 › 待处理」里。");
        note.TextWrapping = TextWrapping.Wrap;
        note.Margin = new Thickness(0, -6, 0, 0);
        body.Children.Add(note);
        body.Children.Add(menu);
        var card = Ui.Card(list, 4);
        card.Margin = new Thickness(28, 0, 28, 16);
        // Row 0 sizes to the header; the star row lets the list card fill the remaining height.
        var page = new Grid();
        page.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        page.RowDefinitions.Add(new RowDefinition { Height = Ui.Star(1) });
        Grid.SetRow(card, 1);
        page.Children.Add(body);
        page.Children.Add(card);
        return page;
    }

    private record Option(string Title, string Value)
    {
        /// <summary>
        /// ComboBox displays items through ToString, so the title is shown while Value carries the
        /// id.
        /// </summary>
        public override string ToString() => Title;
    }

    /// 一个 <c>NumberBox</c>：留空就是没设。
    internal static JsonNode? Limit(NumberBox b)
    {
        // An empty box (NaN) becomes null. Otherwise the value is converted to decimal, which
        // throws OverflowException for values outside decimal's range.
        return double.IsNaN(b.Value) ? null : (JsonNode)(decimal)b.Value;
    }
}
