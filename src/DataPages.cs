/*
 * Builds the three flow-table pages as WinUI element trees fed by JSON from Engine calls: an
 * account register, the whole-book record list and tag totals. Each page builder creates its
 * ListView, a PeriodNav and filters, then defines a local load that queries the engine, rebuilds
 * rows with the shared Row, Cell, Activity and Marked helpers, and pushes totals through the
 * StatusSetter; Layout then wraps the result. Row extras go into a shared cache through
 * LoadExtras, and both Marked and the WireRows menu read from it, so each load fills the cache
 * before it builds rows. Periods, find text and kind picks live in static dictionaries keyed by
 * page. The static narrow flag, flipped by Layout's width watch, picks which column set every row
 * and header uses.
 */
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Automation;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Windows.System;

namespace Zalvavio;

/// <summary>
/// The three flow tables: a register (one account's lifetime in debit-credit form), the whole-book
/// list, and tag totals. Each page owns its period picker and find box; the totals go to the host's
/// status strip.
/// </summary>
static class DataPages
{
    /// <summary>
    /// Each page calls this after every load with (label, formatted value, optional colour) triples
    /// for the host's status strip. Because it is a params collection, callers can pass a
    /// collection expression directly.
    /// </summary>
    public delegate void StatusSetter(params IReadOnlyList<(string Key, string Value, Windows.UI.Color? Color)> items);

    /// <summary>
    /// Shared by all three pages: true while the table area is narrower than its minWidth. Layout's
    /// SizeChanged handler is its only writer. Row builders and header factories read it at build
    /// time, so rows built before a flip keep the old columns until the page reloads.
    /// </summary>
    static bool narrow;
    /// <summary>The find box of whichever of the three flow tables is showing.</summary>
    public static TextBox? FindBox;

    // How many rows a page opens with, and how many more each "earlier" / "later" link adds.
    const int Batch = 300;

    // The pending-reimbursement queue: a pseudo statement-kind, never an event kind — it picks a
    // different query instead of being sent as one.
    const string Pending = "@reimbursable";

    // Periods are remembered per page, so going back to a register shows the month you left it in
    // rather than resetting to today's.
    static readonly Dictionary<string, (int Mode, DateTime Anchor)> periods = [];

    // Find text and kind picks, remembered per page.
    static readonly Dictionary<string, string> kept = [];

    /// <summary>
    /// Column sets per table; callers supply exactly one cell per column. The wide register takes
    /// seven cells. Its narrow form takes five: date, inflow, outflow, activity and balance. Star
    /// columns absorb the remaining width, and Px columns are fixed.
    /// </summary>
    static readonly GridLength[] RegisterColumns = [Ui.Px(92), Ui.Px(100), Ui.Px(100), Ui.Star(1.2), Ui.Px(110), Ui.Px(116), Ui.Star()];
    static readonly GridLength[] RegisterNarrow = [Ui.Px(62), Ui.Px(80), Ui.Px(80), Ui.Star(), Ui.Px(92)];
    /// <summary>
    /// The wide record table ends with a narrow currency column. The narrow form keeps date,
    /// activity, inflow, outflow and account, and pushes the rest into the row tooltip.
    /// </summary>
    static readonly GridLength[] RecordColumns = [Ui.Px(92), Ui.Star(1.2), Ui.Px(100), Ui.Px(100), Ui.Px(150), Ui.Px(100), Ui.Star(), Ui.Px(48)];
    static readonly GridLength[] RecordNarrow = [Ui.Px(62), Ui.Star(), Ui.Px(80), Ui.Px(80), Ui.Px(96)];
    /// <summary>
    /// Tag, income, spending and count; the tag page never switches to a narrow form.
    /// </summary>
    static readonly GridLength[] TagColumns = [Ui.Star(), Ui.Px(130), Ui.Px(130), Ui.Px(60)];

    /// <summary>Drops every remembered period and filter of the flow tables when the book
    /// changes — nothing survives a book switch.</summary>
    public static void Forget()
    {
        // Only the remembered periods and filters are cleared. The extras cache and the narrow
        // flag are left as they are. A PeriodNav that is still alive writes its page's entry back
        // on its next Update.
        periods.Clear();
        kept.Clear();
    }

    /// <summary>
    /// A title prefixed with '&gt;' is right-aligned with the marker stripped, so "&gt;流入" renders
    /// as a right-aligned 流入 over the right-aligned amount cells. Other titles stay left-aligned.
    /// </summary>
    internal static Grid Header(GridLength[] columns, params string[] titles) =>
        decorate(Ui.Row(
            columns,
            [.. titles.Select(t =>
                t.StartsWith('>') ? Ui.Right(Ui.Secondary(t[1..])) : Ui.Secondary(t))]));

    /// <summary>
    /// Plain themes get only padding. Warm turns the header into a rounded band with deeper padding
    /// and a gap below, matching the banded rows.
    /// </summary>
    static Grid decorate(Grid header)
    {
        header.Padding = new Thickness(16, 6, 16, 6);
        if (Ui.Warm)
        {
            header.Background = Ui.Solid(Ui.WarmBand);
            header.CornerRadius = new CornerRadius(10);
            header.Padding = new Thickness(16, 8, 16, 8);
            header.Margin = new Thickness(0, 0, 0, 6);
        }
        return header;
    }

    // Every other row, banded on Warm and none at all otherwise.
    internal static void Stripe(Grid row, int index)
    {
        // The index is the row's position in list.Items, so a leading "earlier" link counts as
        // item 0 and shifts which rows are banded. Non-Warm rows still get an explicit transparent
        // background.
        row.Background = Ui.Warm && index % 2 == 1
            ? Ui.Solid(Ui.WarmBand)
            : Ui.Solid(Colors.Transparent);
        if (!Ui.Warm) return;
        row.CornerRadius = new CornerRadius(8);
        row.Padding = new Thickness(10, 0, 10, 0);
        // The negative horizontal margin cancels the 10-pixel padding. The band reaches 10 pixels
        // past each side while the cells stay in line with their column edges.
        row.Margin = new Thickness(-10, 1, -10, 1);
    }

    internal static TextBlock Cell(string s, Windows.UI.Color? color = null, bool right = false)
    {
        // A null colour leaves Ui.Text's default foreground; a given colour is wrapped in a solid
        // brush.
        var t = Ui.Text(s, color: color != null ? Ui.Solid(color.Value) : null);
        t.VerticalAlignment = VerticalAlignment.Center;
        // Amounts pass right = true so figures line up on their last digit under a right-aligned
        // header.
        if (right) t.HorizontalAlignment = HorizontalAlignment.Right;
        return t;
    }

    // Warm renders a row's kind as a chip; otherwise the plain word, coloured for transfers and
    // adjustments.
    internal static UIElement Activity(string text, string kind) => Ui.Warm
        ? Ui.Chip(text, kind switch
            {
                "income" => Ui.Green,
                "transfer" => Ui.Accent,
                "adjustment" => Ui.Orange,
                _ => Ui.Pick(Windows.UI.Color.FromArgb(0xFF, 0x8A, 0x5A, 0x3C), Windows.UI.Color.FromArgb(0xFF, 0xE0, 0xB0, 0x8C)),
            })
        : Cell(text, kind switch { "transfer" => Ui.Accent, "adjustment" => Ui.Orange, _ => null });

    /// <summary>
    /// A null node yields an empty cell, so a row with no inflow shows blank rather than 0.00.
    /// Invariant culture fixes the separators: 1234.5 becomes "1,234.50" here and "1234.50" from
    /// Plain. The CSV exports use the ungrouped Plain form.
    /// </summary>
    static string Amount(JsonNode? n) => n == null ? "" : Ui.Num(n).ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture);
    static string Plain(JsonNode? n) => n == null ? "" : Ui.Num(n).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>
    /// Tags joined by single spaces; a missing tags array gives an empty string. The same text also
    /// feeds the client-side find match, the export and the narrow tooltip.
    /// </summary>
    static string Tags(JsonNode t) => string.Join(" ", t["tags"]?.AsArray()?.Select(Ui.Str) ?? []);

    /// <summary>
    /// The decimal overload, used by Records after it has taken the absolute value of an amount.
    /// </summary>
    internal static string Amount(decimal v) => v.ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Labels for the four event kinds, used in the record CSV; any other kind is written as its
    /// raw key.
    /// </summary>
    internal static string KindLabel(string k) => k switch
    {
        "expense" => "支出",
        "income" => "收入",
        "transfer" => "转账",
        "adjustment" => "余额调整",
        _ => k,
    };

    // Extras by transaction id — links, reimbursements, refunds, discounts. One call per batch,
    // filtered server-side; a failure leaves the rows exactly as before. A fresh load forgets
    // what earlier batches fetched.
    static readonly Dictionary<string, JsonNode> extras = [];
    /// <summary>
    /// The cache is cleared first when fresh is set, so even a reload with no eligible rows empties
    /// it. Only non-trade expense, income and transfer rows are asked for, and each returned item
    /// replaces any cached entry with the same id. Only EngineException is swallowed: the rows then
    /// render without marks, and the cache stays as cleared or as earlier batches left it.
    /// </summary>
    static async Task LoadExtras(Engine engine, IEnumerable<JsonNode> rows, bool fresh)
    {
        if (fresh) extras.Clear();
        var ids = rows.Where(t => Ui.Str(t["type"]) != "trade")
                      .Where(t => Ui.Str(t["kind"]) is "expense" or "income" or "transfer")
                      .Select(t => (JsonNode)Ui.Str(t["id"])).ToArray();
        if (ids.Length == 0) return;
        try
        {
            var got = await engine.Request("entry_extras", new JsonObject { ["ids"] = new JsonArray(ids) });
            foreach (var e in got?["items"]?.AsArray() ?? []) if (e != null) extras[Ui.Str(e["id"])] = e;
        }
        catch (EngineException) { }
    }

    // The row's label with its marks: the linked entry, "（已报销）"/"（待报销）" for a
    // reimbursement, what was refunded or discounted, a split, an amortization, attachments.
    static string Marked(string activity, JsonNode t)
    {
        // Cache marks come first, so a row gets them only if LoadExtras fetched its id in this
        // load or in an earlier batch since the last fresh one.
        if (extras.GetValueOrDefault(Ui.Str(t["id"])) is { } x)
        {
            var link = Ui.Str(x["link_title"]);
            if (link is { Length: > 0 }) activity += $"（{link}）";
            // A reimbursement block with settled true reads as already reimbursed; a missing or
            // false settled flag reads as pending.
            if (x["reimbursement"] is { } r) activity += (r["settled"]?.GetValue<bool>() ?? false) ? "（已报销）" : "（待报销）";
            var refunded = Ui.Num(x["refunded"]);
            // The 0.## format drops trailing zeros: a refund of 12.50 shows as 12.5 and 30.00 as
            // 30.
            if (refunded > 0) activity += $"（已退 {refunded:0.##}）";
            var discount = Ui.Num(x["discount"]);
            if (discount > 0) activity += $"（优惠 {discount:0.##}）";
        }
        // The remaining marks come from the row itself, not the cache. They are a non-empty split
        // id, an amortization of two months or more (one month adds nothing), and a non-empty
        // attachments array. Example: an entry with amortize_months 12 and two attachments gains
        // "（分摊 12 个月）（2 个附件）" in that order.
        if (t["split_id"] is { } s && Ui.Str(s).Length > 0) activity += "（分拆）";
        if (t["amortize_months"] is { } months && Ui.Num(months) >= 2) activity += $"（分摊 {Ui.Num(months):0} 个月）";
        if (t["attachments"] is JsonArray atts && atts.Count > 0) activity += $"（{atts.Count} 个附件）";
        return activity;
    }

    // The title, with an optional figure beside it, above whatever controls the page offers.
    static Grid TopBar(string title, string? figure, Windows.UI.Color? figureColor, params UIElement[] right)
    {
        // Title and optional figure sit side by side on the first line; the figure is coloured
        // only when a colour is given.
        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(Ui.Text(title, Ui.TitleSize, bold: true));
        if (figure != null) left.Children.Add(Ui.Text(figure, 20, bold: true, color: figureColor != null ? Ui.Solid(figureColor.Value) : null));
        return TwoLines(left, right);
    }

    // Two lines: the title, then the controls.
    internal static Grid TwoLines(UIElement title, IEnumerable<UIElement> controls)
    {
        // Controls are laid out left to right in the order the caller lists them.
        var controlsPanel = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8
        };
        foreach (var c in controls)
            controlsPanel.Children.Add(c);

        var rows = new Grid
        {
            Margin = new Thickness(28, 18, 28, 10),
            RowSpacing = 10
        };

        // row 0: title
        rows.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });

        // row 1: controls (scroll horizontally when the window is too narrow)
        rows.RowDefinitions.Add(new RowDefinition
        {
            Height = GridLength.Auto
        });

        // Only horizontal scrolling is allowed, so a narrow window slides the control strip
        // sideways instead of wrapping it or growing the bar's height.
        var controlsScroll = new ScrollViewer
        {
            Content = controlsPanel,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            HorizontalScrollMode = ScrollMode.Auto
        };

        // The title keeps the default row 0; only the scroller needs an explicit row.
        Grid.SetRow(controlsScroll, 1);

        rows.Children.Add(title);
        rows.Children.Add(controlsScroll);

        return rows;
    }

    // The top bar, then the table's header pinned above the table itself. A ScrollViewer pans the
    // table horizontally; `MinWidth` keeps the columns at their declared sizes and the viewer
    // scrolls rather than squeezing them.
    internal static Grid Layout(UIElement top, UIElement header, ListView list, double minWidth = 860)
        => Layout(top, () => header, list, minWidth, 0);

    // The header is rebuilt when the width crosses between the two layouts, because it is the
    // same columns as the table below it and must take the same switch.
    static Grid Layout(UIElement top, Func<UIElement> header, ListView list, double minWidth,
        double narrowMin = 0, Func<Task>? reload = null)
    {
        // The list goes into a card in row 1 of tableArea, under the header host in row 0. Header
        // and rows therefore share one width and pan sideways together.
        var table = Ui.Card(list, 4);
        // Only the Content below is swapped, never the wrapper, so the header stays pinned to the
        // top and the same width as the table.
        var headerHost = new ContentControl { Content = header(), HorizontalContentAlignment = HorizontalAlignment.Stretch, IsTabStop = false };
        // The area starts at the narrow minimum only when this page can switch and the shared flag
        // is already set.
        var tableArea = new Grid { MinWidth = narrowMin > 0 && narrow ? narrowMin : minWidth };
        tableArea.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        tableArea.RowDefinitions.Add(new RowDefinition { Height = Ui.Star() });
        Grid.SetRow(table, 1);
        tableArea.Children.Add(headerHost);
        tableArea.Children.Add(table);
        // Vertical scrolling is disabled here, so the ListView inside the card scrolls its own
        // rows vertically while the header stays put.
        var scroll = new ScrollViewer
        {
            Content = tableArea,
            Margin = new Thickness(28, 0, 28, 16),
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollMode = ScrollMode.Auto,
            VerticalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollMode = ScrollMode.Disabled,
        };
        // Only pages given a narrowMin watch the width. The Tags page passes none and always keeps
        // its one layout.
        if (narrowMin > 0)
        {
            scroll.SizeChanged += async (_, e) =>
            {
                // Narrow means the viewer is narrower than minWidth. With 860 and 470: at 900
                // pixels the wide columns show. Dropping to 800 sets narrow, lowers the area's
                // minimum to 470, rebuilds the header and reloads the rows. A resize that stays on
                // one side returns early and does no work.
                var now = e.NewSize.Width < minWidth;
                if (now == narrow) return;
                narrow = now;
                tableArea.MinWidth = now ? narrowMin : minWidth;
                headerHost.Content = header();
                if (reload != null) await reload();   // the rows follow the width too
            };
        }
        // The top bar sits in an Auto row and the scroller in the star row, so the table takes all
        // the height left under the bar.
        var all = new Grid();
        all.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        all.RowDefinitions.Add(new RowDefinition { Height = Ui.Star() });
        Grid.SetRow(scroll, 1);
        all.Children.Add(top);
        all.Children.Add(scroll);
        return all;
    }

    /// <summary>
    /// Each cell is paired with columns[i] by position, so a call may pass no more cells than there
    /// are columns.
    /// </summary>
    static Grid Row(GridLength[] columns, params UIElement[] cells)
    {
        // A text cell in a star column is wrapped in a Loose so that it can wrap.
        for (var i = 0; i < cells.Length; i++)
            if (columns[i].IsStar) { var l = new Ui.Loose(); l.Children.Add(cells[i]); cells[i] = l; }
        return Ui.Row(columns, cells);
    }

    // A date in the narrow tables drops its century: `2024-05-12` becomes `24-05-12`. Anything
    // not the ISO shape passes through untouched.
    static string ShortDay(string day) => day.Length == 10 ? day[2..] : day;

    // Whatever the narrow columns had to drop, kept behind the row as its tooltip.
    static void Hint(Grid row, params string[] parts)
    {
        // Empty parts are dropped before joining, so a missing tag list leaves no blank line. If
        // nothing is left, no tooltip is set.
        var tip = string.Join("\n", parts.Where(p => p.Length > 0));
        if (tip.Length > 0) ToolTipService.SetToolTip(row, tip);
    }

    /// <summary>
    /// Wires keyboard, double-click and a context menu onto a table's list, and returns the menu so
    /// the caller can attach it to each row. Every handler reads the entry from a row Grid's Tag
    /// and calls reload after a dialog reports a change. Edit and delete refuse trade rows.
    /// </summary>
    static MenuFlyout WireRows(Engine engine, ListView list, Func<Task> reload)
    {
        // Delete and Enter, the way a table is expected to answer the keyboard: the selection is
        // the working set. Enter edits only an entry alone in it.
        async Task editEntry(JsonNode? t)
        {
            // Trade rows never open the dialog, and only a non-zero result from EntryDialog.Show
            // triggers the reload.
            if (t != null && Ui.Str(t["type"]) != "trade" &&
                await EntryDialog.Show(engine, list.XamlRoot, t) != 0)
                await reload();
        }

        // PreviewKeyDown sees Enter before the ListView's own key handling, and marking it handled
        // keeps the list from acting on it too. With zero or several rows selected, Enter passes
        // through untouched.
        list.PreviewKeyDown += async (_, e) =>
        {
            if (e.Key != VirtualKey.Enter || list.SelectedItems.Count != 1) return;
            // Selected items are the row Grids themselves, so the entry is read from the Tag. The
            // "earlier"/"later" link carries no JsonNode tag and is skipped.
            if ((list.SelectedItem as FrameworkElement)?.Tag is not JsonNode t) return;
            e.Handled = true;
            await editEntry(t);
        };
        list.KeyDown += async (_, e) =>
        {
            // Delete collects every selected non-trade entry; trade rows and link items in the
            // selection are left out. The list reloads only if the confirm dialog reports a
            // deletion.
            if (e.Key != VirtualKey.Delete) return;
            var ids = new List<string>();
            foreach (var r in list.SelectedItems.OfType<FrameworkElement>())
                if (r.Tag is JsonNode t && Ui.Str(t["type"]) != "trade") ids.Add(Ui.Str(t["id"]));
            if (await EntryDialog.ConfirmDelete(engine, list.XamlRoot, ids)) await reload();
        };

        // The row the menu was opened on; Edit/Copy/Delete answer only for that single entry,
        // while the batch edit works on the whole selection.
        var menu = new MenuFlyout();
        // Re-evaluated on every click and on every Opening, never cached.
        JsonNode? picked() =>
            menu.Target?.Tag as JsonNode
            // the keyboard opens the menu with no target: then the single selection is the pick
            ?? (list.SelectedItem as FrameworkElement)?.Tag as JsonNode;
        var edit = new MenuFlyoutItem { Text = "编辑…", Icon = new SymbolIcon(Symbol.Edit) };
        edit.Click += async (_, _) => await editEntry(picked());
        var delete = new MenuFlyoutItem { Text = "删除", Icon = new SymbolIcon(Symbol.Delete) };
        // The menu's Delete acts only on the picked entry even when more rows are selected, unlike
        // the Delete key, which takes the whole selection.
        delete.Click += async (_, _) =>
        {
            if (picked() is JsonNode t && Ui.Str(t["type"]) != "trade" &&
                await EntryDialog.ConfirmDelete(engine, list.XamlRoot, new[] { Ui.Str(t["id"]) })) await reload();
        };
        // A second copy booked and saved on the spot — the dialog is the preview.
        var copy = new MenuFlyoutItem { Text = "复制一笔…", Icon = new SymbolIcon(Symbol.Copy) };
        copy.Click += async (_, _) =>
        {
            // No trade check is repeated here, because Opening enables Copy only for non-trade
            // expense, income or transfer rows.
            if (picked() is JsonNode t && await EntryDialog.Show(engine, list.XamlRoot, t, copy: true) != 0) await reload();
        };
        var refund = new MenuFlyoutItem { Text = "退款…", Icon = Ui.Icon("\uE7A7") };
        // Shared by the refund and reimbursement-arrival items. The role string and the row's
        // cached extras go to MoneyBack.Show, and the list reloads only when it reports a change.
        async Task showMoneyBack(string role)
        {
            if (picked() is JsonNode t && await MoneyBack.Show(engine, list.XamlRoot, t, role,
                    extras.GetValueOrDefault(Ui.Str(t["id"])))) await reload();
        }
        refund.Click += async (_, _) => await showMoneyBack("refund");
        var claim = new ToggleMenuFlyoutItem { Text = "可报销" };
        // A ToggleMenuFlyoutItem flips IsChecked before Click runs, so the new state is what gets
        // sent, and Opening resets it from the extras cache next time. Engine errors go to
        // MasterData.Fail and the list is not reloaded.
        claim.Click += async (_, _) =>
        {
            if (picked() is not JsonNode t) return;
            try
            {
                await engine.Request("set_entry_extras", new JsonObject
                    { ["id"] = Ui.Str(t["id"]), ["reimbursable"] = claim.IsChecked });
                await reload();
            }
            catch (EngineException e) { await MasterData.Fail(list.XamlRoot, e); }
        };
        var claimed = new MenuFlyoutItem { Text = "报销到账…", Icon = Ui.Icon("\uE8C7") };
        claimed.Click += async (_, _) => await showMoneyBack("reimbursement");
        // The credit cards, for 分期 — which is only offered on an expense paid with one; loaded
        // once, not on every right-click.
        var cards = new HashSet<string>();
        // Fills the card-id set once per WireRows call. Every failure is swallowed and leaves the
        // set empty or partial, so 分期 simply stays hidden.
        async Task loadCards()
        {
            try
            {
                foreach (var a in (await engine.Call("list_accounts"))?["accounts"]?.AsArray() ?? [])
                    if (Ui.Str(a?["kind"]) == "creditCard") cards.Add(Ui.Str(a?["id"]));
            }
            catch { }
        }
        // Started without awaiting, so the menu works at once. Until the call finishes, Opening
        // finds no cards and hides 分期.
        _ = loadCards();
        // The whole selection as entries, minus trade rows and any item without a JsonNode tag,
        // such as the link row.
        List<JsonNode> targeted() => [.. list.SelectedItems.OfType<FrameworkElement>()
                                        .Select(r => r.Tag as JsonNode).OfType<JsonNode>()
                                        .Where(t => Ui.Str(t["type"]) != "trade")];
        var batch = new MenuFlyoutItem { Text = "批量修改…", Icon = Ui.Icon("\uE70F") };
        batch.Click += async (_, _) =>
        {
            if (await BatchEdit.Show(engine, list.XamlRoot, targeted())) await reload();
        };
        var install = new MenuFlyoutItem { Text = "分期…", Icon = Ui.Icon("\uE8C7") };
        install.Click += async (_, _) =>
        {
            if (picked() is JsonNode t && await Installments.Edit(
                    engine, list.XamlRoot, Ui.Str(t["account_id"]), "purchase", Ui.Str(t["id"])))
                await reload();
        };
        // The money-back items trail the 删除 group with their own separator, and only on a spending
        // row that is not itself a refund or reimbursement.
        var moneyBack = new MenuFlyoutSeparator();
        menu.Items.Add(edit);
        menu.Items.Add(batch);
        menu.Items.Add(copy);
        menu.Items.Add(delete);
        menu.Items.Add(moneyBack);
        menu.Items.Add(refund);
        menu.Items.Add(claim);
        menu.Items.Add(claimed);
        menu.Items.Add(install);
        // Visibility and enablement are recomputed each time the menu opens, from the picked row
        // and the extras cache as of the last load.
        menu.Opening += (_, _) =>
        {
            var t = picked();
            var ok = t != null && Ui.Str(t["type"]) != "trade";
            edit.IsEnabled = ok;
            delete.IsEnabled = ok;
            // Batch edit appears only with two or more non-trade rows selected, whichever row was
            // right-clicked.
            batch.Visibility = targeted().Count > 1 ? Visibility.Visible : Visibility.Collapsed;
            copy.IsEnabled = ok && Ui.Str(t?["kind"]) is "expense" or "income" or "transfer";
            var extra = ok ? extras.GetValueOrDefault(Ui.Str(t?["id"])) : null;
            // A row with no cached extras still counts as a spending row. A row whose extras carry
            // a link_role is itself a refund or reimbursement and gets no money-back items.
            var spendRow = ok && Ui.Str(t?["kind"]) == "expense" && extra?["link_role"] == null;
            moneyBack.Visibility = refund.Visibility = claim.Visibility = claimed.Visibility =
                spendRow ? Visibility.Visible : Visibility.Collapsed;
            // Installments need a spending row whose account is in cards and which is not already
            // part of a split.
            install.Visibility = spendRow && cards.Contains(Ui.Str(t?["account_id"])) &&
                t?["split_id"] == null ? Visibility.Visible : Visibility.Collapsed;
            // Refund stays enabled when extras are missing. It is greyed only when the cache
            // reports nothing left refundable.
            refund.IsEnabled = extra == null || Ui.Num(extra["refundable"]) > 0;
            claim.IsChecked = extra?["reimbursable"]?.GetValue<bool>() == true;
            // Reimbursement arrival is enabled only while a reimbursement exists and is not yet
            // settled.
            claimed.IsEnabled = extra?["reimbursement"] is { } r && r["settled"]?.GetValue<bool>() != true;
        };
        // Set on the list as well, so the same menu opens where a row has no flyout of its own;
        // picked then falls back to the single selection.
        list.ContextFlyout = menu;
        // double-click edits
        list.DoubleTapped += async (_, e) =>
        {
            // Double-tap edits the selected row, read from the selection rather than from the
            // tap's source element.
            if (list.SelectedItem is FrameworkElement { Tag: JsonNode t }) await editEntry(t);
        };
        return menu;
    }

    // A page's "earlier" / "later" control — one more batch. A link rather than a button, so it
    // does not read as an action on the rows; it disables itself once clicked.
    static HyperlinkButton More(string text, Func<Task> show)
    {
        var more = new HyperlinkButton { Content = text, HorizontalAlignment = HorizontalAlignment.Left };
        // Disabling before awaiting stops a second click from loading the same batch twice; the
        // reload then clears or removes the link.
        more.Click += async (_, _) => { more.IsEnabled = false; await show(); };
        return more;
    }

    // ───── Account register ─────
    public static async Task<UIElement> Register(Engine engine, string accountId, StatusSetter status,
        MenuFlyout recordMenu, Func<Task>? importStatement = null, Func<Task>? changed = null)
    {
        // Extended selection lets the Delete key and batch edit act on several rows.
        var list = new ListView { SelectionMode = ListViewSelectionMode.Extended };
        // The page key scopes the remembered period and find text to this account, so each account
        // keeps its own.
        var page = $"register:{accountId}";
        // A register opens on all dates unless a period was saved for this account.
        var period = new PeriodNav("all", page);
        var find = new TextBox { PlaceholderText = "查找", Width = 160,
                                 Text = kept.GetValueOrDefault($"{page}:find", "") };
        // applied holds the find text the rows on screen were filtered with, so KeyUp can skip a
        // reload when nothing changed.
        var applied = "";
        var more = Ui.Secondary("");
        more.VerticalAlignment = VerticalAlignment.Center;
        // showing counts how many of the newest filtered rows are drawn. revealing marks a load
        // started by the "earlier" link, so the view can keep its place.
        var showing = Batch;
        var revealing = false;
        // All filtered rows of the last load, not just the drawn tail; the CSV export writes
        // these.
        var lastRows = new List<JsonNode>();
        MenuFlyout? rowMenu = null;
        // Published so code outside the page can reach this page's find box.
        FindBox = find;
        var record = new DropDownButton { Content = "记账", Flyout = recordMenu };
        // The menu for the account itself: editing it, its bills or valuations, reconciling,
        // importing a statement, exporting and refreshing.
        var operate = new DropDownButton { Content = "操作" };
        var menu = new MenuFlyout();
        var title = Ui.Text("", Ui.TitleSize, bold: true);
        var balanceText = Ui.Text("", 20, bold: true);
        // Set by each load from the engine's reply. The account menu's edit, bills and valuations
        // items do nothing while it is null.
        JsonNode? account = null;
        // Both start hidden. Load shows bills for credit-card accounts and valuations for asset
        // accounts.
        var bills = new MenuFlyoutItem { Text = "信用卡账单与分期…", Visibility = Visibility.Collapsed };
        var valuations = new MenuFlyoutItem { Text = "资产估值…", Visibility = Visibility.Collapsed };
        var edit = new MenuFlyoutItem { Text = "编辑账户…", Icon = new SymbolIcon(Symbol.Edit) };
        edit.Click += async (_, _) =>
        {
            if (account != null && await AccountDialog.Show(engine, list.XamlRoot, account))
                await load();
        };
        var refresh = new MenuFlyoutItem { Text = "刷新", KeyboardAcceleratorTextOverride = "F5" };
        refresh.Click += async (_, _) => await load();
        var reconcile = new MenuFlyoutItem { Text = "对账（余额调整）…" };
        reconcile.Click += async (_, _) => { if (await RecordDialogs.Reconcile(engine, list.XamlRoot, accountId)) await load(); };
        // After a change to bills or valuations, the caller's changed callback runs instead of
        // load when one is given.
        bills.Click += async (_, _) =>
        {
            if (account != null && await CreditBills.Show(engine, list.XamlRoot, account, false))
            {
                if (changed != null) await changed();
                else await load();
            }
        };
        var statement = new MenuFlyoutItem { Text = "导入银行 / 微信 / 支付宝流水…" };
        statement.Click += async (_, _) => { if (importStatement != null) await importStatement(); };
        valuations.Click += async (_, _) =>
        {
            if (account != null && await Insurance.Valuations(engine, list.XamlRoot, account))
            {
                if (changed != null) await changed();
                else await load();
            }
        };
        var export = new MenuFlyoutItem { Text = "导出 CSV…", Icon = Ui.Icon("\uEDE1") };
        // Writes lastRows with the activity text the server returned, without the marks added on
        // screen; amounts use the ungrouped Plain format.
        export.Click += async (_, _) =>
        {
            await Export.Csv($"{title.Text} 流水", new[] { "日期", "流入", "流出", "活动类型", "标签", "余额", "备注" },
                lastRows.Select(t => new[] { Ui.Str(t["date"]), Plain(t["inflow"]), Plain(t["outflow"]),
                    Ui.Str(t["activity"]), Tags(t), Plain(t["balance"]), Ui.Str(t["note"]) }));
        };
        menu.Items.Add(edit);
        menu.Items.Add(bills);
        menu.Items.Add(valuations);
        menu.Items.Add(reconcile);
        menu.Items.Add(statement);
        menu.Items.Add(export);
        menu.Items.Add(refresh);
        operate.Flyout = menu;
        // A new period resets the batch size, so the page opens on the newest Batch rows again.
        period.Changed += async () => { showing = Batch; await load(); };
        // Reloads on Enter or when the box is emptied, and only if the trimmed text differs from
        // the applied one; typing alone never reloads.
        find.KeyUp += async (_, e) => { if (e.Key == VirtualKey.Enter || find.Text.Length == 0) if (find.Text.Trim() != applied) { showing = Batch; await load(); } };
        // rowMenu is assigned before the first load, since load attaches it to each row.
        rowMenu = WireRows(engine, list, () => load());

        // Fetches the register for the period and refreshes the title, balance and account menu.
        // It then filters rows locally by the find text and redraws the newest showing rows, with
        // an optional "earlier" link on top.
        async Task load()
        {
            var filters = new JsonObject { ["account"] = accountId };
            // Adds date bounds only in month or year mode; in all mode the filter carries just the
            // account.
            period.Apply(filters);
            var result = await engine.Call("account_register", filters);
            account = result?["account"];
            bills.Visibility = Ui.Str(account?["kind"]) == "creditCard" ? Visibility.Visible : Visibility.Collapsed;
            valuations.Visibility = Ui.Str(account?["kind"]) == "asset" ? Visibility.Visible : Visibility.Collapsed;
            var currency = Ui.Str(account?["currency"]);
            title.Text = Ui.Str(account?["name"]);
            // An asset account shows what it is worth, the others their balance.
            var balance = Ui.Str(account?["kind"]) == "asset"
                ? Ui.Num(account?["total_value"]) : Ui.Num(result?["balance"]);
            // The balance turns red below zero and otherwise takes the theme's primary text brush.
            balanceText.Text = Ui.Money(balance, currency);
            balanceText.Foreground = balance < 0 ? Ui.Solid(Ui.Red) : Ui.Res("TextFillColorPrimaryBrush");
            // The trimmed text is both applied and saved, so reopening the page refills the box
            // with it.
            var q = applied = find.Text.Trim();
            kept[$"{page}:find"] = q;
            // The find runs here, case-insensitively, over activity, note and tags; an empty query
            // keeps every row.
            var rows = (result?["rows"]?.AsArray() ?? []).Where(t => q.Length == 0
                || $"{Ui.Str(t["activity"])} {Ui.Str(t["note"])} {Tags(t)}".Contains(q, StringComparison.OrdinalIgnoreCase)).ToList();
            list.Items.Clear();
            lastRows = rows;
            // Extras are fetched only for the rows about to be drawn, the last showing ones, and
            // the cache starts fresh each time.
            await LoadExtras(engine, rows.Skip(Math.Max(0, rows.Count - showing)), true);
            // Rows before index earlier stay hidden. Example: 700 filtered rows with showing 300
            // give earlier 400. The link offers 300 more with 400 remaining, and rows 400 to 699
            // are drawn.
            var earlier = Math.Max(0, rows.Count - showing);
            if (earlier > 0)
                list.Items.Add(More($"显示更早的 {Math.Min(Batch, earlier)} 条（还有 {earlier} 条）",
                    async () => { showing += Batch; revealing = true; await load(); }));
            foreach (var t in rows.Skip(earlier))
            {
                var kind = Ui.Str(t["kind"]);
                // The shared narrow flag picks the column set at build time; narrow rows move tags
                // and note into the tooltip.
                var row = narrow
                    ? Row(RegisterNarrow,
                        Cell(ShortDay(Ui.Str(t["date"]))),
                        Cell(Amount(t["inflow"]), Ui.Green, true),
                        Cell(Amount(t["outflow"]), Ui.Red, true),
                        Activity(Marked(Ui.Str(t["activity"]), t), kind),
                        Cell(Amount(t["balance"]), Ui.Num(t["balance"]) < 0 ? Ui.Red : null, true))
                    : Row(RegisterColumns,
                        Cell(Ui.Str(t["date"])),
                        Cell(Amount(t["inflow"]), Ui.Green, true),
                        Cell(Amount(t["outflow"]), Ui.Red, true),
                        Activity(Marked(Ui.Str(t["activity"]), t), kind),
                        Cell(Tags(t)),
                        Cell(Amount(t["balance"]), Ui.Num(t["balance"]) < 0 ? Ui.Red : null, true),
                        Cell(Ui.Str(t["note"]), Ui.Muted));
                if (narrow) Hint(row, Marked(Ui.Str(t["activity"]), t), Tags(t), Ui.Str(t["note"]));
                row.MinHeight = Ui.Warm ? 40 : 34;
                row.Tag = t;
                // The stripe index counts the link row too, when there is one.
                Stripe(row, list.Items.Count);
                // Trade rows get no per-row menu, though the list's own ContextFlyout still opens
                // over them.
                if (Ui.Str(t["type"]) != "trade") row.ContextFlyout = rowMenu;
                list.Items.Add(row);
            }
            // After "earlier", the view stays on the row that was first before; otherwise it
            // opens on the newest row.
            var revealAt = revealing ? Math.Min(list.Items.Count - 1,
                (earlier > 0 ? 1 : 0) + Math.Min(Batch, rows.Count - (showing - Batch))) : list.Items.Count - 1;
            // Worked revealAt example: 700 rows, with showing raised from 300 to 600, give earlier
            // 100. The link is item 0, and the old first row, row 400, lands at index 1 + min(300,
            // 700 - 300) = 301. With only 500 rows there is no link, and the old first row, row
            // 200, lands at 0 + min(300, 500 - 300) = 200.
            revealing = false;
            // The scroll is queued at low priority on the list's dispatcher, so it runs after this
            // load returns. The index is checked again inside because the list may have changed by
            // then.
            if (list.Items.Count > 0)
                list.DispatcherQueue.TryEnqueue(Microsoft.UI.Dispatching.DispatcherQueuePriority.Low, () =>
                {
                    // The newest row takes default alignment. A revealed row is aligned to the
                    // top, so the newly added rows sit above it.
                    if (revealAt >= 0 && revealAt < list.Items.Count)
                        list.ScrollIntoView(list.Items[revealAt], revealAt == list.Items.Count - 1
                            ? ScrollIntoViewAlignment.Default : ScrollIntoViewAlignment.Leading);
                });
            var inflow = Ui.Num(result?["inflow"]);
            var outflow = Ui.Num(result?["outflow"]);
            // shown counts the rows the server returned before find filtering. total takes the
            // larger of that and the reported count, so a missing count never makes total smaller
            // than shown.
            var shown = result?["rows"]?.AsArray().Count ?? 0;
            var total = Math.Max(shown, (int)Ui.Num(result?["count"]));
            // The hint appears only when the server returned fewer rows than it reports. Reaching
            // further back goes through the period picker, not the earlier link.
            more.Text = total > shown ? $"显示最近 {shown} 条，共 {total} 条；按月或按年看可以看到更早的" : "";
            // With a find query active, the record count is the matched rows; otherwise it is the
            // server's total. Flows and balance are always the server's figures for the whole
            // period.
            status(
            [
                ("流入", Ui.Money(inflow, currency), Ui.Green), ("流出", Ui.Money(outflow, currency), Ui.Red),
                ("差额", Ui.Money(inflow - outflow, currency), null), ("余额", Ui.Money(balance, currency), balance < 0 ? Ui.Red : null),
                ("记录数", (q.Length == 0 ? total : rows.Count).ToString(System.Globalization.CultureInfo.InvariantCulture), null),
            ]);
        }

        // The first load runs before the top bar is built, so account, title and balance are known
        // when the controls are chosen.
        await load();

        var left = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 14, VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(title);
        left.Children.Add(balanceText);
        // An account that holds investments gets its holdings and tabs of its own; a change there
        // rebuilds the page.
        var rebuild = changed ?? new Func<Task>(load);
        // Investment info may be null; then there are no tabs and tab stays empty.
        var invest = await AccountInvest.Info(engine, accountId);
        UIElement? holdings = (invest?["holds_investments"]?.GetValue<bool>() ?? false)
            ? await AccountInvest.Holdings(engine, accountId, invest, rebuild, rebuild) : null;
        var tab = invest == null ? "" : AccountInvest.CurrentTab(accountId, invest, holdings != null && AccountInvest.OpenCount > 0);
        var controls = new List<UIElement>();
        if (AccountInvest.TabPicker(accountId, invest, tab, rebuild) is { } picker) controls.Add(picker);
        // The register's own controls appear only on the default tab. Another tab shows just the
        // picker, plus the margin and futures menu for securities accounts.
        if (tab == "") controls.AddRange([record, period.View, find, operate, more]);
        if (Ui.Str(account?["kind"]) == "securities")
            controls.Add(AccountInvest.MarginFuturesMenu(engine, accountId, invest, rebuild));
        var bar = TwoLines(left, controls);
        // A non-default tab replaces the table with its own content, returned without going
        // through Layout, so no width watch is attached.
        if (tab != "")
        {
            var content = await AccountInvest.TabContent(engine, list.XamlRoot, accountId, tab, rebuild);
            var whole = new Grid();
            whole.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            whole.RowDefinitions.Add(new RowDefinition { Height = Ui.Star() });
            Grid.SetRow((FrameworkElement)content, 1);
            whole.Children.Add(bar);
            whole.Children.Add(content);
            return whole;
        }
        UIElement top = bar;
        // Holdings go between the bar and the table header, inside the fixed top area.
        if (holdings != null)
        {
            var stack = new StackPanel();
            stack.Children.Add(bar);
            stack.Children.Add(holdings);
            top = stack;
        }

        // A register's numbers sit in the account's own currency.
        return Layout(top,
            () => narrow ? Header(RegisterNarrow, "日期", ">流入", ">流出", "活动类型", ">余额")
                         : Header(RegisterColumns, "日期", ">流入", ">流出", "活动类型", "标签", ">余额", "备注"), list, 860, narrowMin: 470,
            reload: load);
    }

    // ───── All records (the 流水 table) ─────
    public static async Task<UIElement> Records(Engine engine, StatusSetter status, string? tag = null)
    {
        var list = new ListView { SelectionMode = ListViewSelectionMode.Extended };
        // A tag page gets its own key, so its period, kind and find are remembered apart from the
        // whole-book list.
        var page = tag == null ? "records" : $"records:{tag}";
        // The whole book opens on the current month, a tag page on all dates.
        var period = new PeriodNav(tag == null ? "month" : "all", page);
        // The kind pick is remembered per page (records / records:tag).
        var kind = new ComboBox
        {
            ItemsSource = new[] { new Choice("全部记录", null), new Choice("支出", "expense"), new Choice("收入", "income"),
                new Choice("转账", "transfer"), new Choice("余额调整", "adjustment"), new Choice("待报销", Pending) },
            SelectedIndex = int.TryParse(kept.GetValueOrDefault($"{page}:kind"), out var k) ? k : 0,
            MinWidth = 110,
        };
        var find = new TextBox { PlaceholderText = "查找备注、分类、账户", Width = 180,
                                 Text = kept.GetValueOrDefault($"{page}:find", "") };
        var applied = "";
        var count = Ui.Secondary("");
        count.VerticalAlignment = VerticalAlignment.Center;
        MenuFlyout? rowMenu = null;
        FindBox = find;
        // Period and kind changes always reload from offset 0.
        period.Changed += async () => await load();
        kind.SelectionChanged += async (_, _) => await load();
        // Same rule as the register: reload on Enter or an emptied box, and only when the text
        // differs from the applied one.
        find.KeyUp += async (_, e) => { if (e.Key == VirtualKey.Enter || find.Text.Length == 0) if (find.Text.Trim() != applied) await load(); };
        rowMenu = WireRows(engine, list, () => load());
        // load is a local function, so it can be called here even though its body follows.
        await load();

        // The find text over a pending entry's activity, account, note and tags.
        bool Found(JsonNode t) => $"{Ui.Str(t["category"])} {Ui.Str(t["account"])} {Ui.Str(t["note"])} {Tags(t)}"
            .Contains(applied, StringComparison.OrdinalIgnoreCase);

        // A batch of rows from `offset`; "显示后面的" appends the next batch under it, and the count
        // says how many of the total are on screen.
        async Task load(int offset = 0)
        {
            // Each call asks for one Batch from offset; offset 0 means a fresh page.
            var filters = new JsonObject { ["limit"] = Batch, ["offset"] = offset };
            period.Apply(filters);
            // The pending choice is never sent as a kind. Any other non-null choice becomes the
            // kind filter, and 全部记录 sends none.
            var pending = (kind.SelectedItem as Choice)?.Value == Pending;
            if (!pending && (kind.SelectedItem as Choice)?.Value is string k) filters["kind"] = k;
            applied = find.Text.Trim();
            kept[$"{page}:find"] = applied;
            // Find text and kind index are saved before the query runs, so they persist even if it
            // fails.
            kept[$"{page}:kind"] = kind.SelectedIndex.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (applied.Length > 0) filters["search"] = applied;
            if (tag != null) filters["tag"] = tag;
            // The pending queue is fetched whole, regardless of period and kind.
            var result = pending
                ? await engine.Request("entries_with",
                    new JsonObject { ["status"] = "reimbursable", ["limit"] = 2000 })
                : await engine.Call("find_transactions", filters);
            var loaded = (result?["items"]?.AsArray() ?? []).Select(x => x!).ToList();
            // The queue takes no search filter server-side, so the find text is applied here.
            if (pending && applied.Length > 0)
                loaded = loaded.Where(Found).ToList();
            // A fresh load clears the list. A later batch removes only the trailing link before
            // appending, keeping the rows already drawn.
            if (offset == 0) { list.Items.Clear(); }
            else if (list.Items.Count > 0 && list.Items[^1] is HyperlinkButton) list.Items.RemoveAt(list.Items.Count - 1);
            // Only the first batch clears the extras cache; later batches add to it, so marks on
            // earlier rows survive.
            await LoadExtras(engine, loaded, offset == 0);
            foreach (var t in loaded)
            {
                var tkind = Ui.Str(t["kind"]);
                var amount = Ui.Num(t["amount"]);
                var activity = tkind switch
                {
                    "transfer" => "转账",
                    "adjustment" => "余额调整",
                    _ => t["category"] != null ? Ui.Str(t["category"]) : "未分类",
                };
                var inflow = "";
                var outflow = "";
                // Decides which column an amount lands in. Income is inflow when zero or positive,
                // an expense only when negative, an adjustment when positive, and a transfer
                // always goes to outflow. Example: an expense of -20 shows 20.00 as inflow, and an
                // income of -5 shows 5.00 as outflow.
                var credit = tkind switch
                {
                    "income" => amount >= 0,
                    "expense" => amount < 0,
                    "adjustment" => amount > 0,
                    _ => false,
                };
                if (credit) inflow = Amount(Math.Abs(amount));
                else outflow = Amount(Math.Abs(amount));
                // A transfer names both ends, as in "A → B"; other kinds show one account.
                var accountText = tkind == "transfer" ? $"{Ui.Str(t["account"])} → {Ui.Str(t["to_account"])}"
                    : Ui.Str(t["account"]);
                var row = narrow
                    ? Row(RecordNarrow,
                        Cell(ShortDay(Ui.Str(t["date"]))),
                        Activity(Marked(activity, t), tkind),
                        Cell(inflow, Ui.Green, true),
                        Cell(outflow, tkind == "transfer" ? Ui.Accent : Ui.Red, true),
                        Cell(accountText))
                    : Row(RecordColumns,
                        Cell(Ui.Str(t["date"])),
                        Activity(Marked(activity, t), tkind),
                        Cell(inflow, Ui.Green, true),
                        Cell(outflow, tkind == "transfer" ? Ui.Accent : Ui.Red, true),
                        Cell(accountText),
                        Cell(Tags(t)),
                        Cell(Ui.Str(t["note"]), Ui.Muted),
                        Cell(Ui.Str(t["currency"])));
                // The narrow tooltip appends the currency to the account only when it differs from
                // Ui.BaseCurrency.
                if (narrow) Hint(row, Marked(activity, t), accountText + (Ui.Str(t["currency"]) == Ui.BaseCurrency ? "" : $" · {Ui.Str(t["currency"])}"), Tags(t), Ui.Str(t["note"]));
                row.MinHeight = Ui.Warm ? 40 : 34;
                row.Tag = t;
                // Striping continues from the current item count, so the bands keep alternating
                // across appended batches.
                Stripe(row, list.Items.Count);
                // Unlike the register, every row gets the menu, trade rows included; Opening
                // disables edit and delete for those.
                row.ContextFlyout = rowMenu;
                list.Items.Add(row);
            }
            var income = Ui.Num(result?["income"]);
            var expense = Ui.Num(result?["expense"]);
            var total = (int)Ui.Num(result?["total"]);
            // shown counts every row loaded so far. Example: total 750, offset 300 and 300 loaded
            // give shown 600; the link offers 150 more and calls load(600).
            var shown = offset + loaded.Count;
            // An empty batch adds no link even when total is larger.
            if (total > shown && loaded.Count > 0)
                list.Items.Add(More($"显示后面的 {Math.Min(Batch, total - shown)} 条（还有 {total - shown} 条）",
                    () => load(shown)));
            count.Text = total > shown ? $"已显示 {shown} 条，共 {total} 条" : "";
            // For the pending queue, the count line and status strip set for the page are replaced
            // with the queue's own.
            if (pending)
            {
                // 待报销 is an amount still owed: orange, with none of the income/expense totals
                // the strip usually carries.
                var summary = await engine.Request("reimbursement_summary", null);
                count.Text = "所有还没到账的报销，不分期间";
                status(
                [
                    ("待报销", Ui.Money(Ui.Num(summary?["pending"]), null), Ui.Orange),
                    ("笔数", Ui.Num(summary?["count"]).ToString("0", System.Globalization.CultureInfo.InvariantCulture), null),
                    ("累计优惠", Ui.Money(Ui.Num(summary?["discounts"]), null), null),
                ]);
            }
            else
            {
                // The difference is red only when expense exceeds income.
                status(
                [
                    ("收入", Ui.Money(income, null), Ui.Green), ("支出", Ui.Money(expense, null), Ui.Red),
                    ("差额", Ui.Money(income - expense, null), income - expense < 0 ? Ui.Red : null),
                    ("记录数", total.ToString(System.Globalization.CultureInfo.InvariantCulture), null),
                ]);
            }
        }

        // CSV of everything the current filters select, fetched 500 at a time; the pending queue
        // comes in one call.
        var export = new Button { Content = Ui.IconText("\uEDE1", "导出", 14) };
        Ui.Tip(export, "把这段时间的流水导出为 CSV 文件（Excel、WPS 可以打开）");
        export.Click += async (_, _) =>
        {
            // The button is disabled for the length of the export and re-enabled in finally even
            // on failure, so only one export runs at a time.
            export.IsEnabled = false;
            try
            {
                var all = new List<JsonNode>();
                while (true)
                {
                    // Each pass requests 500 rows from the current count, rebuilding filters from
                    // the page's present state. The search uses applied, the last text loaded, not
                    // unapplied typing in the box.
                    var filters = new JsonObject { ["limit"] = 500, ["offset"] = all.Count };
                    period.Apply(filters);
                    var pending = (kind.SelectedItem as Choice)?.Value == Pending;
                    if (!pending && (kind.SelectedItem as Choice)?.Value is string k) filters["kind"] = k;
                    if (applied.Length > 0) filters["search"] = applied;
                    if (tag != null) filters["tag"] = tag;
                    var r = pending
                        ? await engine.Request("entries_with", new JsonObject { ["status"] = "reimbursable", ["limit"] = 2000 })
                        : await engine.Call("find_transactions", filters);
                    if (pending)
                    {
                        // The pending queue ignores paging, so one call is the whole of it. The find
                        // text is applied here, as load does.
                        all.AddRange((r?["items"]?.AsArray() ?? []).Select(x => x!).Where(t => applied.Length == 0 || Found(t)));
                        break;
                    }
                    var items = (r?["items"]?.AsArray() ?? []).Select(x => x!).ToList();
                    all.AddRange(items);
                    // Stops on an empty page or once the collected count reaches the reported
                    // total. Example: a total of 1200 takes three calls, returning 500, 500 and
                    // 200.
                    if (items.Count == 0 || all.Count >= Ui.Num(r?["total"])) break;
                }
                // Rows are written with kind labels, the raw category and the ungrouped signed
                // amount, not the inflow/outflow split shown on screen.
                await Export.Csv(tag == null ? "财务记录" : $"标签 {tag}",
                    new[] { "日期", "类型", "收支项目", "金额", "账户", "转入账户", "币种", "标签", "备注" },
                    all.Select(t => new[]
                    {
                        Ui.Str(t["date"]), KindLabel(Ui.Str(t["kind"])), Ui.Str(t["category"]),
                        Plain(t["amount"]), Ui.Str(t["account"]), Ui.Str(t["to_account"]),
                        Ui.Str(t["currency"]), Tags(t), Ui.Str(t["note"]),
                    }));
            }
            catch (EngineException e) { await MasterData.Fail(list.XamlRoot, e); }
            finally { export.IsEnabled = true; }
        };
        // Both record tables switch at 860 to a 470 minimum, and reload starts again at offset 0.
        return Layout(TopBar(tag == null ? "财务记录" : $"标签：{tag}", null, null, kind, period.View, find, export, count),
            () => narrow ? Header(RecordNarrow, "日期", "活动类型", ">流入", ">流出", "资产账户")
                : Header(RecordColumns, "日期", "活动类型", ">流入", ">流出", "资产账户", "标签", "备注", "币种"),
            list, 860, narrowMin: 470,
            reload: () => load());
    }

    // ───── Tags (the 标签 page) ─────
    public static async Task<UIElement> Tags(Engine engine, StatusSetter status, Func<string, Task> openTag)
    {
        // Single selection is enough here; tags are not entries and get no row menu.
        var list = new ListView();
        // Opens on the current year unless a period was saved for the tag page.
        var period = new PeriodNav("year", "tags");

        async Task load()
        {
            var range = new JsonObject();
            period.Apply(range);
            // Two group-bys, one per kind, so 收入 and 支出 get their own columns.
            async Task<Dictionary<string, (decimal Amount, int Count)>> Totals(string kind)
            {
                // Each filter copies the period bounds from range. DeepClone is needed because a
                // JsonNode can belong to only one parent, and range's values feed both kinds.
                var filter = new JsonObject { ["kind"] = kind, ["group_by"] = "tag" };
                foreach (var (k, v) in range) filter[k] = v?.DeepClone();
                var rows = (await engine.Call("summarize", filter))?["rows"]?.AsArray() ?? new JsonArray();
                // Keyed by each group's key, with amount and count. A duplicate key in the reply
                // would make ToDictionary throw.
                return rows.ToDictionary(x => Ui.Str(x!["key"]), x => (Ui.Num(x!["amount"]), (int)Ui.Num(x!["count"])));
            }
            // The two totals are fetched one after the other.
            var spent = await Totals("expense");
            var income = await Totals("income");
            list.Items.Clear();
            // Every tag found in either kind, minus the untagged bucket, ordered by spending
            // descending; a tag with only income sorts as spending 0.
            foreach (var tag in spent.Keys.Union(income.Keys)
                .Where(k => k != "（无标签）")                 // untagged money is not a tag
                .OrderByDescending(k => spent.GetValueOrDefault(k).Amount))
            {
                // When TryGetValue fails, its out value is the default (0, 0), so the count sum
                // still works and the missing side shows blank.
                var row = Row(TagColumns,
                    Cell(tag),
                    Cell(income.TryGetValue(tag, out var i) ? Ui.Money(i.Amount, null) : "", Ui.Green, true),
                    Cell(spent.TryGetValue(tag, out var s) ? Ui.Money(s.Amount, null) : "", Ui.Red, true),
                    Cell((i.Count + s.Count).ToString(System.Globalization.CultureInfo.InvariantCulture), right: true));
                row.MinHeight = Ui.Warm ? 40 : 36;
                // The Tag holds the tag string rather than a JsonNode, which is what the
                // double-tap handler matches.
                row.Tag = tag;
                Stripe(row, list.Items.Count);
                list.Items.Add(row);
            }
            // An empty result gets a text hint instead of rows.
            if (list.Items.Count == 0)
                list.Items.Add(Ui.Secondary("这段时间没有带标签的收支。记账时在「标签」里填上，比如 旅行、装修，就能在这里按标签汇总。", 13));
            // Only Grid items are counted, so a page showing just the hint reports zero tags.
            status([("标签数", list.Items.OfType<Grid>().Count().ToString(System.Globalization.CultureInfo.InvariantCulture), null)]);
        }

        period.Changed += async () => await load();
        // Double-clicking a tag opens its entries.
        list.DoubleTapped += async (_, e) =>
        {
            if (list.SelectedItem is FrameworkElement { Tag: string tag }) await openTag(tag);
        };
        await load();
        // A fixed layout at a 480 minimum, with no narrow form and no reload on resize.
        return Layout(TopBar("标签", null, null, Ui.Secondary("双击标签查看明细"), period.View),
            Header(TagColumns, "标签", ">收入", ">支出", ">笔数"), list, 480);
    }

    // A period picker: everything, a month or a year, stepped with ◀ ▶ and remembered per page.
    sealed class PeriodNav
    {
        readonly ComboBox mode;
        readonly Button prev;
        readonly Button next;
        readonly TextBlock label;
        /// <summary>
        /// The month or year being shown. Only its year and month matter, and Shift moves it by one
        /// month or one year according to the mode.
        /// </summary>
        DateTime anchor;
        public readonly StackPanel View;
        readonly string page;
        public event Func<Task>? Changed;

        /// <summary>
        /// start picks the initial mode; a saved entry for page overrides both mode and anchor.
        /// </summary>
        public PeriodNav(string start, string page)
        {
            mode = new ComboBox
            {
                ItemsSource = new[] { new Mode("全部", "all"), new Mode("按月", "month"), new Mode("按年", "year") },
                MinWidth = 86,
            };
            prev = new Button { Content = "◀", Padding = new Thickness(8, 4, 8, 4) };
            next = new Button { Content = "▶", Padding = new Thickness(8, 4, 8, 4) };
            label = new TextBlock { VerticalAlignment = VerticalAlignment.Center, MinWidth = 92, TextAlignment = TextAlignment.Center };
            // Defaults to the current month as Periods.MonthOf gives it.
            anchor = Periods.MonthOf(DateTime.Today);
            View = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
            this.page = page;
            // The index is set before SelectionChanged is subscribed, so setting or restoring a
            // mode fires no Changed and the caller needs no extra reload.
            mode.SelectedIndex = start switch { "month" => 1, "year" => 2, _ => 0 };
            if (periods.TryGetValue(page, out var saved))
            {
                mode.SelectedIndex = saved.Mode;
                anchor = saved.Anchor;
            }
            foreach (var e in new UIElement[] { mode, prev, label, next }) View.Children.Add(e);
            Ui.Tip(prev, "上一期");
            Ui.Tip(next, "下一期");
            AutomationProperties.SetName(mode, "期间");
            // Changing mode keeps the anchor, so switching from month to year shows that month's
            // year.
            mode.SelectionChanged += async (_, _) =>
            {
                Update();
                if (Changed != null) await Changed();
            };
            prev.Click += async (_, _) => await Shift(-1);
            next.Click += async (_, _) => await Shift(1);
            Update();
        }

        /// <summary>
        /// Falls back to all when nothing is selected.
        /// </summary>
        string Key => (mode.SelectedItem as Mode)?.Key ?? "all";

        async Task Shift(int n)
        {
            // The buttons are disabled in all mode, so Shift runs only in month or year mode.
            anchor = Key == "year" ? anchor.AddYears(n) : anchor.AddMonths(n);
            Update();
            if (Changed != null) await Changed();
        }

        void Update()
        {
            var all = Key == "all";
            // Every update records the mode index and anchor for the page, and a later PeriodNav
            // for the same page restores them.
            periods[page] = (mode.SelectedIndex, anchor);
            prev.IsEnabled = next.IsEnabled = !all;
            label.Text = all ? "所有" : Key == "year" ? $"{anchor.Year} 年" : $"{anchor.Year} 年 {anchor.Month} 月";
        }

        public void Apply(JsonObject args)
        {
            // A month runs from Periods.MonthStart of the anchor month to the day before that day
            // one month later. A year is always the calendar year and ignores MonthStart. All mode
            // adds no bounds.
            var start = new DateTime(anchor.Year, anchor.Month, Periods.MonthStart);
            if (Key == "month")
            {
                Periods.Apply(args, (start, start.AddMonths(1).AddDays(-1)));
                return;
            }
            if (Key == "year")
                Periods.Apply(args, (new DateTime(anchor.Year, 1, 1), new DateTime(anchor.Year, 12, 31)));
        }

        /// <summary>
        /// ToString returns the title so the ComboBox can show it.
        /// </summary>
        record Mode(string Title, string Key)
        {
            public override string ToString() => Title;
        }
    }

    /// <summary>
    /// Shown by its title in the kind ComboBox; a null Value means no kind filter.
    /// </summary>
    record Choice(string Title, string? Value)
    {
        public override string ToString() => Title;
    }
}
