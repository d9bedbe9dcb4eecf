/*
 * Builds the WinUI pages for margin-trading accounts and futures/forex accounts from JSON that an
 * Engine returns. A page builder renders cards into a StackPanel, and the same callback both
 * re-renders the page and calls the caller's `changed` handler. Each action opens a ContentDialog
 * through Ask, checks the form, sends one engine request and reports success, which triggers that
 * re-render. Three static fields persist between pages: the chosen futures account and the last
 * futures multiplier and margin percent. Profit and loss previews use Pnl with Reference, so the
 * dialog figures follow the same sign and multiplier rules.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using Windows.UI;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Zalvavio;

/// <summary>两融账户与期货账户页面。</summary>
static class MarginFutures
{
    /// <summary>
    /// Formats with thousands separators and at most maxDigits optional decimals, invariant
    /// culture; for example 1234.5 gives "1,234.5" and 0 gives "0".
    /// </summary>
    static string N(decimal v, int maxDigits = 2) => v.ToString("#,##0." + new string('#', maxDigits), CultureInfo.InvariantCulture);

    /// <summary>
    /// Only strictly positive values get an explicit "+"; zero and negatives are left to Ui.Money's
    /// own formatting.
    /// </summary>
    static string Signed(decimal v, string currency) => (v > 0 ? "+" : "") + Ui.Money(v, currency);

    /// <summary>
    /// A missing or JSON-null node shows an em dash instead of a number; otherwise one decimal
    /// place plus "%".
    /// </summary>
    static string Percent(JsonNode? n) => n is not null ? Ui.Num(n).ToString("0.0", CultureInfo.InvariantCulture) + "%" : "—";

    /// <summary>
    /// Keeps absence distinct from zero, so callers can tell "no value" apart from 0 when choosing
    /// colors or dashes.
    /// </summary>
    static decimal? Opt(JsonNode? n) => n is not null ? Ui.Num(n) : null;

    /// <summary>
    /// An empty box reads as 0, which is why every validation below tests "&lt;= 0" to catch both
    /// empty and non-positive input.
    /// </summary>
    static decimal V(NumberBox b) => Ui.Value(b) ?? 0m;

    /// <summary>
    /// Only positive amounts prefill a box; zero or negative leaves it empty so the user must type
    /// a value.
    /// </summary>
    static double? Prefill(decimal v) => v > 0m ? (double)v : null;

    static CalendarDatePicker DateBox() => new() { Width = 300, Date = DateTime.Today };

    /// <summary>
    /// When no date is picked, the current date is used, so requests always carry a day string.
    /// </summary>
    static string Day(CalendarDatePicker d) => Periods.Day((d.Date ?? DateTimeOffset.Now).Date);

    static TextBlock Wrapped(TextBlock t, double? maxWidth = null)
    {
        // Wrapping is always enabled; the width cap and left alignment apply only when maxWidth is
        // given.
        t.TextWrapping = TextWrapping.Wrap;
        if (maxWidth is { } w)
        {
            t.MaxWidth = w;
            t.HorizontalAlignment = HorizontalAlignment.Left;
        }
        return t;
    }

    static TextBlock Failure(Exception e) => Wrapped(Ui.Text("出错了：" + e.Message, color: Ui.Solid(Ui.Red)));

    /// <summary>两列数字格：标题在上、数值在下，列宽相等。</summary>
    static Grid Figures(params Fig[] items)
    {
        // Lays items out two per row: row i / 2, column i % 2, and a new Auto row is added on each
        // even index. With 6 items that gives 3 rows, and with 5 the last item sits alone at row
        // 2, column 0.
        var grid = new Grid { ColumnSpacing = 12, RowSpacing = 10 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = Ui.Star() });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = Ui.Star() });
        for (var i = 0; i < items.Length; i++)
        {
            if (i % 2 == 0) grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var cell = new StackPanel { Spacing = 2 };
            cell.Children.Add(Ui.Secondary(items[i].Title, 12));
            // The value text is tinted only when the Fig carries a color; otherwise the default
            // foreground is kept.
            cell.Children.Add(Ui.Text(items[i].Value, 15, color: items[i].Tint is { } c ? Ui.Solid(c) : null));
            Grid.SetRow(cell, i / 2);
            Grid.SetColumn(cell, i % 2);
            grid.Children.Add(cell);
        }
        return grid;
    }

    /// <summary>两行文字：上行正常、下行次色。</summary>
    static StackPanel Two(string top, string bottom, bool right, Color? topColor = null)
    {
        var topText = Ui.Text(top, color: topColor is { } c ? Ui.Solid(c) : null);
        var bottomText = Ui.Secondary(bottom, 12);
        // Right alignment is applied to both lines together, so the upper and lower lines stay
        // aligned in numeric columns.
        if (right) { Ui.Right(topText); Ui.Right(bottomText); }
        var panel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        panel.Children.Add(topText);
        panel.Children.Add(bottomText);
        return panel;
    }

    /// <summary>
    /// Shows a dialog whose primary button runs `save`. A null result means success and lets the
    /// dialog close. A string is shown in red and keeps the dialog open. Returns true only when the
    /// dialog closed through the primary button.
    /// </summary>
    static async Task<bool> Ask(XamlRoot root, string title, string primary, UIElement content,
        Func<Task<string?>> save)
    {
        var message = Wrapped(Ui.Text("", 13, color: Ui.Solid(Ui.Red)), 420);
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(Ui.DialogScroll(content, root));
        panel.Children.Add(message);
        var dialog = new Dialog
        {
            XamlRoot = root, Title = title, Content = panel,
            PrimaryButtonText = primary, CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
        };
        dialog.PrimaryButtonClick += async (_, e) =>
        {
            // The deferral holds the dialog open while `save` awaits the engine; without it the
            // dialog would close before validation or the request finished.
            var deferral = e.GetDeferral();
            try
            {
                // Setting Cancel keeps the dialog open so the user can correct the form;
                // exceptions from the request are shown the same way instead of escaping the
                // handler.
                if (await save() is { } error) { message.Text = error; e.Cancel = true; }
            }
            catch (Exception ex) { message.Text = ex.Message; e.Cancel = true; }
            finally { deferral.Complete(); }
        };
        // Cancel, Escape or a save that returned an error never yields Primary, so callers only
        // refresh after a real save.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// When `account` is given, only that account is shown, and the enable picker is locked to it.
    /// </summary>
    public static async Task<UIElement> MarginPage(Engine engine, Func<Task> changed, string? account = null)
    {
        var body = new StackPanel { Spacing = 16 };

        // Render clears and refills the body; the callback passed down re-runs Render and then
        // notifies the caller, so every successful action redraws from fresh engine state.
        async Task Render()
        {
            body.Children.Clear();
            // Any exception during loading replaces the page content with a red error line instead
            // of failing the whole page.
            try { await FillMargin(engine, body, async () => { await Render(); await changed(); }, account); }
            catch (Exception e) { body.Children.Add(Failure(e)); }
        }

        await Render();
        return new ScrollViewer { Content = body, Padding = new Thickness(28, 0, 28, 28), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }

    /// <summary>填两融页：已开通的账户各一张卡片，未开通的账户可在下方开通。</summary>
    static async Task FillMargin(Engine engine, StackPanel body, Func<Task> saved, string? only)
    {
        // Two engine calls feed the page: margin state for the accounts and the security list used
        // by the short-sale dialog.
        var state = await engine.Request("margin_state");
        var all = state?["accounts"]?.AsArray()
            .Where(a => only == null || Ui.Str(a!["id"]) == only).ToList() ?? [];
        var securities = (await engine.Call("list_securities"))?["securities"]?.AsArray()
            .Select(s => new Option($"{Ui.Str(s!["name"])} {Ui.Str(s["code"])}", Ui.Str(s["id"]))).ToList() ?? [];
        // An account counts as margin-enabled only when "enabled" is present and true; a missing
        // or false flag puts it in the enable picker instead.
        var margins = all.Where(a => a!["enabled"]?.GetValue<bool>() ?? false).ToList();
        var plain = all.Where(a => a!["enabled"]?.GetValue<bool>() != true)
            .Select(a => new Option(Ui.Str(a!["name"]), Ui.Str(a["id"]))).ToList();
        foreach (var a in margins)
        {
            body.Children.Add(MarginCard(engine, a!, securities, saved));
        }
        if (plain.Count > 0)
        {
            var pick = new ComboBox { ItemsSource = plain, PlaceholderText = "选择账户", MinWidth = 180 };
            var enable = new Button { Content = "开通", IsEnabled = false };
            // In single-account mode the one candidate is preselected and the picker is locked, so
            // the button is usable straight away.
            if (only != null)
            {
                pick.SelectedItem = plain[0];
                pick.IsEnabled = false;
                enable.IsEnabled = true;
            }
            // The button is enabled only while an Option is selected.
            pick.SelectionChanged += (_, _) => enable.IsEnabled = pick.SelectedItem is Option;
            enable.Click += async (_, _) =>
            {
                if (pick.SelectedItem is not Option o) return;
                // After a successful enable, `saved` redraws the page so the new account moves
                // from the picker into a card; failures go to an error dialog.
                try { await engine.Request("margin_enable", new JsonObject { ["account"] = o.Value }); await saved(); }
                catch (Exception e) { await MasterData.Fail(enable.XamlRoot, e); }
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            row.Children.Add(pick);
            row.Children.Add(enable);
            var box = new StackPanel { Spacing = 8 };
            box.Children.Add(Ui.Secondary("开通两融的证券账户", 13));
            box.Children.Add(row);
            body.Children.Add(Ui.Card(box));
        }
        else if (margins.Count == 0)
        {
            body.Children.Add(Ui.Card(Wrapped(Ui.Secondary("先在「账户」里新建一个证券账户（信用账户），再回来开通。", 13)), 16));
        }
        body.Children.Add(Wrapped(Ui.Secondary(
            "融资借入、还款记成证券账户和「融资负债」账户之间的转账，借来的钱照常用「记录交易」买入；" +
            "融券卖出的钱记入证券账户，欠的股票按现价计入「融券市值」。利息按日计提（年息 ÷ 360），" +
            "点「支付利息」后重新计算。维持担保比例 =（现金 + 持仓市值）÷（融资负债 + 融券市值 + 应计利息）。", 12)));
    }

    /// <summary>一个两融账户的读数卡片：比例、数字和操作按钮。</summary>
    static Border MarginCard(Engine engine, JsonNode a, List<Option> securities, Func<Task> saved)
    {
        // The card reads all figures once from the account node; it does not update itself, and a
        // redraw after a save rebuilds it.
        var currency = Ui.Str(a["currency"]);
        var debt = Ui.Num(a["finance_debt"]);
        var unrealized = Ui.Num(a["short_unrealized"]);
        // An unrecognised or missing level falls through to the muted "no debt" label, which also
        // hides the ratio.
        var (word, color) = Ui.Str(a["level"]) switch
        {
            "safe" => ("维持担保比例 " + Percent(a["ratio"]), Ui.Green),
            "warning" => ("低于警戒线 " + Percent(a["ratio"]), Ui.Orange),
            "closeout" => ("低于平仓线 " + Percent(a["ratio"]), Ui.Red),
            _ => ("无负债", Ui.Muted),
        };
        var stack = new StackPanel { Spacing = 12 };
        var title = Ui.Text(Ui.Str(a["name"]), 16, true);
        title.VerticalAlignment = VerticalAlignment.Center;
        var level = Ui.Chip(word, color);
        // The tooltip repeats the warning and close-out thresholds so the chip's color can be
        // checked against them.
        ToolTipService.SetToolTip(level, $"警戒线 {N(Ui.Num(a["warning"]))}%，平仓线 {N(Ui.Num(a["closeout"]))}%");
        stack.Children.Add(Ui.Row([Ui.Star(), GridLength.Auto], title, level));
        // Borrowed funds are tinted red only while positive, and the short unrealized figure takes
        // its color from Ui.GainLoss.
        stack.Children.Add(Figures(
            new Fig("融资负债", Ui.Money(debt, currency), debt > 0 ? Ui.Red : null),
            new Fig("融券市值", Ui.Money(Ui.Num(a["short_value"]), currency), null),
            new Fig("融券浮动盈亏", Signed(unrealized, currency), Ui.GainLoss(unrealized)),
            new Fig("应计利息", Ui.Money(Ui.Num(a["accrued_interest"]), currency), null),
            new Fig("担保资产", Ui.Money(Ui.Num(a["collateral"]), currency), null),
            new Fig("上次付息", a["last_interest"] is null ? "—" : Ui.Str(a["last_interest"]), null)));
        stack.Children.Add(Wrapped(Ui.Secondary(
            $"融资年利率 {N(Ui.Num(a["finance_rate"]))}% · 融券年费率 {N(Ui.Num(a["short_rate"]))}% · " +
            $"警戒线 {N(Ui.Num(a["warning"]))}% · 平仓线 {N(Ui.Num(a["closeout"]))}%", 12)));
        var record = new DropDownButton { Content = Ui.IconText("\uE710", "记一笔") };
        var menu = new MenuFlyout();

        // Each menu item opens MarginEntry with its kind and no short-sale node; the page is
        // redrawn only when the dialog actually recorded something.
        void Entry(string text, string kind, bool on = true)
        {
            var item = new MenuFlyoutItem { Text = text, IsEnabled = on };
            item.Click += async (_, _) =>
            { if (await MarginEntry(engine, record.XamlRoot, a, kind, securities, null)) await saved(); };
            menu.Items.Add(item);
        }

        Entry("融资借入…", "borrow");
        // Repay is disabled while borrowed funds are exactly zero, and short selling is disabled
        // when no securities exist to pick.
        Entry("还款…", "repay", debt != 0);
        Entry("支付利息…", "interest");
        Entry("融券卖出…", "short", securities.Count > 0);
        record.Flyout = menu;
        var rates = new Button { Content = "费率与警戒线…" };
        rates.Click += async (_, _) => { if (await MarginRates(engine, rates.XamlRoot, a)) await saved(); };
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        bar.Children.Add(record);
        bar.Children.Add(rates);
        stack.Children.Add(bar);
        // Open short sales are listed only when the "shorts" array exists and is non-empty; each
        // row gets its own cover button bound to that sale node.
        if (a["shorts"] is { } shorts)
        {
            var open = shorts.AsArray().Select(s => s!).ToList();
            if (open.Count > 0)
            {
                stack.Children.Add(Ui.Text("未还的融券", 14, true));
                foreach (var s in open)
                {
                    // Floating P&L may be absent, in which case the row shows a dash and no
                    // gain/loss color.
                    var floating = Opt(s["floating"]);
                    var cover = new Button { Content = "还券…", VerticalAlignment = VerticalAlignment.Center };
                    ToolTipService.SetToolTip(cover, "买券还券：买回这笔融券，全部还掉");
                    cover.Click += async (_, _) =>
                    { if (await MarginEntry(engine, cover.XamlRoot, a, "cover", securities, s)) await saved(); };
                    stack.Children.Add(Ui.Row([Ui.Star(), GridLength.Auto, GridLength.Auto], Two(
                        $"{Ui.Str(s["security"])} {Ui.Str(s["code"])}",
                        $"{Ui.Str(s["date"])} · {N(Ui.Num(s["shares"]), 2)} 股 @ {N(Ui.Num(s["price"]), 4)}", false),
                        Two(floating is { } f ? Signed(f, currency) : "—",
                            "现价 " + (s["last_price"] is not null ? N(Ui.Num(s["last_price"]), 4) : "—"),
                            true, floating is { } v ? Ui.GainLoss(v) : null),
                        cover));
                }
            }
        }
        return Ui.Card(stack);
    }

    /// <summary>费率与警戒线。</summary>
    static async Task<bool> MarginRates(Engine engine, XamlRoot root, JsonNode a)
    {
        // The four boxes start from the account's current values, so saving without edits
        // resubmits the same rates.
        var finance = Ui.Number((double)Ui.Num(a["finance_rate"]), 2, 300);
        var shortRate = Ui.Number((double)Ui.Num(a["short_rate"]), 2, 300);
        var warning = Ui.Number((double)Ui.Num(a["warning"]), 0, 300);
        var closeout = Ui.Number((double)Ui.Num(a["closeout"]), 0, 300);
        var form = Ui.Form(out var add, 124); add("融资年利率（%）", finance); add("融券年费率（%）", shortRate);
        add("警戒线（%）", warning); add("平仓线（%）", closeout);
        return await Ask(root, "费率与警戒线 · " + Ui.Str(a["name"]), "保存", form, async () =>
        {
            // Interest and fee rates may be zero but must be filled and non-negative.
            if (Ui.Value(finance) is not { } f || f < 0 || Ui.Value(shortRate) is not { } r || r < 0) return "请填融资年利率和融券年费率。";
            // The warning and close-out lines must be filled and strictly positive.
            if (Ui.Value(warning) is not { } w || w <= 0 || Ui.Value(closeout) is not { } c || c <= 0) return "请填警戒线和平仓线。";
            await engine.Request("margin_rates", new JsonObject
            {
                ["account"] = Ui.Str(a["id"]), ["finance_rate"] = Ui.Value(finance), ["short_rate"] = Ui.Value(shortRate),
                ["warning"] = Ui.Value(warning), ["closeout"] = Ui.Value(closeout),
            });
            return null;
        });
    }

    /// <summary>记一笔两融业务：融资借入、还款、支付利息、融券卖出或买券还券。</summary>
    static async Task<bool> MarginEntry(Engine engine, XamlRoot root, JsonNode a, string kind, List<Option> securities, JsonNode? sale)
    {
        var currency = Ui.Str(a["currency"]);
        var date = DateBox();
        // Repay prefills the outstanding borrowed amount and interest prefills the accrued
        // interest; other kinds start empty.
        var amount = Ui.Number(kind == "repay" ? Prefill(Ui.Num(a["finance_debt"]))
            : kind == "interest" ? Prefill(Ui.Num(a["accrued_interest"])) : null, 2, 300);
        var security = new ComboBox { Width = 300, ItemsSource = securities, PlaceholderText = "选择证券" };
        var shares = Ui.Number(null, 2, 300);
        var price = Ui.Number(null, 4, 300);
        var fee = Ui.Number(null, 2, 300);
        var gain = Ui.Secondary("—", 14);
        var form = Ui.Form(out var add, 100);

        // Cover preview: the sale proceeds minus the buy-back cost (shares × price + fee). With
        // proceeds 10,000, 1,000 shares, price 9.5 and fee 5 the result is 10,000 − 9,505 = +495.
        void RefreshGain()
        {
            // No preview until a positive buy-back price is entered.
            if (V(price) <= 0) { gain.Text = "—"; return; }
            var result = Ui.Num(sale?["proceeds"]) - (Ui.Num(sale?["shares"]) * V(price) + V(fee));
            gain.Text = Signed(result, currency);
            gain.Foreground = Ui.Solid(Ui.GainLoss(result));
        }

        add("日期", date);
        // Each kind shows only the fields it submits: short sales take security, shares, price and
        // fee; covers take price and fee plus a live gain line; every other kind takes a single
        // amount.
        switch (kind)
        {
            case "short":
                add("证券", security);
                add("数量（股）", shares);
                add("卖出价", price);
                add("费用", fee);
                break;
            case "cover":
                add("融券", Ui.Text($"{Ui.Str(sale?["security"])}　{N(Ui.Num(sale?["shares"]), 2)} 股 @ {N(Ui.Num(sale?["price"]), 4)}"));
                add("买入价", price);
                add("费用", fee);
                add("这笔融券盈亏", gain);
                // Only covers hook the price and fee boxes to the preview; other kinds never show
                // it.
                price.ValueChanged += (_, _) => RefreshGain();
                fee.ValueChanged += (_, _) => RefreshGain();
                break;
            default:
                add("金额", amount);
                break;
        }
        // Any kind not listed, including "cover", gets the buy-to-cover title, matching the
        // default branch of both switches.
        var title = kind switch { "borrow" => "融资借入", "repay" => "融资还款", "interest" => "支付两融利息", "short" => "融券卖出", _ => "买券还券" };
        return await Ask(root, title, "记录", form, async () =>
        {
            var body = new JsonObject { ["account"] = Ui.Str(a["id"]), ["date"] = Day(date) };
            string method;
            switch (kind)
            {
                case "borrow" or "repay":
                    if (V(amount) <= 0) return "请填金额。";
                    method = "margin_finance";
                    // Borrow and repay share one engine method and differ only in sign: borrowing
                    // 5,000 sends 5,000 and repaying 5,000 sends −5,000.
                    body["amount"] = kind == "borrow" ? V(amount) : -V(amount);
                    break;
                case "interest":
                    if (V(amount) <= 0) return "请填利息金额。";
                    method = "margin_interest";
                    body["amount"] = V(amount);
                    break;
                case "short":
                    if (security.SelectedItem is not Option o) return "请选择证券。";
                    // Shares and price must both be positive; the fee may be left empty and is
                    // then sent as 0.
                    if (V(shares) <= 0 || V(price) <= 0) return "请填数量和价格。";
                    method = "margin_short";
                    body["security"] = o.Value;
                    body["shares"] = V(shares);
                    body["price"] = V(price);
                    body["fee"] = V(fee);
                    break;
                // The default branch handles covers: it identifies the short sale by its id and
                // sends only the buy-back price and fee, so the whole sale is closed.
                default:
                    if (V(price) <= 0) return "请填买回的价格。";
                    method = "margin_cover";
                    body["id"] = Ui.Str(sale?["id"]);
                    body["price"] = V(price);
                    body["fee"] = V(fee);
                    break;
            }
            // Any failure here is caught by Ask and shown in the dialog, which stays open.
            await engine.Request(method, body);
            return null;
        });
    }

    /// <summary>期货账户页。</summary>
    public static async Task<UIElement> FuturesPage(Engine engine, Func<Task> changed, string? account = null)
    {
        // With a fixed account the page skips the picker and shows that account directly, using
        // the same render-and-notify pattern as the margin page.
        if (account is not null)
        {
            StackPanel body = new() { Spacing = 16 };

            async Task Render()
            {
                body.Children.Clear();
                try { await FillFutures(engine, body, account, async () => { await Render(); await changed(); }); }
                catch (Exception e) { body.Children.Add(Failure(e)); }
            }

            await Render();
            return new ScrollViewer { Content = body, Padding = new(28, 0, 28, 28), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
        }
        StackPanel content = new() { Spacing = 16 };
        ComboBox picker = new() { PlaceholderText = "选择账户", MinWidth = 220, HorizontalAlignment = HorizontalAlignment.Left };
        ToolTipService.SetToolTip(picker, "期货账户：期货公司或外汇平台的资金账户");

        try
        {
            // Candidates are non-archived accounts of kind securities, other or debitCard.
            var list = (await engine.Call("list_accounts"))?["accounts"]?.AsArray()
                .Where(a => a?["archived"]?.GetValue<bool>() != true
                         && Ui.Str(a!["kind"]) is "securities" or "other" or "debitCard")
                .Select(a => new Option(Ui.Str(a!["name"]), Ui.Str(a["id"]))).ToList() ?? [];
            picker.ItemsSource = list;
            // The account chosen last time is restored first. Otherwise each candidate's futures
            // state is queried in order and the first with any open or closed position is chosen.
            // If none has positions, the first whose name contains the futures word is used.
            var chosen = list.FirstOrDefault(o => o.Value == futuresAccount);
            if (chosen is null)
            {
                foreach (var o in list)
                {
                    var state = await engine.Request("futures_state", new JsonObject { ["account"] = o.Value });
                    if ((state?["open"]?.AsArray().Count ?? 0) + (state?["closed"]?.AsArray().Count ?? 0) > 0)
                    {
                        chosen = o;
                        break;
                    }
                }
                chosen ??= list.FirstOrDefault(o => o.Title.Contains("期货"));
            }

            // The initial selection is set before the SelectionChanged handler is attached, so it
            // does not trigger an extra render.
            if (chosen is not null) picker.SelectedItem = chosen;
            picker.SelectionChanged += async (_, _) =>
            {
                // The choice is stored in a static field, so later futures pages built in the same
                // process reopen on it.
                futuresAccount = (picker.SelectedItem as Option)?.Value ?? "";
                await Render();
            };
            await Render();

            // Render is a local function; it is callable above its declaration because C# local
            // functions are in scope throughout the block.
            async Task Render()
            {
                content.Children.Clear();
                // With nothing selected, a guidance card is shown instead of account content.
                if (picker.SelectedItem is not Option o)
                {
                    StackPanel empty = new() { Spacing = 6 };
                    empty.Children.Add(Ui.Text("选择期货账户", 15, true));
                    empty.Children.Add(Wrapped(Ui.Secondary("在「账户」里新建一个账户（类型选证券或其他，名字如「期货账户」），把保证金转进去，再回来开仓。", 13)));
                    content.Children.Add(Ui.Card(empty));
                    return;
                }
                // Successful actions re-render the selected account and then notify the caller;
                // errors appear inline under the picker.
                try { await FillFutures(engine, content, o.Value, async () => { await Render(); await changed(); }); }
                catch (Exception e) { content.Children.Add(Failure(e)); }
            }
        }
        catch (Exception e)
        {
            // If loading the account list fails, the picker stays visible but empty and the
            // content shows the error.
            content.Children.Clear();
            content.Children.Add(Failure(e));
        }
        StackPanel root = new() { Spacing = 16 };
        root.Children.Add(picker);
        root.Children.Add(content);
        return new ScrollViewer { Content = root, Padding = new(28, 0, 28, 28), HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
    }

    /// <summary>选中账户后把账户摘要、动作栏和持仓填进内容栏。</summary>
    static async Task FillFutures(Engine engine, StackPanel content, string account, Func<Task> saved)
    {
        // Everything comes from one futures_state request; missing arrays become empty lists and
        // missing numbers go through Ui.Num.
        var state = await engine.Request("futures_state", new JsonObject { ["account"] = account });
        var currency = Ui.Str(state?["currency"]);
        var open = state?["open"]?.AsArray().Select(p => p!).ToList() ?? [];
        var closed = state?["closed"]?.AsArray().Select(p => p!).ToList() ?? [];
        var available = Ui.Num(state?["available"]);
        var floating = Ui.Num(state?["floating"]);
        var risk = Opt(state?["risk"]);

        content.Children.Add(Ui.Card(Figures(
            new Fig("客户权益", Ui.Money(Ui.Num(state?["equity"]), currency), null),
            new Fig("保证金占用", Ui.Money(Ui.Num(state?["margin"]), currency), null),
            new Fig("可用资金", Ui.Money(available, currency), available < 0 ? Ui.Red : null),
            new Fig("风险度", Percent(state?["risk"]), risk >= 80 ? Ui.Red : null),
            new Fig("浮动盈亏", Signed(floating, currency), Ui.GainLoss(floating)),
            new Fig("持仓", $"{open.Count} 个", null))));
        var add = new Button { Content = "开仓…", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
        add.Click += async (_, _) => { if (await OpenPosition(engine, add.XamlRoot, account)) await saved(); };
        // Settlement needs at least one open position, and the dialog is given this render's
        // snapshot of them.
        var settle = new Button { Content = "结算…", IsEnabled = open.Count > 0 };
        ToolTipService.SetToolTip(settle, "按交易所结算价逐日盯市：把上次结算以来的盈亏记进账户");
        settle.Click += async (_, _) => { if (await Settle(engine, settle.XamlRoot, open, currency)) await saved(); };
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        bar.Children.Add(add);
        bar.Children.Add(settle);
        content.Children.Add(bar);

        StackPanel positions = new() { Spacing = 14 };
        // An empty position list still gets a card with a "no positions" line, so the layout stays
        // the same.
        if (open.Count == 0) positions.Children.Add(Ui.Secondary("没有持仓。", 13));
        foreach (var p in open)
            positions.Children.Add(PositionRow(engine, p, currency, saved));
        content.Children.Add(Ui.Card(positions));

        if (closed.Count > 0)
        {
            content.Children.Add(Ui.Text("最近平仓", 16, true));
            StackPanel stack = new() { Spacing = 12 };
            foreach (var c in closed)
            {
                // Closed rows show the gain since opening as reported by the engine; the name
                // suffix appears only when non-empty.
                decimal since = Ui.Num(c["since_open"]);
                TextBlock gain = Ui.Right(Ui.Text(Signed(since, currency), 14, color: Ui.Solid(Ui.GainLoss(since))));
                gain.VerticalAlignment = VerticalAlignment.Center;
                var view = Two(
                    Ui.Str(c["symbol"]) + (Ui.Str(c["name"]).Length > 0 ? " " + Ui.Str(c["name"]) : ""),
                    $"{Ui.Str(c["direction_title"])} {N(Ui.Num(c["lots"]), 2)} · {N(Ui.Num(c["open_price"]), 5)} → {(c["close_price"] is not null ? N(Ui.Num(c["close_price"]), 5) : "—")}"
                    + (c["close_date"] is not null ? " · " + Ui.Str(c["close_date"]) : ""),
                    false);
                stack.Children.Add(Ui.Row([Ui.Star(), GridLength.Auto], view, gain));
            }
            content.Children.Add(Ui.Card(stack));
        }
        content.Children.Add(Wrapped(Ui.Secondary(
            "开仓手续费、每次结算的盈亏和平仓都记成这个账户的收入或支出，账户余额就是已结算的权益；「最新价」只用来显示浮动盈亏，结算后清空。" +
            "只记保证金进出和盈亏的话，直接用转账和收支记即可。「最近平仓」是开仓以来的价差盈亏，不含手续费。", 12)));
    }

    static Grid PositionRow(Engine engine, JsonNode p, string currency, Func<Task> saved)
    {
        // Forex positions hide the name, show pip value and swap totals, and get an extra swap
        // action.
        var forex = p["forex"]?.GetValue<bool>() ?? false;
        var longSide = Ui.Str(p["direction"]) == "long";
        var floating = Ui.Num(p["floating"]);
        var info = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
        info.Children.Add(Ui.Text(Ui.Str(p["symbol"]) + (!forex && Ui.Str(p["name"]).Length > 0 ? " " + Ui.Str(p["name"]) : ""), 14, true));
        // Long positions are drawn red and short positions green.
        info.Children.Add(Ui.Text($"{Ui.Str(p["direction_title"])} {N(Ui.Num(p["lots"]), 2)} 手 @ {N(Ui.Num(p["open_price"]), 5)}",
            12, color: Ui.Solid(longSide ? Ui.Red : Ui.Green)));
        info.Children.Add(Wrapped(Ui.Secondary($"结算 {(p["settle_price"] is not null ? N(Ui.Num(p["settle_price"]), 5) : "—")} · 最新 {(p["last_price"] is not null ? N(Ui.Num(p["last_price"]), 5) : "—")}", 12)));
        if (forex)
            info.Children.Add(Wrapped(Ui.Secondary($"外汇 · 每点 {(p["pip_value"] is not null ? N(Ui.Num(p["pip_value"]), 2) : "—")}" +
                (p["swap_total"] is not null ? $" · 隔夜利息 {N(Ui.Num(p["swap_total"]), 2)}" : ""), 12)));
        var summary = Two(Signed(floating, currency), "保证金 " + N(Ui.Num(p["margin"]), 2), true, Ui.GainLoss(floating));

        var more = new Button { Content = new SymbolIcon(Symbol.More), VerticalAlignment = VerticalAlignment.Center };
        ToolTipService.SetToolTip(more, forex ? "改最新价、平仓、隔夜利息" : "改最新价、平仓");
        var menu = new MenuFlyout();

        // Every action opens a dialog against the button's XamlRoot and redraws only when the
        // dialog saved.
        void Action(string text, Func<XamlRoot, Task<bool>> run)
        {
            var item = new MenuFlyoutItem { Text = text };
            item.Click += async (_, _) => { if (await run(more.XamlRoot)) await saved(); };
            menu.Items.Add(item);
        }
        Action("改最新价…", root => SetLastPrice(engine, root, p));
        Action("平仓…", root => ClosePosition(engine, root, p, currency));
        if (forex)
        {
            Action("隔夜利息…", root => Swap(engine, root, p));
        }
        more.Flyout = menu;
        var row = Ui.Row([Ui.Star(), GridLength.Auto, GridLength.Auto], info, summary, more);
        // A transparent brush makes the whole row hit-testable, so the double-tap and right-click
        // menu work over empty space and not just over text.
        row.Background = Ui.Solid(Colors.Transparent);
        // The same flyout serves both the "more" button and the row's context menu.
        row.ContextFlyout = menu;
        // Double-tapping a row is a shortcut for editing its latest price.
        row.DoubleTapped += async (_, _) => { if (await SetLastPrice(engine, row.XamlRoot, p)) await saved(); };
        return row;
    }

    /// <summary>持仓的一行说明：方向、手数和开仓价。</summary>
    static string PositionTitle(JsonNode p) =>
        $"{Ui.Str(p["direction_title"])} {N(Ui.Num(p["lots"]), 2)} @ {N(Ui.Num(p["open_price"]), 5)}";

    /// <summary>从一个价格到另一个价格的盈亏，空头取反。</summary>
    internal static decimal Pnl(JsonNode p, decimal from, decimal to) =>
        (to - from) * Ui.Num(p["lots"]) * Ui.Num(p["multiplier"]) * (Ui.Str(p["direction"]) == "long" ? 1 : -1);

    /// <summary>上次结算价；没结算过时用开仓价。</summary>
    internal static decimal Reference(JsonNode p) =>
        p["settle_price"] is not null ? Ui.Num(p["settle_price"]) : Ui.Num(p["open_price"]);

    /// <summary>开仓：期货按合约乘数和保证金比例，外汇按每手合约量和杠杆。</summary>
    public static async Task<bool> OpenPosition(Engine engine, XamlRoot root, string account)
    {
        // Futures and forex share one form; Refresh shows only the fields that apply to the
        // selected kind.
        Option[] kinds = [new("期货", ""), new("外汇保证金", "forex")];
        var kind = new ComboBox { Width = 300, ItemsSource = kinds, SelectedItem = kinds[0] };
        var symbol = new TextBox { Width = 300, PlaceholderText = "如 rb2605、IF2612" };
        var pair = new TextBox { Width = 300, PlaceholderText = "如 EURUSD、USDJPY" };
        var name = new TextBox { Width = 300, PlaceholderText = "选填" };
        Option[] directions = [new("买入开仓（多）", "long"), new("卖出开仓（空）", "short")];
        var direction = new ComboBox { Width = 300, ItemsSource = directions, SelectedItem = directions[0] };
        var lots = Ui.Number(1, 2, 300);
        var price = Ui.Number(null, 4, 300);
        // Multiplier and margin percent start from the last futures values used in this process,
        // which default to 10.
        var multiplier = Ui.Number((double)lastMultiplier, 0, 300);
        var marginPercent = Ui.Number((double)lastMargin, 2, 300);
        // Forex defaults are 100,000 units per lot and leverage 100.
        var contract = Ui.Number(100000, 0, 300);
        var leverage = Ui.Number(100, 0, 300);
        var fee = Ui.Number(null, 2, 300);
        var date = DateBox();
        var summary = Wrapped(Ui.Secondary("", 13), 300);
        var hint = Wrapped(Ui.Secondary("", 12), 420);
        var form = Ui.Form(out var add, 124);
        add("品种", kind);
        add("合约代码 *", symbol);
        add("货币对 *", pair);
        add("名称", name);
        add("方向", direction);
        add("手数 *", lots);
        add("开仓价 *", price);
        add("合约乘数 *", multiplier);
        add("保证金比例（%）", marginPercent);
        add("每手合约量 *", contract);
        add("杠杆", leverage);
        add("手续费", fee);
        add("日期", date);
        add("", summary);

        bool Forex() => ((Option)kind.SelectedItem).Value == "forex";
        // For forex the contract size plays the multiplier's role, so one margin and P&L formula
        // serves both kinds.
        decimal Multiplier() => Forex() ? V(contract) : V(multiplier);
        // Forex converts leverage to a percent as 100 ÷ leverage, with leverage clamped to at
        // least 1: 100 gives 1% and an empty box gives 100%. An empty futures margin box falls
        // back to 10%.
        decimal MarginPercent() => Forex() ? 100m / Math.Max(V(leverage), 1m) : Ui.Value(marginPercent) ?? 10m;
        // The code comes from whichever field applies, trimmed and upper-cased, and that same form
        // is sent to the engine.
        string Code() => (Forex() ? pair.Text : symbol.Text).Trim().ToUpperInvariant();

        void Refresh()
        {
            var fx = Forex();
            symbol.Visibility = name.Visibility = multiplier.Visibility = marginPercent.Visibility =
                fx ? Visibility.Collapsed : Visibility.Visible;
            pair.Visibility = contract.Visibility = leverage.Visibility = fx ? Visibility.Visible : Visibility.Collapsed;
            hint.Text = fx
                ? "外汇：标准手 10 万单位，迷你手填 0.1，微型手 0.01；保证金和盈亏以报价货币计（EURUSD 是美元），账户最好用同币种。"
                : "常见乘数：股指 IF/IH 300、IC/IM 200，螺纹钢 rb 10，铁矿石 i 100，黄金 au 1000（克），原油 sc 1000。";
            // The summary is blank until both price and lots are positive.
            if (V(price) <= 0 || V(lots) <= 0)
            {
                summary.Text = "";
                return;
            }
            // Margin in use = price × lots × multiplier × percent ÷ 100; 3,500 × 1 lot × 10 at 10%
            // gives 3,500.
            summary.Text = "占用保证金 " + N(V(price) * V(lots) * Multiplier() * MarginPercent() / 100, 2);
            if (fx)
                summary.Text += "\n每点价值（报价货币） " + N((Code().EndsWith("JPY") ? 0.01m : 0.0001m) * V(lots) * Multiplier(), 4);
        }

        kind.SelectionChanged += (_, _) =>
        {
            // Switching kind resets lots to the usual default of 0.1 for forex and 1 for futures
            // before recomputing.
            lots.Value = Forex() ? 0.1 : 1;
            Refresh();
        };
        // The summary depends only on these boxes and the pair text, so only they are wired to
        // Refresh.
        foreach (var box in new[] { lots, price, multiplier, marginPercent, contract, leverage })
            box.ValueChanged += (_, _) => Refresh();
        pair.TextChanged += (_, _) => Refresh();
        Refresh();
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(form);
        stack.Children.Add(hint);
        return await Ask(root, "开仓", "开仓", stack, async () =>
        {
            var fx = Forex();
            // The checks run in form order, and the message names the field for the current kind.
            if (Code().Length == 0) return fx ? "请填货币对。" : "请填合约代码。";
            if (V(lots) <= 0 || V(price) <= 0) return "请填手数和开仓价。";
            if (Multiplier() <= 0) return fx ? "请填每手合约量。" : "请填合约乘数。";
            if (MarginPercent() <= 0) return "请填保证金比例。";
            await engine.Request("futures_open", new JsonObject
            {
                ["account"] = account,
                ["symbol"] = Code(),
                ["name"] = fx ? "" : name.Text.Trim(),
                ["direction"] = ((Option)direction.SelectedItem).Value,
                ["lots"] = V(lots),
                ["price"] = V(price),
                ["multiplier"] = Multiplier(),
                ["margin_percent"] = MarginPercent(),
                ["fee"] = V(fee),
                ["forex"] = fx,
                ["date"] = Day(date),
            });
            // Only futures values are remembered, and only after the request succeeded; a thrown
            // request skips this step.
            if (!fx)
            {
                lastMultiplier = Multiplier();
                lastMargin = MarginPercent();
            }
            return null;
        });
    }

    /// <summary>改最新价：只影响显示的浮动盈亏，不记账。</summary>
    static async Task<bool> SetLastPrice(Engine engine, XamlRoot root, JsonNode p)
    {
        // The box starts from the current latest price, or empty when there is none.
        var price = Ui.Number(p["last_price"] is not null ? (double)Ui.Num(p["last_price"]) : null, 4, 300);
        var form = Ui.Form(out var add, 100);
        add("持仓", Ui.Text(PositionTitle(p)));
        add("最新价", price);
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(form);
        stack.Children.Add(Wrapped(Ui.Secondary("「最新价」只用来显示浮动盈亏，不记账；留空则清除。", 12), 420));
        return await Ask(root, "改最新价 " + Ui.Str(p["symbol"]), "保存", stack, async () =>
        {
            // An empty box reads as 0 and is sent as price 0; the hint text presents leaving it
            // empty as clearing the price.
            await engine.Request("futures_price", new JsonObject { ["id"] = Ui.Str(p["id"]), ["price"] = V(price) });
            return null;
        });
    }

    /// <summary>逐日盯市结算：每个持仓填结算价，上次结算以来的盈亏记进账户。</summary>
    public static async Task<bool> Settle(Engine engine, XamlRoot root, List<JsonNode> open, string currency)
    {
        var date = DateBox();
        var form = Ui.Form(out var add, 124);
        add("结算日", date);
        var boxes = new List<(JsonNode Position, NumberBox Price)>();
        foreach (var p in open)
        {
            // Each position gets its own price box, prefilled with its mark price, and a live
            // preview line.
            var price = Ui.Number((double)Ui.Num(p["mark_price"]), 4, 150);
            var gain = Ui.Secondary("", 13);
            gain.VerticalAlignment = VerticalAlignment.Center;

            void Refresh()
            {
                if (V(price) <= 0)
                {
                    gain.Text = "";
                    return;
                }
                // The preview is the gain from the last settlement price, or the open price, to
                // the entered price, which matches what settlement books.
                var result = Pnl(p, Reference(p), V(price));
                gain.Text = Signed(result, currency);
                gain.Foreground = Ui.Solid(Ui.GainLoss(result));
            }

            price.ValueChanged += (_, _) => Refresh();
            Refresh();
            var line = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            line.Children.Add(price);
            line.Children.Add(gain);
            add($"{Ui.Str(p["symbol"])} {Ui.Str(p["direction_title"])} {N(Ui.Num(p["lots"]), 2)}", line);
            // Each box is kept paired with its position, so the submit step can key prices by
            // position id.
            boxes.Add((p, price));
        }
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(Wrapped(Ui.Secondary("填入每个合约当天的结算价（期货公司结算单上有）。上次结算以来的盈亏会记进账户。", 12), 420));
        stack.Children.Add(form);
        return await Ask(root, "结算（逐日盯市）", "结算", stack, async () =>
        {
            var prices = new JsonObject();
            foreach (var (position, box) in boxes)
            {
                // Only positive prices are sent, so positions left empty or at 0 are skipped in
                // this settlement.
                if (V(box) > 0) prices[Ui.Str(position["id"])] = V(box);
            }
            // At least one position must have a price before the request is made.
            if (prices.Count == 0) return "请填结算价。";
            await engine.Request("futures_settle", new JsonObject { ["prices"] = prices, ["date"] = Day(date) });
            return null;
        });
    }

    /// <summary>平仓：按平仓价和手续费算出本次入账和开仓以来的盈亏。</summary>
    public static async Task<bool> ClosePosition(Engine engine, XamlRoot root, JsonNode p, string currency)
    {
        // The close price starts at the position's mark price, so the previews appear as soon as
        // the dialog opens.
        var price = Ui.Number((double)Ui.Num(p["mark_price"]), 4, 300);
        var fee = Ui.Number(null, 2, 300);
        var date = DateBox();
        var booked = Ui.Secondary("—", 14);
        var total = Ui.Secondary("—", 14);
        var form = Ui.Form(out var add, 124);
        add("持仓", Ui.Text(PositionTitle(p)));
        add("平仓价", price);
        add("手续费", fee);
        add("日期", date);
        add("本次入账", booked);
        add("开仓以来盈亏", total);

        void Refresh()
        {
            if (V(price) <= 0)
            {
                booked.Text = total.Text = "—";
                return;
            }
            // Booked now = P&L from the reference price minus the close fee; P&L since open = P&L
            // from the open price minus the same fee. Long 1 lot, multiplier 10, opened at 3,500,
            // settled at 3,520, closed at 3,530 with fee 5: booked 95, since open 295.
            decimal now = Pnl(p, Reference(p), V(price)) - V(fee);
            decimal since = Pnl(p, Ui.Num(p["open_price"]), V(price)) - V(fee);
            booked.Text = Signed(now, currency);
            booked.Foreground = Ui.Solid(Ui.GainLoss(now));
            total.Text = Signed(since, currency);
            total.Foreground = Ui.Solid(Ui.GainLoss(since));
        }
        price.ValueChanged += (_, _) => Refresh();
        fee.ValueChanged += (_, _) => Refresh();
        Refresh();
        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(form);
        stack.Children.Add(Wrapped(Ui.Secondary("「开仓以来盈亏」未扣开仓手续费。", 12), 420));
        return await Ask(root, "平仓 " + Ui.Str(p["symbol"]), "平仓", stack, async () =>
        {
            // Only the close price is required; an empty fee is sent as 0.
            if (V(price) <= 0) return "请填平仓价。";
            await engine.Request("futures_close", new JsonObject
            {
                ["id"] = Ui.Str(p["id"]),
                ["price"] = V(price),
                ["fee"] = V(fee),
                ["date"] = Day(date),
            });
            return null;
        });
    }

    /// <summary>支付或收到隔夜利息。</summary>
    static async Task<bool> Swap(Engine engine, XamlRoot root, JsonNode p)
    {
        Option[] sides = [new("支付", "paid"), new("收到", "received")];
        var side = new ComboBox { Width = 300, ItemsSource = sides, SelectedItem = sides[0] };
        var amount = Ui.Number(null, 2, 300);
        var date = DateBox();
        var form = Ui.Form(out var add, 100);
        add("方向", side);
        add("金额", amount);
        add("日期", date);
        return await Ask(root, "隔夜利息 " + Ui.Str(p["symbol"]), "记录", form, async () =>
        {
            if (V(amount) <= 0) return "请填金额。";
            // Paid swap is sent as a negative amount and received swap as positive; the amount box
            // itself must be positive.
            bool paid = ((Option)side.SelectedItem).Value == "paid";
            await engine.Request("futures_swap", new JsonObject
            {
                ["id"] = Ui.Str(p["id"]),
                ["amount"] = paid ? -V(amount) : V(amount),
                ["date"] = Day(date),
            });
            return null;
        });
    }

    /// <summary>
    /// Remembered futures account id; empty means nothing remembered, so FuturesPage falls back to
    /// its detection steps.
    /// </summary>
    static string futuresAccount = "";
    /// <summary>
    /// Defaults for the futures open form, updated after each successful futures open.
    /// </summary>
    static decimal lastMultiplier = 10m;
    static decimal lastMargin = 10m;

    /// <summary>下拉框的一项：显示标题，取值为 Value。</summary>
    record Option(string Title, string Value)
    {
        /// <summary>
        /// ComboBox shows items through ToString, so overriding it shows the title while code reads
        /// Value.
        /// </summary>
        public override string ToString() => Title;
    }

    /// <summary>数字格里的一项：标题、数值和可选的颜色。</summary>
    record Fig(string Title, string Value, Color? Tint = null);
}
