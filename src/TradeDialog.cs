/*
 * Two modal dialogs drive the engine: one records or edits an investment trade, the other sets a
 * security's price by hand. Show first loads accounts and securities from the engine. It then
 * fills the controls from an existing trade or from the passed defaults and hooks every input to a
 * shared Refresh, which shows or hides fields by trade side and recomputes the cash summary. On
 * Save it checks the input, builds a JSON object holding only the fields that side uses, and calls
 * add_trade or update_trade. A deferral keeps the dialog waiting for the engine, and any error
 * appears in the red message line with the dialog left open; SetPrice follows the same save
 * pattern with set_price.
 */
namespace Zalvavio;

using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;

/// <summary>投资交易录入框。</summary>
internal static class TradeDialog
{
    /// <summary>
    /// Pairs a display title with the value sent to the engine; ToString returns Title so combo
    /// boxes show the title. The constructor takes Title first, while the tuple arrays below list
    /// Value first.
    /// </summary>
    record Option(string Title, string Value)
    {
        public override string ToString() => Title;
    }

    /// <summary>
    /// The first entry, "buy", is the fallback when an incoming side matches none of these.
    /// </summary>
    public static readonly (string Value, string Title)[] Sides =
    [
        ("buy", "买入/申购"),
        ("sell", "卖出/赎回"),
        ("dividend", "现金分红"),
        ("reinvest", "红利再投资"),
        ("bonus", "送股/红股"),
    ];

    /// <summary>
    /// GuessKind must only return a Value present here, because the lookup in the TextChanged
    /// handler uses First and would throw on a miss.
    /// </summary>
    static readonly Option[] Kinds =
    [
        new("股票", "stock"), new("基金", "fund"), new("债券", "bond"), new("其他", "other"),
    ];

    /// <summary>
    /// Position matters: gain_to_cost true selects index 1 (cost) and false selects index 0
    /// (income) when the booking box is built.
    /// </summary>
    public static readonly (bool Value, string Title)[] GainBookings =
    [
        (false, "投资收益"),
        (true, "摊薄成本"),
    ];

    static readonly string[] InvestmentKinds = ["securities", "fund", "moneyFund"];

    /// <summary>保存返回 true；修改时传入 existing。</summary>
    public static async Task<bool> Show(
        Engine engine, XamlRoot root, JsonNode? existing = null,
        string side = "buy", string? account = null,
        string? security = null, decimal? price = null
    )
    {
        // Hidden accounts are filtered out before the split into investment and cash accounts.
        var accounts = await engine.Call("list_accounts");
        var all = (accounts?["accounts"]?.AsArray() ?? [])
            .Where(a => a == null || !(a["hidden"]?.GetValue<bool>() ?? false))
            .ToList();
        // Title and value are both the account name, so the trade object refers to accounts by
        // name.
        var investments = all.Where(a => InvestmentKinds.Contains(Ui.Str(a!["kind"])))
            .Select(a => new Option(Ui.Str(a!["name"]), Ui.Str(a!["name"]))).ToList();
        // Without an investment account the form cannot be filled, so this explains why and
        // returns false without showing the form.
        if (investments.Count == 0)
        {
            await new Dialog
            {
                XamlRoot = root, Title = "还没有投资账户",
                Content = "先在「新增账户」里建一个证券或基金账户，再记投资交易。",
                CloseButtonText = "好",
            }.ShowAsync();
            return false;
        }

        // The empty value stands for "same as the investment account" and is replaced by that
        // account's name when saving.
        var cashOptions = new List<Option> { new("同投资账户", "") };
        // Investment accounts and the receivable, payable and asset kinds are left out as funding
        // sources.
        cashOptions.AddRange(all.Where(a => !InvestmentKinds.Contains(Ui.Str(a!["kind"]))
                && Ui.Str(a!["kind"]) is not ("receivable" or "payable" or "asset"))
            .Select(a => new Option(Ui.Str(a!["name"]), Ui.Str(a!["name"]))));

        var sec = await engine.Call("list_securities");
        var securities = (sec?["securities"]?.AsArray() ?? [])
            .Select(x => (Code: Ui.Str(x!["code"]), Name: Ui.Str(x!["name"]))).ToList();

        // When editing, the stored side wins over the side parameter.
        var sideIn = existing == null ? side : Ui.Str(existing["side"]);
        var sideBox = new ComboBox { Width = 300, ItemsSource = Sides.Select(x => new Option(x.Title, x.Value)).ToList() };
        sideBox.SelectedItem = ((List<Option>)sideBox.ItemsSource).FirstOrDefault(o => o.Value == sideIn)
            ?? ((List<Option>)sideBox.ItemsSource)[0];
        // An existing date is parsed with the invariant culture; a missing or unparsable one falls
        // back to today.
        var date = new CalendarDatePicker
        {
            Width = 300,
            Date = DateTime.TryParse(Ui.Str(existing?["date"]), System.Globalization.CultureInfo.InvariantCulture, out var d)
                ? d : DateTime.Today,
        };
        var accountIn = existing == null ? account : Ui.Str(existing["account"]);
        var accountBox = new ComboBox { Width = 300, ItemsSource = investments };
        accountBox.SelectedItem = investments.FirstOrDefault(o => o.Value == accountIn) ?? investments[0];
        // A stored cash account equal to the investment account maps back to the empty "same"
        // option, so editing shows it the way it was entered.
        var cashName = existing == null ? ""
            : Ui.Str(existing["cash_account"]) == Ui.Str(existing["account"]) ? "" : Ui.Str(existing["cash_account"]);
        var cashBox = new ComboBox { Width = 300, ItemsSource = cashOptions };
        cashBox.SelectedItem = cashOptions.FirstOrDefault(o => o.Value == cashName) ?? cashOptions[0];

        var codeIn = existing == null ? security : Ui.Str(existing["security_code"]);
        // With no match, seed is the default tuple whose Code is null, and the box shows the raw
        // code or stays empty.
        var seed = securities.FirstOrDefault(s => s.Code == codeIn);
        var securityBox = new AutoSuggestBox
        {
            Width = 300,
            PlaceholderText = "输入代码或名称，如 600519",
            Text = seed.Code == null ? codeIn ?? "" : Label(seed),
        };
        var newName = new TextBox { Width = 300, PlaceholderText = "新证券的名称" };
        var newKind = new ComboBox { Width = 300, ItemsSource = Kinds, SelectedItem = Kinds[0] };
        var shares = Ui.Number(existing == null ? null : (double)Ui.Num(existing["shares"]), 2);
        // A new trade takes the price argument; an existing zero price, like zero fee and cash
        // below, is shown as an empty box.
        var priceBox = Ui.Number(existing == null
            ? (price is { } p ? (double)p : null)
            : Ui.Num(existing["price"]) == 0 ? null : (double)Ui.Num(existing["price"]), 4);
        var fee = Ui.Number(existing != null && Ui.Num(existing["fee"]) != 0 ? (double)Ui.Num(existing["fee"]) : null, 2);
        var cash = Ui.Number(existing != null && Ui.Num(existing["cash_amount"]) != 0 ? (double)Ui.Num(existing["cash_amount"]) : null, 2);
        var gainOptions = GainBookings.Select(b => new Option(b.Title, b.Value ? "cost" : "income")).ToList();
        var booking = new ComboBox
        {
            Width = 300,
            ItemsSource = gainOptions,
            SelectedItem = gainOptions[(existing?["gain_to_cost"]?.GetValue<bool>() ?? false) ? 1 : 0],
        };
        ToolTipService.SetToolTip(booking,
            "投资收益：卖出盈亏和分红计入投资收益；摊薄成本：冲减这只证券的持仓成本，不计收益（照财智8）");
        var note = new TextBox { Width = 300, Text = Ui.Str(existing?["note"]) };
        var total = Ui.Secondary("", 13);
        var message = Ui.Text("", 13, false, Ui.Solid(Ui.Red));
        message.TextWrapping = TextWrapping.Wrap;

        // A security counts as new when the typed text resolves to a non-empty code absent from
        // the ledger list; this decides the name and kind fields and the extra fields on save.
        bool IsNew()
        {
            var c = Code();
            return c.Length > 0 && !securities.Any(s => s.Code == c);
        }

        // Shares are hidden for dividends, price for dividends and bonus shares, fee for bonus
        // shares; the cash amount shows only for dividends, and the booking choice only for sell
        // and dividend.
        void Refresh()
        {
            var s = ((Option)sideBox.SelectedItem).Value;
            var isNew = IsNew();
            newName.Visibility = newKind.Visibility = isNew ? Visibility.Visible : Visibility.Collapsed;
            shares.Visibility = s == "dividend" ? Visibility.Collapsed : Visibility.Visible;
            priceBox.Visibility = s is "dividend" or "bonus" ? Visibility.Collapsed : Visibility.Visible;
            cash.Visibility = s == "dividend" ? Visibility.Visible : Visibility.Collapsed;
            fee.Visibility = s == "bonus" ? Visibility.Collapsed : Visibility.Visible;
            booking.Visibility = s is "sell" or "dividend" ? Visibility.Visible : Visibility.Collapsed;

            // Empty boxes count as 0. Example: sell 100 shares at 12.5 with fee 5 gives value 1250
            // and delta 1245 (increase); a buy of the same gives delta -1255 (decrease 1,255.00).
            var value = s == "dividend" ? Number(cash) : Number(shares) * Number(priceBox);
            var feeValue = s == "bonus" ? 0 : Number(fee);
            // Reinvestment moves only the fee out of cash, and bonus shares move nothing.
            var delta = s switch
            {
                "buy" => -(value + feeValue),
                "sell" => value - feeValue,
                "dividend" => value - feeValue,
                "reinvest" => -feeValue,
                _ => 0,
            };
            total.Text = s == "bonus" ? "送股不动资金。"
                : $"成交额 {value:#,##0.00}　资金{(delta < 0 ? "减少" : "增加")} {Math.Abs(delta):#,##0.00}";
        }

        // Resolves the text by matching a full label, a code ignoring case, or an exact name; with
        // no match the trimmed text itself is returned, so unknown input is treated as a new code.
        string Code()
        {
            var t = securityBox.Text.Trim();
            return securities.FirstOrDefault(s => Label(s) == t
                || s.Code.Equals(t, StringComparison.OrdinalIgnoreCase) || s.Name == t).Code ?? t;
        }

        securityBox.TextChanged += (box, e) =>
        {
            // Suggestions are rebuilt only for typed input; text set by SuggestionChosen skips
            // this but still refreshes.
            if (e.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
            {
                var q = box.Text.Trim();
                // Offers up to 12 labels whose code contains the query ignoring case, or whose
                // name contains it.
                box.ItemsSource = q.Length == 0 ? null
                    : securities.Where(s => s.Code.Contains(q, StringComparison.OrdinalIgnoreCase)
                        || s.Name.Contains(q)).Take(12).Select(s => Label(s)).ToList();
                // The kind is guessed only while the new-security fields are still hidden, that is
                // when the text first becomes unknown, so a kind picked by hand is not overwritten
                // by later typing.
                if (IsNew() && newKind.Visibility == Visibility.Collapsed)
                {
                    newKind.SelectedItem = Kinds.First(k => k.Value == GuessKind(Code()));
                }
            }
            Refresh();
        };
        // The chosen label is written back as text, and Code resolves it through the label match.
        securityBox.SuggestionChosen += (box, e) => { box.Text = (string)e.SelectedItem; Refresh(); };
        sideBox.SelectionChanged += (_, _) => Refresh();
        foreach (var box in new[] { shares, priceBox, fee, cash })
        {
            box.ValueChanged += (_, _) => Refresh();
        }
        // Sets the initial visibilities and summary before the dialog opens.
        Refresh();

        var form = Ui.Form(out var add, 84);
        add("类型", sideBox);
        add("日期", date);
        add("投资账户 *", accountBox);
        add("资金账户", cashBox);
        add("证券 *", securityBox);
        add("名称 *", newName);
        add("证券类型", newKind);
        add("份额 *", shares);
        add("价格 *", priceBox);
        add("分红金额 *", cash);
        add("手续费", fee);
        add("盈亏记为", booking);
        add("备注", note);
        add("", total);

        var stack = new StackPanel { Spacing = 10 };
        stack.Children.Add(Ui.DialogScroll(form, root));
        stack.Children.Add(message);

        var dialog = new Dialog
        {
            XamlRoot = root,
            Title = existing == null ? "记一笔投资交易" : "修改投资交易",
            Content = stack,
            PrimaryButtonText = "保存",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
        };
        dialog.PrimaryButtonClick += async (_, e) =>
        {
            // The deferral holds the dialog until the engine call ends; the finally block
            // completes it on every path, early returns included.
            var deferral = e.GetDeferral();
            try
            {
                var s = ((Option)sideBox.SelectedItem).Value;
                var code = Code();
                // Setting Cancel keeps the dialog open so the message can be read and the input
                // corrected.
                if (code.Length == 0)
                {
                    message.Text = "请输入证券代码。";
                    e.Cancel = true;
                    return;
                }
                if (IsNew() && newName.Text.Trim().Length == 0)
                {
                    message.Text = $"账本里还没有「{code}」，请填它的名称。";
                    e.Cancel = true;
                    return;
                }
                var dto = new JsonObject
                {
                    ["side"] = s,
                    ["date"] = Periods.Day((date.Date ?? DateTimeOffset.Now).Date),
                    ["account"] = ((Option)accountBox.SelectedItem).Value,
                    ["cash_account"] = ((Option)cashBox.SelectedItem).Value is { Length: > 0 } c
                        ? c : ((Option)accountBox.SelectedItem).Value,
                    ["security"] = code,
                    ["note"] = note.Text.Trim(),
                };
                if (IsNew())
                {
                    dto["security_name"] = newName.Text.Trim();
                    dto["security_kind"] = ((Option)newKind.SelectedItem).Value;
                }
                // Fields follow the visibility rules of Refresh; NumberNode turns an empty box
                // into a null value rather than omitting the key.
                if (s != "dividend")
                {
                    dto["shares"] = NumberNode(shares);
                }
                if (s is not ("dividend" or "bonus"))
                {
                    dto["price"] = NumberNode(priceBox);
                }
                if (s == "dividend")
                {
                    dto["cash_amount"] = NumberNode(cash);
                }
                // Bonus shares always send a zero fee, and an empty fee box also sends zero.
                dto["fee"] = s == "bonus" ? JsonValue.Create(0m) : NumberNode(fee) ?? JsonValue.Create(0m);
                // gain_to_cost is sent only for the sides where the booking box is visible.
                if (s is "sell" or "dividend")
                {
                    dto["gain_to_cost"] = ((Option)booking.SelectedItem).Value == "cost";
                }
                if (existing != null)
                {
                    // The stored id tells update_trade which trade to replace.
                    dto["id"] = Ui.Str(existing["id"]);
                }
                await engine.Call(existing == null ? "add_trade" : "update_trade", dto);
            }
            catch (Exception ex)
            {
                // Any engine failure is shown and the dialog stays open instead of closing as
                // saved.
                message.Text = ex.Message;
                e.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };
        // Primary is returned only when the save handler did not cancel, so true means the engine
        // accepted the trade.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>
    /// Examples: "600519.SH" contains a dot, giving stock; "159915" and "510300" give fund;
    /// "113050" gives bond; "000001" falls through to stock.
    /// </summary>
    static string GuessKind(string code) => code.Contains('.') ? "stock"
        : code.StartsWith("15") || code.StartsWith("16") || code.StartsWith('5') ? "fund"
        : code.StartsWith("11") || code.StartsWith("12") ? "bond" : "stock";
    /// <summary>
    /// The same label format serves as suggestion text and as a match key in Code, so the two must
    /// stay identical.
    /// </summary>
    static string Label((string Code, string Name) s) => $"{s.Name}（{s.Code}）";
    /// <summary>
    /// A NaN value means the box is empty.
    /// </summary>
    static JsonNode? NumberNode(NumberBox box) => double.IsNaN(box.Value) ? null : JsonValue.Create((decimal)box.Value);
    /// <summary>
    /// Empty counts as zero so the summary can always be computed.
    /// </summary>
    static decimal Number(NumberBox box) => double.IsNaN(box.Value) ? 0 : (decimal)box.Value;

    /// <summary>手填一只证券的现价。</summary>
    public static async Task<bool> SetPrice(Engine engine, XamlRoot root, string code, string name, decimal? current)
    {
        var price = Ui.Number(current == null ? null : (double)current, 4, 300);
        var date = new CalendarDatePicker { Width = 300, Date = DateTime.Today };
        var message = Ui.Text("", 13, false, Ui.Solid(Ui.Red));
        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(Ui.Secondary($"{name}（{code}）　自动更新不到的证券（如理财、未上市基金）可以在这里手动记价格。", 12));
        ((TextBlock)panel.Children[0]).TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(Ui.Text("价格", 14));
        panel.Children.Add(price);
        panel.Children.Add(Ui.Text("日期", 14));
        panel.Children.Add(date);
        panel.Children.Add(message);
        var dialog = new Dialog { XamlRoot = root, Title = "修改现价", Content = panel,
            PrimaryButtonText = "保存", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Primary };
        dialog.PrimaryButtonClick += async (_, e) =>
        {
            var deferral = e.GetDeferral();
            try
            {
                // Rejects an empty, zero or negative price before calling the engine.
                if (double.IsNaN(price.Value) || price.Value <= 0)
                {
                    message.Text = "请输入大于 0 的价格。";
                    e.Cancel = true;
                    return;
                }
                // by_hand marks the price as entered manually rather than fetched.
                await engine.Call("set_price", new JsonObject
                {
                    ["security"] = code, ["price"] = (decimal)price.Value,
                    ["date"] = Periods.Day((date.Date ?? DateTimeOffset.Now).Date),
                    ["by_hand"] = true,
                });
            }
            catch (Exception ex)
            {
                message.Text = ex.Message;
                e.Cancel = true;
            }
            finally
            {
                deferral.Complete();
            }
        };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }
}
