/*
 * Builds the WinUI pages for ledger settings and reference data: income and expense categories,
 * ledger name, file location and password, month start day, base currency, foreign exchange rates,
 * and people and institutions. Every change goes to the engine as a named call with a JSON
 * argument. The page is then rebuilt from fresh engine data rather than patched in place.
 * Categories() and Ledger() each keep their state in local variables and local functions that the
 * event handlers capture. The helpers at the end lay out rows and cards, look up currency names,
 * labels and fallback rates, and fetch reference rates over HTTP and invert them.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using Windows.System;

namespace Zalvavio;

/// <summary>
/// 账本与基础资料：账簿名称、收支项目、成员、机构。
/// </summary>
internal static class MasterData
{
    /// <summary>
    /// 一个页面：标题和操作固定在上面，内容在下面。
    /// <para>
    /// 操作放在内容外面，内容再长也看得见怎么退出、怎么保存。
    /// 内容区是一张白底卡片，避免直接贴在底色上时看不出边界。
    /// </para></summary>
    private static Grid Page(string title, UIElement[] actions, UIElement body)
    {
        // Action TextBlocks are centred vertically so plain labels line up with the buttons beside
        // them in the horizontal bar.
        var bar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var a in actions)
        {
            if (a is TextBlock text) text.VerticalAlignment = VerticalAlignment.Center;
            bar.Children.Add(a);
        }
        var head = new StackPanel { Spacing = 10, Margin = new Thickness(28, 18, 28, 10) };
        head.Children.Add(Ui.Text(title, Ui.TitleSize, strong: true));
        head.Children.Add(bar);

        var grid = new Grid();
        grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        // The header row is sized to its content and the star row takes the rest of the height, so
        // the card fills the page below the header.
        grid.RowDefinitions.Add(new RowDefinition { Height = Ui.Star() });
        var card = Ui.Card(body, 4);
        card.Margin = new Thickness(28, 0, 28, 16);
        Grid.SetRow(card, 1);
        grid.Children.Add(head);
        grid.Children.Add(card);
        return grid;
    }

    // ---- 通用操作 ----

    /// <summary>删除之类需要确认的操作。</summary>
    public static Task<bool> Confirm(XamlRoot root, string title, string text) => Ui.Ask(root, title, text, "删除", "取消");

    /// <summary>
    /// Shows the exception message in a single-button dialog; callers await it, so their code after
    /// the catch runs only once the dialog is closed.
    /// </summary>
    public static async Task Fail(XamlRoot root, Exception e)
    {
        var dialog = new Dialog
        {
            XamlRoot = root,
            Title = "没有完成",
            Content = e.Message,
            CloseButtonText = "好",
        };
        await dialog.ShowAsync();
    }

    // ---- 收支项目 ----

    /// <summary>
    /// 支出 / 收入两组项目，每组按一级、子项目的顺序摆开。
    /// </summary>
    public static async Task<UIElement> Categories(Engine engine)
    {
        // The two toggle buttons act as tabs, and Kind() reads the income tab to decide which kind
        // every load, new item and dialog title uses.
        var tabExpense = new ToggleButton { Content = "支出", IsChecked = true, MinWidth = 72 };
        var tabIncome = new ToggleButton { Content = "收入", MinWidth = 72 };
        var list = new ListView { SelectionMode = ListViewSelectionMode.Single };
        var add = new Button { Content = "＋ 新增项目" };
        var addChild = new Button { Content = "新增子项目" };
        var edit = new Button { Content = "修改" };
        var delete = new Button { Content = "删除" };

        // Holds every category of both kinds from the last load; reassigned on each Load and read
        // by the edit, add-child and delete handlers.
        var all = new List<Cat>();
        string Kind() => tabIncome.IsChecked == true ? "income" : "expense";
        // Each list row is a Grid whose Tag holds its Cat (see Row), so the selection maps back to
        // the record.
        Cat? Selected() => (list.SelectedItem as FrameworkElement)?.Tag as Cat;

        async Task Load()
        {
            var o = await engine.Call("list_categories");
            // A missing categories array yields an empty list; a missing hidden flag means not
            // hidden.
            all = (o?["categories"]?.AsArray() ?? []).Select(c =>
            {
                var path = Ui.Str(c!["path"]);
                // Only the text before the first " › " is kept as the parent name; for "Food ›
                // Breakfast" cut is 4 and Parent is "Food". A path with no separator gives null,
                // so the item is top-level.
                var cut = path.IndexOf(" › ", StringComparison.Ordinal);
                return new Cat(Ui.Str(c!["id"]), Ui.Str(c!["name"]), Ui.Str(c!["kind"]),
                    cut > 0 ? path[..cut] : null, c["hidden"]?.GetValue<bool>() ?? false, (int)Ui.Num(c!["used"]));
            }).ToList();
            list.Items.Clear();
            // Lists each top-level item of the current kind, followed at once by its children. A
            // child is matched to its parent by name and kind, so a child whose parent name
            // matches no top-level item of this kind is not listed.
            foreach (var p in all.Where(c => c.Kind == Kind() && c.Parent is null))
            {
                list.Items.Add(Row(p, child: false));
                foreach (var child in all.Where(c => c.Kind == Kind() && c.Parent == p.Name))
                    list.Items.Add(Row(child, child: true));
            }
        }

        async Task Edit(Cat? existing, Cat? parent)
        {
            var name = new TextBox { Header = "名称", Text = existing?.Name ?? "", Width = 300 };
            // Offers only top-level items of the same kind as parents, leaving out the item being
            // edited, so an item can't be made its own parent.
            var others = all.Where(c => c.Kind == (existing?.Kind ?? Kind()) && c.Parent is null && c.Id != existing?.Id)
                .Select(c => c.Name).ToList();
            var parentBox = new ComboBox
            {
                Header = "上级项目",
                Width = 300,
                ItemsSource = new[] { "（无，作为一级项目）" }.Concat(others).ToList(),
            };
            var current = parent?.Name ?? existing?.Parent;
            // The existing parent is preselected only if it is still in the offered list;
            // otherwise the placeholder, meaning top level, is chosen.
            parentBox.SelectedItem = current is not null && others.Contains(current) ? current
                : "（无，作为一级项目）";
            var hidden = new CheckBox { Content = "隐藏（不再出现在选择列表里，已有流水不受影响）", IsChecked = existing?.Hidden ?? false };
            var message = Ui.Text("", 13, foreground: Ui.Solid(Ui.Red));

            var panel = new StackPanel { Spacing = 12 };
            panel.Children.Add(name);
            panel.Children.Add(parentBox);
            // The hidden checkbox is only shown when editing; new items are saved without a hidden
            // flag.
            if (existing is not null) panel.Children.Add(hidden);
            panel.Children.Add(message);

            var dialog = new Dialog { XamlRoot = list.XamlRoot, Title = existing is null ? (Kind() == "income" ? "新增收入项目" : "新增支出项目") : "修改收支项目", Content = panel, PrimaryButtonText = "保存", CloseButtonText = "取消", DefaultButton = ContentDialogButton.Primary };
            dialog.PrimaryButtonClick += async (_, e) =>
            {
                // The deferral holds the dialog open until the engine call finishes; setting
                // Cancel keeps it open so the message can be read and the input fixed.
                var deferral = e.GetDeferral();
                try
                {
                    if (string.IsNullOrWhiteSpace(name.Text)) { message.Text = "请输入名称。"; e.Cancel = true; return; }
                    var args = new JsonObject
                    {
                        ["name"] = name.Text.Trim(),
                        ["kind"] = existing?.Kind ?? Kind(),
                        ["parent"] = parentBox.SelectedItem is string s && !s.StartsWith('（') ? s : null,
                    };
                    // Without an id the engine call is treated as a new item; with one it updates
                    // the existing item and its hidden flag.
                    if (existing is not null)
                    {
                        args["id"] = existing.Id;
                        args["hidden"] = hidden.IsChecked == true;
                    }
                    await engine.Call("save_category", args);
                }
                catch (Exception ex) { message.Text = ex.Message; e.Cancel = true; }
                finally { deferral.Complete(); }
            };
            // The list reloads only after a successful save; closing with Cancel leaves it as it
            // was.
            if (await dialog.ShowAsync() == ContentDialogResult.Primary) await Load();
        }

        // Each handler forces its own tab checked and the other unchecked, so clicking the
        // already-active tab doesn't leave both unchecked.
        tabExpense.Click += async (_, _) => { tabExpense.IsChecked = true; tabIncome.IsChecked = false; await Load(); };
        tabIncome.Click += async (_, _) => { tabIncome.IsChecked = true; tabExpense.IsChecked = false; await Load(); };
        add.Click += async (_, _) => await Edit(null, null);
        addChild.Click += async (_, _) =>
        {
            var p = Selected();
            // If a child row is selected, its top-level parent is looked up by name and kind, so
            // "add child" works from either level.
            var parent = p is null ? null : p.Parent is null ? p
                : all.FirstOrDefault(c => c.Name == p.Parent && c.Kind == p.Kind && c.Parent is null);
            if (parent is null) { await Fail(list.XamlRoot, new Exception("先在列表里选中一个一级项目。")); return; }
            await Edit(null, parent);
        };
        edit.Click += async (_, _) => { if (Selected() is { } c) await Edit(c, null); };
        list.DoubleTapped += async (_, _) => { if (Selected() is { } c) await Edit(c, null); };
        delete.Click += async (_, _) =>
        {
            if (Selected() is not { } c) return;
            // The prompt warns about how many transactions use the item, and adds a note when a
            // top-level item still has children of the same kind.
            var text = c.Used > 0
                ? $"有 {c.Used} 笔流水用了「{c.Name}」，删除后它们变为未分类。"
                : $"删除「{c.Name}」？";
            if (c.Parent is null && all.Any(x => x.Parent == c.Name && x.Kind == c.Kind))
                text += "它的子项目会上移成一级项目。";
            if (!await Confirm(list.XamlRoot, "删除收支项目", text)) return;
            // On success the list reloads; on failure the error dialog is shown and the list keeps
            // its current rows.
            try { await engine.Call("delete_category", new JsonObject { ["category"] = c.Id }); await Load(); }
            catch (Exception e) { await Fail(list.XamlRoot, e); }
        };

        await Load();
        // The empty Border is a 12-pixel gap between the tabs and the edit buttons.
        return Page("收支项目",
            [tabExpense, tabIncome, new Border { Width = 12 }, add, addChild, edit, delete], list);
    }

    /// <summary>
    /// Parent holds the parent's name, not its id, and Used is the transaction count shown in the
    /// row and in the delete prompt.
    /// </summary>
    private record Cat(string Id, string Name, string Kind, string? Parent, bool Hidden, int Used);

    private static Grid Row(Cat c, bool child)
    {
        // Children are indented with two full-width spaces and shown in normal weight; hidden
        // items use the tertiary text brush.
        var name = Ui.Text((child ? "　　" : "") + c.Name, 14, strong: !child,
            foreground: c.Hidden ? Ui.Res("TextFillColorTertiaryBrush") : null);
        var row = Ui.Row([Ui.Star(), Ui.Px(110), Ui.Px(70)],
            name,
            Ui.Right(Ui.Secondary(c.Used > 0 ? $"{c.Used} 笔" : "")),
            Ui.Right(Ui.Secondary(c.Hidden ? "已隐藏" : "")));
        row.MinHeight = 34;
        // Selected() reads this Tag back, so it must stay the Cat record.
        row.Tag = c;
        // Centres every TextBlock directly in the row so the name and the count and hidden labels
        // line up in the 34-pixel minimum height.
        foreach (var t in row.Children.OfType<TextBlock>()) t.VerticalAlignment = VerticalAlignment.Center;
        return row;
    }

    // ---- 账本 ----

    public static async Task<UIElement> Ledger(Engine engine, Action switchLedger)
    {
        // Everything is built into one stack inside a vertical-only scroller; Load clears and
        // refills the stack on every change.
        var stack = new StackPanel { Spacing = 6, Padding = new Thickness(0, 0, 0, 8) };
        var scroll = new ScrollViewer
        {
            Content = stack,
            Padding = new Thickness(28, 0, 28, 28),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
        };

        // 「汇率」列表别整页上下堆着，折叠起来让成员、记录数露个头。
        var rates = new Expander
        {
            IsExpanded = Settings.RatesExpanded,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            ExpandDirection = ExpandDirection.Down,
        };
        // The expanded state is written back to Settings so the rates section opens the same way
        // next time.
        rates.Expanding += (_, _) => Settings.RatesExpanded = true;
        rates.Collapsed += (_, _) => Settings.RatesExpanded = false;

        // These three sit outside Load, so the sync state, the sync error and the suggested rates
        // outlive each rebuild. BuildRates reads them when it redraws.
        var syncing = false;
        string? syncError = null;
        var suggested = new Dictionary<string, decimal>();
        // Load fills the stack before the scroller is returned; Load and the other local functions
        // below are reached through this call and through the handlers.
        await Load();
        return scroll;

        async Task Load()
        {
            // A null reply becomes an empty object, so later lookups give empty strings and zeros
            // instead of throwing.
            var o = await engine.Call("ledger_overview") ?? new JsonObject();
            var rateData = await engine.Call("list_rates") ?? new JsonObject();
            var people = (await engine.Call("list_people"))?["people"]?.AsArray().Select(p => p!).ToList() ?? [];
            IEnumerable<string> securityCurrencies = (await engine.Call("list_securities"))?["securities"]?.AsArray()
                .Select(x => Ui.Str(x!["currency"])) ?? [];

            var baseCode = Ui.Str(rateData["base_currency"]);
            // An empty base code leaves the shared Ui.BaseCurrency as it was.
            if (baseCode.Length > 0) Ui.BaseCurrency = baseCode;
            // Maps each enabled foreign currency to its rate, with 1 unit of that currency counted
            // in the base currency.
            var current = (rateData["rates"]?.AsArray() ?? []).ToDictionary(x => Ui.Str(x!["currency"]), x => Ui.Num(x!["rate"]));
            // Currencies used by accounts or securities; their checkboxes are disabled in
            // BuildRates so they can't be turned off.
            var inUse = (rateData["in_use"]?.AsArray() ?? []).Select(x => Ui.Str(x)).Concat(securityCurrencies).ToHashSet();

            suggested.Clear();
            try
            {
                var codes = new JsonArray();
                // Asks for suggestions for the mainstream codes, the fallback table codes and CNH,
                // once each; AutoRate uses the reply when no reference rate exists.
                foreach (var c in Mainstream.Concat(DefaultRates.Keys).Append("CNH").Distinct()) codes.Add(c);
                if (await engine.Request("suggested_rates", new JsonObject { ["currencies"] = codes }) is JsonObject s)
                    foreach (var (code, value) in s) suggested[code] = Ui.Num(value);
            }
            catch { } // 取不到建议汇率时照常显示。

            // Clearing here makes each Load a full rebuild; Section appends the new cards in
            // order.
            stack.Children.Clear();
            var path = Ui.LedgerPath ?? Settings.LastLedger ?? "";
            var name = new TextBox { Text = Ui.Str(o["name"]), Width = 240 };
            // Rename runs on Enter and again on focus loss, but once o["name"] is updated the
            // second call sees no change and returns early.
            name.LostFocus += async (_, _) => await Rename();
            name.KeyDown += async (_, e) => { if (e.Key == VirtualKey.Enter) { e.Handled = true; await Rename(); } };

            var home = new HyperlinkButton { Content = Path.GetFileName(path) };
            home.Padding = new Thickness(0);
            ToolTipService.SetToolTip(home, path + "\n在文件资源管理器中显示");
            home.Click += (_, _) =>
            {
                // /select with the quoted path opens the folder with the ledger file highlighted.
                try { System.Diagnostics.Process.Start("explorer.exe", "/select,\"" + path + "\""); }
                catch { } // 启动不了资源管理器时不影响使用账本。
            };

            var switchButton = new Button { Content = "切换账簿…" };
            switchButton.Click += (_, _) => switchLedger();

            var changePassword = new Button { Content = "修改密码…" };
            changePassword.Click += async (_, _) => await ChangePassword(engine, stack.XamlRoot);

            Section(null, Block(
                Line("账本名称", null, name),
                Line("文件位置", null, home),
                Line("账本密码", "打开这本账用的密码，在 Mac、iPhone 上打开同一本账也要用新密码", changePassword),
                Line("其他账簿", "切换到这台电脑用过的账簿，或新建一本", switchButton)));

            // The picker lists the common currencies plus the current base when it isn't among
            // them; an empty base adds nothing, so the selection starts at -1.
            var known = CommonCurrencies.Concat(CommonCurrencies.Contains(baseCode) || baseCode.Length == 0 ? [] : new[] { baseCode }).ToList();
            var basePicker = new ComboBox();
            // The last entry is the "other currency" item; its index equals known.Count, which the
            // selection handler maps to null.
            basePicker.ItemsSource = known.Select(c => $"{c}  {CurrencyName(c)}").Append("其他币种…").ToList();
            basePicker.SelectedIndex = known.IndexOf(baseCode);
            basePicker.MinWidth = 160;
            basePicker.SelectionChanged += async (_, _) =>
            {
                // An index below zero, as when the base code isn't in the list, is ignored.
                if (basePicker.SelectedIndex < 0) return;
                var c = basePicker.SelectedIndex < known.Count ? known[basePicker.SelectedIndex] : null;
                if (c == baseCode) return;
                if (c is null)
                {
                    var box = new TextBox { PlaceholderText = "币种代码，如 MYR", Width = 240, MaxLength = 3 };
                    var result = await new Dialog
                    {
                        XamlRoot = stack.XamlRoot,
                        Title = "其他币种",
                        Content = box,
                        PrimaryButtonText = "使用",
                        CloseButtonText = "取消",
                        DefaultButton = ContentDialogButton.Primary,
                    }.ShowAsync();
                    // A cancelled dialog leaves c null; the typed code is upper-cased before use.
                    c = result == ContentDialogResult.Primary ? box.Text.Trim().ToUpperInvariant() : null;
                }
                // On cancel or no change, reloading rebuilds the picker so it shows the current
                // base again instead of the "other" item.
                if (string.IsNullOrEmpty(c) || c == baseCode)
                {
                    await Load();
                    return;
                }
                try
                {
                    // Load runs whether or not the rebase succeeds, so the picker and rates always
                    // show the engine's state afterwards.
                    await engine.Request("rebase_currency", new JsonObject { ["currency"] = c });
                }
                catch (Exception e) { await Fail(stack.XamlRoot, e); }
                await Load();
            };

            // The day is limited to 1 through 28.
            var monthStart = new NumberBox { Minimum = 1, Maximum = 28, Value = Periods.MonthStart, SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Compact, MinWidth = 110 };
            monthStart.ValueChanged += async (_, e) =>
            {
                // A cleared box gives NaN and is ignored; a fractional value is truncated, so 15.7
                // is sent as 15.
                if (double.IsNaN(e.NewValue) || (int)e.NewValue == Periods.MonthStart) return;
                try
                {
                    var data = await engine.Request("set_month_start", new JsonObject { ["day"] = (int)e.NewValue });
                    // The value the engine returns is stored, not the one typed.
                    Periods.MonthStart = (int)Ui.Num(data?["month_start"]);
                    DataPages.Forget();
                }
                catch (Exception ex) { await Fail(stack.XamlRoot, ex); }
            };
            Section("记账", Block(Line("月开始日", "每个月从几号算起，比如发薪日。「本月」「按月」和预算都按它划分；1 就是自然月。", monthStart)));
            Section("货币", Block(Line("本位币", "本位币的金额不显示货币符号，外币金额前会标出币种；报表和总资产都折合成本位币。更换后汇率会按新本位币自动换算，可在下面调整。", basePicker)));
            // BuildRates fills the rates expander, which is added after the currency section so it
            // sits under the base picker.
            BuildRates(baseCode, current, inUse);
            stack.Children.Add(rates);

            var members = new List<UIElement>();
            foreach (var p in people)
            {
                // A missing is_institution flag is read as a member.
                var institution = p["is_institution"]?.GetValue<bool>() ?? false;
                var edit = Ui.Subtle(new Button { Content = Ui.Icon("\uE70F", 14), Padding = new Thickness(8, 6, 8, 6) });
                var remove = Ui.Subtle(new Button { Content = Ui.Icon("\uE74D", 14), Padding = new Thickness(8, 6, 8, 6) });
                ToolTipService.SetToolTip(edit, "修改");
                ToolTipService.SetToolTip(remove, "删除");
                // EditPerson returns true only after a successful save, so Load runs only then.
                edit.Click += async (_, _) => { if (await EditPerson(engine, stack.XamlRoot, p)) await Load(); };
                remove.Click += async (_, _) =>
                {
                    if (!await Confirm(stack.XamlRoot, "删除成员或机构", $"删除「{Ui.Str(p["name"])}」？用到它的流水、账户和借贷会改为“无”。")) return;
                    try { await engine.Call("delete_person", new JsonObject { ["person"] = Ui.Str(p["id"]) }); await Load(); }
                    catch (Exception e) { await Fail(stack.XamlRoot, e); }
                };
                var tag = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2 };
                tag.Children.Add(Ui.Chip(institution ? "机构" : "成员", institution ? Ui.Orange : Ui.Green));
                tag.Children.Add(edit);
                tag.Children.Add(remove);
                ((FrameworkElement)tag.Children[0]).Margin = new Thickness(0, 0, 8, 0);
                ((FrameworkElement)tag.Children[0]).VerticalAlignment = VerticalAlignment.Center;
                members.Add(Line(Ui.Str(p["name"]), null, tag));
            }
            // With no people, a placeholder row with an empty control keeps the card from being
            // blank.
            if (people.Count == 0) members.Add(Line("还没有成员或机构", null, new Border()));

            var newName = new TextBox { PlaceholderText = "新成员姓名", Width = 220 };
            var asInstitution = new CheckBox { Content = "机构", MinWidth = 0 };
            var add = new Button { Content = "添加", Style = (Style)Application.Current.Resources["AccentButtonStyle"], IsEnabled = false };
            // The add button is enabled only while the trimmed name is non-empty; AddPerson checks
            // again because Enter bypasses the button.
            newName.TextChanged += (_, _) => add.IsEnabled = newName.Text.Trim().Length > 0;
            add.Click += async (_, _) => await AddPerson();
            newName.KeyDown += async (_, e) => { if (e.Key == VirtualKey.Enter) { e.Handled = true; await AddPerson(); } };
            async Task AddPerson()
            {
                var n = newName.Text.Trim();
                if (n.Length == 0) return;
                try
                {
                    await engine.Call("save_person", new JsonObject
                    {
                        ["name"] = n, ["is_institution"] = asInstitution.IsChecked == true,
                    });
                    await Load();
                }
                catch (Exception e) { await Fail(stack.XamlRoot, e); }
            }

            var addRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            addRow.Children.Add(newName);
            addRow.Children.Add(asInstitution);
            addRow.Children.Add(add);
            members.Add(Padded(addRow));
            Section("成员与机构", Block([.. members]));
            stack.Children.Add(Note("家庭成员可以记在每笔流水上，报表能按成员统计；机构如银行、保险公司，用在借贷和保单上。"));

            var counts = o["counts"];
            // Missing counts show as 0 because Ui.Num is given null.
            Section("记录数", Block(
                Line("账户", null, Ui.Secondary($"{Ui.Num(counts?["accounts"])}", 14)),
                Line("流水", null, Ui.Secondary($"{Ui.Num(counts?["transactions"])}", 14)),
                Line("投资交易", null, Ui.Secondary($"{Ui.Num(counts?["trades"])}", 14))));

            async Task Rename()
            {
                var n = name.Text.Trim();
                // An empty or unchanged name puts the stored name back in the box without calling
                // the engine.
                if (n.Length == 0 || n == Ui.Str(o["name"])) { name.Text = Ui.Str(o["name"]); return; }
                try
                {
                    await engine.Request("rename_ledger", new JsonObject { ["name"] = n });
                    // The in-memory name is updated so later Rename calls compare with the new
                    // name.
                    o["name"] = n;
                }
                catch (Exception e) { name.Text = Ui.Str(o["name"]); await Fail(stack.XamlRoot, e); }
            }
        }

        // Rebuilds the expander's header and content in place without a full Load; the sync link
        // calls it twice, once to show the spinner and once to show the result.
        void BuildRates(string baseCode, Dictionary<string, decimal> current, HashSet<string> inUse)
        {
            // 主流币种总在前面，其余币种按代码排在后面。
            var main = Mainstream.Where(c => c != baseCode).Take(10).ToList();
            // The list is the mainstream codes first, then every other enabled code, sorted
            // ordinally, so an added code can be seen and unchecked. Mainstream has 11
            // entries. Take(10) keeps all of them except the base, for example with base CNY. When
            // the base is not mainstream, for example MYR, the last one (KRW) is dropped.
            var codes = main
                .Concat(current.Keys.Where(c => c != baseCode && !main.Contains(c))
                    .OrderBy(c => c, StringComparer.Ordinal))
                .ToList();
            // Checked currencies, in display order, used for the header summary and for "adopt
            // all".
            var enabled = codes.Where(current.ContainsKey).ToList();
            // The reference rates are used only when they were fetched for the current base; after
            // a base change they are ignored until the next sync.
            var reference = fetched?.Base == baseCode ? fetched : null;
            // The header shows the enabled codes joined with middle dots, for example "USD · EUR",
            // so they are visible while collapsed.
            var summary = enabled.Count == 0 ? "暂无外币" : string.Join(" · ", enabled);
            var header = new Grid { ColumnSpacing = 12, Padding = new Thickness(0, 10, 0, 10) };
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = Ui.Star() });
            header.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var titles = new StackPanel { Spacing = 2 };
            titles.Children.Add(Ui.Text($"外币（1 单位外币 = ? {baseCode}）", 14));
            var row = Ui.Row([Ui.Star(), GridLength.Auto], Ui.Secondary(summary, 12), Ui.Secondary($"已选 {enabled.Count} 种", 12));
            row.ColumnSpacing = 12;
            titles.Children.Add(row);
            header.Children.Add(titles);
            FrameworkElement action;
            // While a fetch is running the link is replaced by a spinner, so a second sync can't
            // start.
            if (!syncing)
            {
                var link = new HyperlinkButton { Content = "同步最新汇率" };
                ToolTipService.SetToolTip(link, "联网取当日参考汇率（ExchangeRate-API），确认后再采用");
                link.Click += async (_, _) =>
                {
                    // The section is expanded and redrawn first so the spinner shows; after the
                    // fetch, syncing is cleared and the section is redrawn with the rates or the
                    // error.
                    syncing = true;
                    syncError = null;
                    rates.IsExpanded = true;
                    BuildRates(baseCode, current, inUse);
                    // On failure the earlier fetched value is kept, but the error text replaces
                    // the footer and hides "adopt all".
                    try { fetched = await FetchRates(baseCode); }
                    catch (Exception e) { syncError = "同步汇率失败：" + e.Message; }
                    syncing = false;
                    BuildRates(baseCode, current, inUse);
                };
                action = link;
            }
            else
            {
                var spinner = new ProgressRing { IsActive = true, Width = 18, Height = 18 };
                action = spinner;
            }
            action.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(action, 1);
            header.Children.Add(action);
            rates.Header = header;

            var list = new StackPanel { Spacing = 2 };
            foreach (var code in codes)
            {
                var on = current.ContainsKey(code);
                // A currency is locked only if it is both enabled and in use; a disabled box also
                // gets a tooltip giving the reason.
                var inUseNow = on && inUse.Contains(code);
                var box = new CheckBox { IsChecked = on, MinWidth = 0 };
                box.Padding = new Thickness(0);
                box.IsEnabled = !inUseNow;
                box.VerticalAlignment = VerticalAlignment.Center;
                if (inUseNow) ToolTipService.SetToolTip(box, "有账户或证券在用这个币种，不能取消");
                box.Click += async (_, _) =>
                {
                    // Unchecking saves a rate of 0 for the code; checking saves AutoRate's first
                    // guess. Either way Load then rebuilds the list from the engine.
                    await Save(code, on ? 0 : AutoRate(code));
                    await Load();
                };

                var cur = new StackPanel();
                cur.VerticalAlignment = VerticalAlignment.Center;
                cur.Children.Add(Ui.Text(CurrencyName(code), 14));
                cur.Children.Add(Ui.Secondary(CurrencyLabel(code), 12));

                var rateCell = new StackPanel { Spacing = 2 };
                rateCell.VerticalAlignment = VerticalAlignment.Center;
                rateCell.HorizontalAlignment = HorizontalAlignment.Right;
                if (on)
                {
                    var input = new TextBox
                    {
                        Text = Rate(current[code]), Width = 130,
                        TextAlignment = TextAlignment.Right, HorizontalAlignment = HorizontalAlignment.Right,
                    };
                    HyperlinkButton? adopt = null;
                    async Task Commit()
                    {
                        // Text that isn't a positive amount is replaced by the stored rate and
                        // nothing is saved.
                        if (!Ui.TryAmount(input.Text, out var v) || v <= 0) { input.Text = Rate(current[code]); return; }
                        if (v == current[code]) return;
                        // The dictionary is updated before saving so later commits and RenderAdopt
                        // compare with the new value.
                        current[code] = v;
                        await Save(code, v);
                        RenderAdopt();
                    }
                    void RenderAdopt()
                    {
                        // Does nothing when there is no reference link or no reference rate for
                        // the code; adopt is only created when a reference rate exists.
                        if (adopt is null || !reference!.Rates.TryGetValue(code, out var r)) return;
                        // The reference link turns grey once the stored rate equals it and uses
                        // the accent colour while it differs.
                        adopt.Foreground = current[code] == r ? Ui.Res("TextFillColorSecondaryBrush") : Ui.Res("AccentTextFillColorPrimaryBrush");
                    }
                    input.LostFocus += async (_, _) => await Commit();
                    input.KeyDown += async (_, e) => { if (e.Key == VirtualKey.Enter) { e.Handled = true; await Commit(); } };
                    rateCell.Children.Add(input);
                    if (reference?.Rates.TryGetValue(code, out var refRate) ?? false)
                    {
                        adopt = new HyperlinkButton { Content = "参考 " + Rate(refRate) };
                        adopt.Padding = new Thickness(0);
                        adopt.FontSize = 12;
                        adopt.HorizontalAlignment = HorizontalAlignment.Right;
                        ToolTipService.SetToolTip(adopt, "采用参考汇率");
                        // Putting the reference value in the box and committing saves it the same
                        // way a typed value is saved.
                        adopt.Click += async (_, _) => { input.Text = Rate(refRate); await Commit(); };
                        RenderAdopt();
                        rateCell.Children.Add(adopt);
                    }
                }
                else
                {
                    rateCell.Children.Add(Ui.Right(Ui.Text("—", 14, foreground: Ui.Res("TextFillColorTertiaryBrush"))));
                }

                // Each row has four columns: checkbox, flag circle, name and label, and the rate
                // cell on the right.
                var grid = Ui.Row([GridLength.Auto, GridLength.Auto, Ui.Star(), GridLength.Auto], box, Flag(code), cur, rateCell);
                grid.ColumnSpacing = 12;
                grid.MinHeight = 52;
                grid.Padding = new Thickness(0, 4, 0, 4);
                list.Children.Add(grid);
            }

            // The box upper-cases and limits input to three characters; the add button enables
            // only for three ASCII letters.
            var newCode = new TextBox { PlaceholderText = "新增币种代码（如 MYR）", Width = 220, MaxLength = 3, CharacterCasing = CharacterCasing.Upper };
            var addCode = new Button { Content = "添加", IsEnabled = false };
            newCode.TextChanged += (_, _) => addCode.IsEnabled = IsCurrencyCode(newCode.Text.Trim());
            addCode.Click += async (_, _) => await AddCurrency();
            newCode.KeyDown += async (_, e) => { if (e.Key == VirtualKey.Enter) { e.Handled = true; await AddCurrency(); } };
            async Task AddCurrency()
            {
                var c = newCode.Text.Trim().ToUpperInvariant();
                if (!IsCurrencyCode(c)) return;
                // The base currency and codes already enabled are not saved again, but the list
                // still reloads.
                if (c != baseCode && !current.ContainsKey(c)) await Save(c, AutoRate(c));
                await Load();
            }
            var addRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 12 };
            addRow.Margin = new Thickness(0, 8, 0, 4);
            addRow.Children.Add(newCode);
            addRow.Children.Add(addCode);
            list.Children.Add(addRow);

            // 页脚：说明汇率来源；有参考汇率时带「全部采用」。
            var footer = new Grid { ColumnSpacing = 12 };
            footer.Margin = new Thickness(0, 6, 0, 0);
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = Ui.Star() });
            footer.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock footText;
            // A sync error takes the place of the usual footer text and suppresses "adopt all".
            if (syncError is not null)
                footText = Ui.Text(syncError, 12, foreground: Ui.Solid(Ui.Red));
            else
            {
                var text = reference is null
                    ? "勾选要用的外币。汇率由你维护；点「同步最新汇率」可取当日参考汇率，确认后再采用。"
                    : $"参考汇率来自 ExchangeRate-API，更新于 {reference.Updated.LocalDateTime:yyyy-MM-dd HH:mm}。点参考值采用单个币种。";
                footText = Ui.Secondary(text, 12);
            }
            footText.TextWrapping = TextWrapping.Wrap;
            footer.Children.Add(footText);
            if (reference is not null && syncError is null)
            {
                var all = new HyperlinkButton { Content = "全部采用" };
                all.Padding = new Thickness(0);
                all.FontSize = 12;
                all.VerticalAlignment = VerticalAlignment.Top;
                // "Adopt all" is enabled only when at least one enabled currency differs from its
                // reference rate.
                all.IsEnabled = enabled.Any(c => reference.Rates.TryGetValue(c, out var r) && current[c] != r);
                all.Click += async (_, _) =>
                {
                    // Only differing rates are saved, each with its own engine call, followed by a
                    // single reload.
                    foreach (var c in enabled)
                        if (reference.Rates.TryGetValue(c, out var r) && current[c] != r) await Save(c, r);
                    await Load();
                };
                Grid.SetColumn(all, 1);
                footer.Children.Add(all);
            }
            list.Children.Add(footer);
            rates.Content = list;

            /// 新勾选的币种先用参考汇率，其次服务器建议值，再次本地兜底表折算，都没有就给 1。
            decimal AutoRate(string code) =>
                reference?.Rates.TryGetValue(code, out var r) == true ? r
                : suggested.TryGetValue(code, out var s) ? s
                : DefaultRates.TryGetValue(code, out var v) && DefaultRates.TryGetValue(baseCode, out var b) && b > 0
                    ? Math.Round(v / b, 8) : 1;
        }

        // Shows failures itself and doesn't rethrow, so callers go on to reload.
        async Task Save(string code, decimal rate)
        {
            try { await engine.Call("set_rate", new JsonObject { ["currency"] = code, ["rate"] = rate }); }
            catch (Exception e) { await Fail(stack.XamlRoot, e); }
        }

        void Section(string? title, UIElement card)
        {
            if (title is not null)
            {
                var t = Ui.Text(title, 14, strong: true);
                // The first title in the stack gets no top margin; later ones get 18 pixels to
                // separate the sections.
                t.Margin = new Thickness(2, stack.Children.Count == 0 ? 0 : 18, 0, 4);
                stack.Children.Add(t);
            }
            stack.Children.Add(card);
        }
    }

    /// <summary>改当前账本的解锁密码。</summary>
    private static async Task ChangePassword(Engine engine, XamlRoot root)
    {
        // Three password boxes: the current one for the engine to check, and the new one entered
        // twice.
        var current = new PasswordBox { Header = "当前密码", Width = 320 };
        var fresh = new PasswordBox { Header = "新密码（至少 6 位）", Width = 320 };
        var again = new PasswordBox { Header = "再输一次新密码", Width = 320 };
        var error = Ui.Text("", 13, foreground: Ui.Solid(Ui.Red));
        error.TextWrapping = TextWrapping.Wrap;
        var note = Ui.Secondary("密码无法找回，请记好。改好后，Mac、iPhone 和其他电脑上打开这本账都要用新密码。", 12);
        note.TextWrapping = TextWrapping.Wrap;
        var panel = new StackPanel { Spacing = 12, Width = 320 };
        foreach (UIElement c in new UIElement[] { current, fresh, again, note, error }) panel.Children.Add(c);

        var dialog = new Dialog
        {
            XamlRoot = root,
            Title = "修改账本密码",
            Content = panel,
            PrimaryButtonText = "修改",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
        };
        // Set only after the engine accepts the change, so the notice below appears only on
        // success.
        var changed = false;
        dialog.PrimaryButtonClick += async (_, e) =>
        {
            var deferral = e.GetDeferral();
            try
            {
                error.Text = "";
                // Checks run in order and stop at the first failure: current given, new at least 6
                // characters, both entries equal, new different from current.
                if (current.Password.Length == 0) { error.Text = "请输入当前密码。"; e.Cancel = true; return; }
                if (fresh.Password.Length < 6) { error.Text = "新密码至少 6 位。"; e.Cancel = true; return; }
                if (fresh.Password != again.Password) { error.Text = "两次输入的新密码不一样。"; e.Cancel = true; return; }
                if (fresh.Password == current.Password) { error.Text = "新密码和当前密码一样。"; e.Cancel = true; return; }
                try
                {
                    await engine.Request("change_password", new JsonObject { ["current"] = current.Password, ["new"] = fresh.Password });
                    changed = true;
                }
                catch (Exception e2)
                {
                    error.Text = e2.Message;
                    // The engine's message is shown and the dialog stays open so the user can try
                    // again.
                    e.Cancel = true;
                }
            }
            finally { deferral.Complete(); }
        };
        // Focus is set once the box is loaded, so typing can start at once.
        current.Loaded += (_, _) => current.Focus(FocusState.Programmatic);
        await dialog.ShowAsync();
        // The notice is raised after the dialog closes; Ui.Notice may be null, and then nothing is
        // shown.
        if (changed) Ui.Notice?.Invoke("账本密码已修改。");
    }

    /// <summary>一行：左边名称和说明，右边控件。</summary>
    private static Grid Line(string label, string? note, FrameworkElement control)
    {
        // The label and optional wrapping note stack on the left in the star column; the control
        // is right-aligned in an auto column.
        var text = new StackPanel { Spacing = 2, VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Ui.Text(label, 14));
        if (note is not null)
        {
            var n = Ui.Secondary(note, 12);
            n.TextWrapping = TextWrapping.Wrap;
            text.Children.Add(n);
        }
        control.VerticalAlignment = VerticalAlignment.Center;
        control.HorizontalAlignment = HorizontalAlignment.Right;
        var row = Ui.Row([Ui.Star(), GridLength.Auto], text, control);
        row.ColumnSpacing = 16;
        row.MinHeight = 52;
        row.Padding = new Thickness(16, 8, 16, 8);
        return row;
    }

    private static Border Padded(UIElement child) =>
        new Border { Child = child, Padding = new Thickness(16, 10, 16, 12) };

    /// <summary>新增或修改一个成员 / 机构。</summary>
    private static async Task<bool> EditPerson(Engine engine, XamlRoot root, JsonNode? existing)
    {
        // A null existing node means a new entry: the name is blank, the checkbox starts unchecked
        // and no id is sent.
        var name = new TextBox { Header = "名称", Text = Ui.Str(existing?["name"]), Width = 300 };
        var institution = new CheckBox { Content = "这是机构（银行、保险公司等）", IsChecked = existing?["is_institution"]?.GetValue<bool>() ?? false };
        var message = Ui.Text("", 13, foreground: Ui.Solid(Ui.Red));
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(name);
        panel.Children.Add(institution);
        panel.Children.Add(message);

        var dialog = new Dialog
        {
            XamlRoot = root,
            Title = existing is null ? "新增成员或机构" : "修改成员或机构",
            Content = panel,
            PrimaryButtonText = "保存",
            CloseButtonText = "取消",
            DefaultButton = ContentDialogButton.Primary,
        };
        dialog.PrimaryButtonClick += async (_, e) =>
        {
            var deferral = e.GetDeferral();
            try
            {
                if (string.IsNullOrWhiteSpace(name.Text)) { message.Text = "请输入名称。"; e.Cancel = true; return; }
                var args = new JsonObject { ["name"] = name.Text.Trim(), ["is_institution"] = institution.IsChecked == true };
                if (existing is not null) args["id"] = Ui.Str(existing["id"]);
                await engine.Call("save_person", args);
            }
            catch (Exception e2)
            {
                message.Text = e2.Message;
                e.Cancel = true;
            }
            finally { deferral.Complete(); }
        };
        // Primary is returned only when the save succeeded, because every failure cancels the
        // click and keeps the dialog open.
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    // ---- 货币 ----

    private static readonly HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Used for the display order in the rates list and, with the fallback table, for the
    /// suggested-rate request.
    /// </summary>
    private static readonly string[] Mainstream = ["USD", "CNY", "EUR", "JPY", "HKD", "GBP", "AUD", "CAD", "CHF", "SGD", "KRW"];

    // 本地兜底（查不到时退到这里）。
    private static readonly Dictionary<string, decimal> DefaultRates = new()
    {
        ["CNY"] = 1, ["USD"] = 7.10m, ["HKD"] = 0.91m, ["EUR"] = 7.90m, ["JPY"] = 0.047m,
        ["GBP"] = 9.20m, ["AUD"] = 4.70m, ["CAD"] = 5.20m, ["SGD"] = 5.40m, ["CHF"] = 8.90m,
        ["KRW"] = 0.0052m, ["TWD"] = 0.22m,
    };

    private static readonly Dictionary<string, string> Names = new()
    {
        ["USD"] = "美元", ["CNY"] = "人民币", ["EUR"] = "欧元", ["JPY"] = "日元", ["HKD"] = "港币",
        ["GBP"] = "英镑", ["AUD"] = "澳元", ["CNH"] = "离岸人民币", ["CAD"] = "加元", ["CHF"] = "瑞士法郎",
        ["SGD"] = "新加坡元", ["KRW"] = "韩元", ["TWD"] = "新台币", ["MOP"] = "澳门币", ["MYR"] = "马来西亚林吉特",
        ["THB"] = "泰铢", ["NZD"] = "新西兰元", ["RUB"] = "俄罗斯卢布", ["INR"] = "印度卢比", ["VND"] = "越南盾",
    };

    private static readonly Dictionary<string, string> Symbols = new()
    {
        ["USD"] = "$", ["CNY"] = "¥", ["EUR"] = "€", ["JPY"] = "JP¥", ["HKD"] = "HK$", ["GBP"] = "£",
        ["AUD"] = "A$", ["CAD"] = "C$", ["SGD"] = "S$", ["KRW"] = "₩", ["TWD"] = "NT$", ["MOP"] = "MOP$",
        ["THB"] = "฿", ["NZD"] = "NZ$",
    };
    /// <summary>
    /// The fixed order of the base-currency picker.
    /// </summary>
    private static readonly string[] CommonCurrencies = ["CNY", "HKD", "TWD", "USD", "EUR", "GBP", "JPY", "SGD", "AUD", "CAD"];

    /// <summary>
    /// "USD" gives "USD($)"; a code without a symbol, such as "MYR", is returned as is.
    /// </summary>
    private static string CurrencyLabel(string code) =>
        Symbols.TryGetValue(code, out var s) ? $"{code}({s})" : code;

    private static string CurrencyName(string code) => Names.GetValueOrDefault(code, code);

    /// <summary>
    /// Invariant culture with up to 10 decimals and no trailing zeros, so 7.10 shows as "7.1".
    /// </summary>
    private static string Rate(decimal v) => v.ToString("0.##########", CultureInfo.InvariantCulture);

    /// <summary>最近一次拉到的参考汇率。</summary>
    private static FxReference? fetched;
    private record FxReference(string Base, Dictionary<string, decimal> Rates, DateTimeOffset Updated);

    /// <summary>把 0.1472831 这样的倒数凑成 6 位有效数字，7.00 不会被凑成 6.999998。</summary>
    private static decimal SixDigits(double value)
    {
        var digits = (int)Math.Floor(Math.Log10(value));
        return Math.Round((decimal)value, Math.Min(Math.Max(0, 5 - digits), 10), MidpointRounding.AwayFromZero);
    }

    private static Border Flag(string code)
    {
        // 各国 / 地区的传统色，够区分就行，不追求官方旗面。
        var (r, g, b) = code switch
        {
            "USD" => (60, 59, 110),
            "CNY" or "CNH" => (222, 41, 16),
            "EUR" => (0, 51, 153),
            "JPY" => (188, 0, 45),
            "HKD" => (222, 41, 16),
            "GBP" => (1, 33, 105),
            "AUD" => (0, 0, 139),
            "CAD" => (213, 43, 30),
            "CHF" => (218, 41, 28),
            "SGD" => (239, 51, 64),
            "KRW" => (0, 71, 160),
            "TWD" => (254, 0, 0),
            _ => (107, 114, 128),
        };
        // A 30-pixel circle with the code's first two letters in white; unlisted codes are grey.
        return new Border
        {
            Width = 30, Height = 30, CornerRadius = new CornerRadius(15),
            VerticalAlignment = VerticalAlignment.Center,
            Background = Ui.Solid(Windows.UI.Color.FromArgb(255, (byte)r, (byte)g, (byte)b)),
            Child = new TextBlock
            {
                Text = code.Length >= 2 ? code[..2] : code, FontSize = 11, FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = Ui.Solid(Microsoft.UI.Colors.White),
                HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }

    /// <summary>取一份不带密钥的参考汇率；失败就抛异常，由调用方提示。</summary>
    private static async Task<FxReference> FetchRates(string baseCode)
    {
        // Only ASCII letters, upper-cased, go into the request path.
        var symbols = string.Concat(baseCode.ToUpperInvariant().Where(char.IsAsciiLetter));
        using var response = await http.GetAsync("https://open.er-api.com/v6/latest/" + symbols);
        if (!response.IsSuccessStatusCode) throw new Exception($"汇率服务返回 HTTP {(int)response.StatusCode}");
        var o = JsonNode.Parse(await response.Content.ReadAsStringAsync());
        // Throws unless the reply reports success and carries both a base code and a rates object.
        if (o?["result"]?.GetValue<string>() != "success" || o["base_code"]?.GetValue<string>() is not { } b || o["rates"] is not JsonObject r)
            throw new Exception("汇率服务返回错误");

        // rates[X] 表示 1 base = X；折合要的是“1 X = ? base”，取倒数。
        var result = new Dictionary<string, decimal>();
        foreach (var (code, node) in r)
        {
            var d = node?.GetValue<double>() ?? 0;
            // Zero, missing and negative entries are skipped, as is the base itself. For example
            // 0.14 becomes 1/0.14 ≈ 7.142857 and is stored as 7.14286.
            if (d > 0 && code != b) result[code] = SixDigits(1 / d);
        }
        var updated = o["time_last_update_unix"]?.GetValue<double>();
        // When the reply has no update time, the current local time is used.
        return new FxReference(b, result,
            updated is { } t ? DateTimeOffset.FromUnixTimeSeconds((long)t) : DateTimeOffset.Now);
    }

    /// <summary>
    /// Exactly three ASCII letters of either case; callers upper-case before saving.
    /// </summary>
    internal static bool IsCurrencyCode(string c) => c.Length == 3 && c.All(char.IsAsciiLetter);

    /// <summary>一个卡片里叠几行，行间用细线隔开。</summary>
    internal static Border Block(params UIElement[] lines)
    {
        // Puts a 1-pixel divider between rows, so n lines give n − 1 dividers; the warm theme has
        // its own stroke colour.
        var stack = new StackPanel();
        for (var i = 0; i < lines.Length; i++)
        {
            if (i > 0) stack.Children.Add(new Border { Height = 1,
                Background = Ui.Warm ? Ui.Solid(Ui.WarmStroke) : Ui.Res("DividerStrokeColorDefaultBrush") });
            stack.Children.Add(lines[i]);
        }
        return Ui.Card(stack, 0);
    }

    internal static UIElement Note(string text)
    {
        // A small secondary note that wraps, indented 2 pixels to line up with section titles.
        var t = Ui.Secondary(text, 12);
        t.TextWrapping = TextWrapping.Wrap;
        t.Margin = new Thickness(2, 4, 2, 0);
        return t;
    }
}
