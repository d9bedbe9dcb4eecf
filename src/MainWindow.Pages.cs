/*
 * Builds the main window's left navigation pane and its status bar, and handles locking, save
 * retries, theme changes and license checks for bill scanning. RefreshLeft chooses the pane by the
 * current module: the data module takes its content and a signature from BuildLeftAsync, while the
 * reports and analysis modules get a fixed list of LeftItem buttons. Each button's Tag holds its
 * Location, and a click calls Go with it. HighlightLeft later matches those tags against the
 * current location to move the highlight without rebuilding. When leftCompact is set, items are
 * drawn as a narrow rail with tooltips.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using WinRT.Interop;

namespace Zalvavio;

public sealed partial class MainWindow
{
    /// <summary>
    /// Places a bold heading in an auto-height first row, with the content filling the star-sized
    /// second row; content must be a FrameworkElement or the cast throws.
    /// </summary>
    internal static UIElement Titled(string title, UIElement content)
    {
        var head = Ui.Text(title, Ui.TitleSize, bold: true);
        head.Margin = new(28, 18, 28, 12);
        var box = new Grid();
        box.RowDefinitions.Add(new() { Height = GridLength.Auto });
        box.RowDefinitions.Add(new() { Height = Ui.Star(1) });
        Grid.SetRow((FrameworkElement)content, 1);
        box.Children.Add(head);
        box.Children.Add(content);
        return box;
    }

    /// <summary>
    /// Replaces every status bar cell, one label and value per item, with a full-width colon after
    /// the label; a null tone keeps the default foreground, and an empty list leaves the bar blank.
    /// </summary>
    void SetStatus(params IReadOnlyList<(string Label, string Value, Windows.UI.Color? Tone)> items)
    {
        statusBar.Children.Clear();
        foreach (var (label, value, tone) in items)
        {
            var cell = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 4 };
            cell.Children.Add(Ui.Secondary(label + "："));
            cell.Children.Add(Ui.Text(value, 12, foreground: tone is { } c ? Ui.Solid(c) : null));
            statusBar.Children.Add(cell);
        }
    }

    async Task ShowNetWorth()
    {
        var o = await engine.Call("ledger_overview");
        // Figures are masked only while the overview page is showing; on any other page the real
        // amounts appear even when FiguresHidden is set.
        if (current.Page == "overview" && Settings.FiguresHidden)
            SetStatus(new[] { ("资产", "****", (Windows.UI.Color?)null),
                ("负债", "****", null), ("净资产", "****", null) });
        else
            SetStatus(new[] { ("资产", Ui.Money(Ui.Num(o?["assets"])), (Windows.UI.Color?)Ui.Green),
                ("负债", Ui.Money(Ui.Num(o?["liabilities"])), (Windows.UI.Color?)Ui.Red),
                ("净资产", Ui.Money(Ui.Num(o?["net_worth"])), null) });
    }

    // Report key → short label for the compact rail. The investment report is left out, so the
    // rail keeps its lock glyph when the report is locked.
    static readonly Dictionary<string, string> ReportRail = new()
    {
        ["income"] = "收支", ["pivot"] = "统计", ["compare"] = "对比", ["byAccount"] = "账户",
        ["byTag"] = "标签", ["byPerson"] = "成员", ["trend"] = "走势", ["balance"] = "资负",
        ["cashFlow"] = "现金", ["debts"] = "债务", ["fx"] = "汇兑",
    };

    /// <summary>
    /// Outside the data module, rebuild false with an existing pane only refreshes the highlight.
    /// </summary>
    async Task RefreshLeft(bool rebuild)
    {
        // In the data module the rebuild flag is ignored; only a signature from BuildLeftAsync that
        // differs from the last one replaces the pane, so anything that changes the data pane,
        // such as a collapsed group, must change that signature.
        if (current.Module == "data")
        {
            var (content, signature) = await BuildLeftAsync();
            if (signature == leftSignature && leftPane.Content is not null)
            {
                HighlightLeft();
                return;
            }
            // The offset must be read before Content is replaced, because LeftScroll looks at
            // whatever the pane holds at the time.
            var offset = LeftScroll()?.VerticalOffset ?? 0;
            leftSignature = signature;
            leftPane.Content = content;
            // The new ScrollViewer has no layout yet, so the offset is restored on Loaded, with
            // animation disabled by the last argument; an offset of 0 needs no restore.
            if (offset > 0 && LeftScroll() is { } view)
                view.Loaded += (_, _) => view.ChangeView(null, offset, null, true);
            return;
        }
        // Clearing the signature means a later visit to the data module is not compared against a
        // signature left from an earlier data pane.
        leftSignature = null;
        if (!rebuild && leftPane.Content is not null)
        {
            HighlightLeft();
            return;
        }
        var stack = new StackPanel
        {
            Spacing = 2,
            Padding = new Thickness(8, 12, 8, 12),
        };
        if (current.Module == "reports")
        {
            // GroupBy keeps groups in the order their first entry appears; only the first heading
            // gets a top margin of 0, and later ones get 10.
            foreach (var group in ReportPages.All.GroupBy(e => e.Group))
            {
                stack.Children.Add(LeftHead(group.Key, stack.Children.Count == 0 ? 0 : 10));
                foreach (var e in group)
                    stack.Children.Add(LeftItem(
                        e.Title, new("reports", e.Key), glyph: e.Key == "investment" && !License.Allows("advancedReports")
                            ? "\uE72E" : "\uE9F9", rail: ReportRail.GetValueOrDefault(e.Key)));
            }
            stack.Children.Add(LeftHead("工具", 10));
            stack.Children.Add(LeftItem("金融计算器", new("reports", "calculators"),
                glyph: License.Allows("financialCalculators") ? "\uE8EF" : "\uE72E"));
        }
        else
        {
            // Every module other than data and reports gets this analysis list.
            stack.Children.Add(LeftItem("财务预算", new("analysis", "budgets"), glyph: "\uE8EF"));
            stack.Children.Add(LeftItem("财务诊断", new("analysis", "diagnosis"),
                glyph: License.Allows("advancedReports") ? "\uE95E" : "\uE72E"));
            stack.Children.Add(LeftItem("财务规划", new("analysis", "planning"), glyph: "\uE7C1"));
            stack.Children.Add(LeftItem("存钱计划", new("analysis", "savings"), glyph: "\uE8C7"));
        }
        // Wrapping the stack directly in a ScrollViewer is what lets LeftScroll and HighlightLeft
        // find it.
        leftPane.Content = new ScrollViewer { Content = stack };
    }

    /// <summary>
    /// Returns the pane content if it is a ScrollViewer, otherwise the first ScrollViewer child of
    /// a Grid; any other content gives null.
    /// </summary>
    ScrollViewer LeftScroll()
        => (leftPane.Content as ScrollViewer)
            ?? (leftPane.Content as Grid)?.Children.OfType<ScrollViewer>().FirstOrDefault();

    // 只换高亮，不重建左栏
    void HighlightLeft()
    {
        if (LeftScroll()?.Content is not StackPanel stack) return;
        // Location is compared by value, so swapping Page makes the loans entry stay highlighted
        // while the insurance page is open.
        var active = current with { Page = current.Module == "data" && current.Page == "insurance"
            ? "loans" : current.Page };
        // Only direct Button children are checked; headings and other elements are skipped.
        foreach (var b in stack.Children.OfType<Button>())
            Select(b, b.Tag is Location loc && loc == active);
    }

    /// <summary>
    /// For content that is a Grid whose first child is a Border, that border is the activity bar,
    /// and scaling its height between 1 and 0 shows or hides it, animated by its ScaleTransition
    /// when motion is on.
    /// </summary>
    static void Select(Button b, bool on)
    {
        b.Background = on
            ? (Ui.Warm ? Ui.Solid(Ui.BrandSoft) : Ui.Res("SubtleFillColorSecondaryBrush"))
            : Ui.Solid(Microsoft.UI.Colors.Transparent);
        if (b.Content is Grid { Children: [Border bar, ..] })
            bar.Scale = new(1, on ? 1 : 0, 1);
    }

    /// <summary>
    /// In compact mode a heading becomes a 1 px divider, collapsed for the first group (top 0);
    /// otherwise it is secondary text with the given top margin.
    /// </summary>
    FrameworkElement LeftHead(string title, double top) => leftCompact
        ? new Border
        {
            Height = 1,
            Margin = new(8, top > 0 ? 8 : 0, 8, 6),
            Background = Ui.Res("CardStrokeColorDefaultBrush"),
            Visibility = top > 0 ? Visibility.Visible : Visibility.Collapsed,
        }
        : Ui.Secondary(title, 12).With(t => t.Margin = new(12, top, 0, 2));

    /// <summary>
    /// Builds one navigation button in either the compact rail or the full row layout, selected at
    /// once if to equals the current location.
    /// </summary>
    Button LeftItem(string title, Location to, string? trailing = null, int indent = 0, string? glyph = null,
        string? rail = null)
    {
        if (leftCompact)
        {
            // CenterPoint is the middle of the 3 by 18 mark, so the vertical scale grows from its
            // centre; it starts at scale 0, hidden.
            var mark = new Border
            {
                Width = 3, Height = 18, CornerRadius = new(1.5), Background = Ui.Res("AccentFillColorDefaultBrush"),
                CenterPoint = new(1.5f, 9, 0), Scale = new(1, 0, 1), HorizontalAlignment = HorizontalAlignment.Left,
                ScaleTransition = Ui.Motion ? new Vector3Transition
                {
                    Duration = TimeSpan.FromMilliseconds(180),
                } : null,
            };
            var cell = new Grid();
            cell.Children.Add(mark);
            // A rail label replaces the icon; without one, the glyph is used, or a default glyph
            // when glyph is null.
            if (rail is not null)
            {
                var label = Ui.Text(rail, 12);
                label.HorizontalAlignment = HorizontalAlignment.Center;
                label.VerticalAlignment = VerticalAlignment.Center;
                label.TextTrimming = TextTrimming.None;
                cell.Children.Add(label);
            }
            else
                cell.Children.Add(Ui.Icon(glyph ?? "\uE8B7", 16,
                    foreground: indent > 0 ? Ui.Res("TextFillColorSecondaryBrush") : null));
            var compact = Ui.Subtle(new Button
            {
                Content = cell, Tag = to,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
                Padding = new(4, 0, 4, 0),
                MinHeight = 36, BorderThickness = new(0),
                CornerRadius = new(Ui.Warm ? 8 : 4),
            });
            // Compact buttons show no title, so the tooltip carries title and trailing text,
            // joined by an ideographic space, and opens to the right of the rail.
            Ui.Tip(compact, string.IsNullOrEmpty(trailing) ? title : title + "\u3000" + trailing);
            ToolTipService.SetPlacement(compact, PlacementMode.Right);
            Select(compact, to == current);
            compact.Click += async (_, _) => await Go(to);
            return compact;
        }
        // 激活态：左侧 3 px 圆角竖条
        var bar = new Border
        {
            Width = 3, Height = 18, CornerRadius = new(1.5), Background = Ui.Res("AccentFillColorDefaultBrush"),
            CenterPoint = new(1.5f, 9, 0), Scale = new(1, 0, 1),
            ScaleTransition = Ui.Motion ? new Vector3Transition
            {
                Duration = TimeSpan.FromMilliseconds(180),
            } : null,
        };
        // With no glyph, an empty Border still fills the icon column, so titles line up; indent is
        // applied as its left margin.
        FrameworkElement lead = glyph is not null
            ? Ui.Icon(glyph, 16, foreground: indent > 0 ? Ui.Res("TextFillColorSecondaryBrush") : null)
            : new Border();
        lead.Margin = new(indent, 0, 0, 0);
        // Columns are the 3 px bar, the icon, the title taking the remaining width and the
        // trailing text, which is empty when trailing is null.
        var row = Ui.Row([Ui.Px(3), GridLength.Auto, Ui.Star(1), GridLength.Auto], bar, lead,
            Ui.Text(title), Ui.Secondary(trailing ?? ""));
        row.ColumnSpacing = 12;
        var button = Ui.Subtle(new Button
        {
            Content = row, Tag = to,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Padding = new(4, 0, 10, 0),
            MinHeight = 36, BorderThickness = new(0),
            CornerRadius = new(Ui.Warm ? 8 : 4),
        });
        Select(button, to == current);
        button.Click += async (_, _) => await Go(to);
        return button;
    }

    /// <summary>
    /// Any account kind not listed falls back to the same default glyph LeftItem uses.
    /// </summary>
    static string KindGlyph(string kind) => kind switch
    {
        "cash" => "\uEC59",
        "debitCard" => "\uE825",
        "creditCard" => "\uE8C7",
        "deposit" => "\uE7B8",
        "stored" => "\uE8EA",
        "securities" => "\uE9D2",
        "fund" or "moneyFund" => "\uEB05",
        "receivable" => "\uE896",
        "payable" => "\uE898",
        "asset" => "\uE10F",
        _ => "\uE8B7",
    };

    /// <summary>
    /// Compact mode shows only the group icon, without chevron, count or total; in full mode a
    /// negative total is painted red.
    /// </summary>
    Button InvestGroupHead(string key, string title, string glyph, int count, decimal total, bool open)
    {
        var chevron = Ui.Icon(open ? "\uE70D" : "\uE76C", 10,
            foreground: Ui.Res("TextFillColorSecondaryBrush")); // ChevronDown / ChevronRight
        UIElement body;
        if (leftCompact)
        {
            body = Ui.Icon(glyph, 16, foreground: Ui.Res("TextFillColorSecondaryBrush"));
        }
        else
        {
            var amount = Ui.Secondary(Ui.Money(total), 12);
            if (total < decimal.Zero) amount.Foreground = Ui.Solid(Ui.Red);
            body = Ui.Row(
            [Ui.Px(3), GridLength.Auto, GridLength.Auto, Ui.Star(1), GridLength.Auto, GridLength.Auto],
            new Border(), Ui.Icon(glyph, 16, foreground: Ui.Res("TextFillColorSecondaryBrush")),
            Ui.Text(title, 14, bold: true), Ui.Secondary(count.ToString(), 11), amount, chevron
            ).With(t => t.ColumnSpacing = 8);
        }
        var head = new Button
        {
            Content = body, HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = leftCompact
                ? HorizontalAlignment.Center : HorizontalAlignment.Stretch,
            Padding = new(leftCompact ? 4 : 12, 0, 10, 0),  // 右内缩 10：折叠章节右角不贴边
            MinHeight = 32, BorderThickness = new(0), CornerRadius = new(Ui.Warm ? 8 : 4),
        };
        Ui.Subtle(head);
        Ui.Tip(head, $"{(open ? "收起" : "展开")}「{title}」");
        head.Click += async (_, _) =>
        {
            // Remove returns false when the key was absent, so the key is added; each click
            // therefore toggles the group. The set is assigned back to the property after the
            // change.
            var collapsed = Settings.CollapsedInvestGroups;
            if (!collapsed.Remove(key)) collapsed.Add(key);
            Settings.CollapsedInvestGroups = collapsed;
            // In the data module RefreshLeft ignores the rebuild flag, so this redraw happens only
            // if BuildLeftAsync's signature reflects the collapsed groups.
            await RefreshLeft(true);
        };
        return head;
    }

    async Task Lock()
    {
        // Any failure of the close request is swallowed so that locking still completes.
        if (engine is not null)
            try { await engine.Request("close"); } catch { }
        unsaved.IsOpen = false;
        trouble.IsOpen = false;
        // mainShown is cleared before ShowUnlock, so FindableEngine and OpenGuide treat the window
        // as locked from here on.
        mainShown = false;
        ShowUnlock();
    }

    void AbandonEngine(object sender, RoutedEventArgs e) => engine?.Abandon();

    async void RetrySave(object sender, RoutedEventArgs e)
    {
        // The engine is read once into a local so the null and Dead checks and the request all use
        // the same instance.
        var running = engine;
        // A dead engine is skipped so the retry does not wait on a save that cannot run.
        if (running is not null && !running.Dead) await running.Request("save");
    }

    async void OnThemeChanged(FrameworkElement sender, object args)
    {
        // Ui.Dark is set first because the painting calls that follow depend on it.
        Ui.Dark = sender.ActualTheme == ElementTheme.Dark;
        PaintFrame();
        // While locked, the unlock view is redrawn only when an unlock password is present.
        if (!mainShown) { if (unlockPassword is not null) ShowUnlock(); return; }
        PaintShell();
        // An empty pane fails the content checks in RefreshLeft, so the next refresh rebuilds with
        // the new theme's brushes even when the data signature is unchanged.
        leftPane.Content = null;
        await Reload();
    }

    async Task<bool> OpenGuide()
    {
        // True only when the engine exists, the main view is shown and screenBillScan is licensed;
        // otherwise the window is brought forward and false is returned, showing the license gate
        // only when unlocked.
        if (engine is not null && mainShown && License.Allows("screenBillScan")) return true;
        ComeForward();
        if (engine is not null && mainShown)
            await License.Gate(root.XamlRoot, "screenBillScan");
        return false;
    }

    async Task ScanBillInFront(byte[] picture)
    {
        ComeForward();
        await ScanBill(picture);
    }

    /// <summary>
    /// Returns null while the main view is hidden, so outside callers cannot reach the engine while
    /// the window is locked.
    /// </summary>
    Engine? FindableEngine() => mainShown ? engine : null;

    async Task RefreshShell()
    {
        // The left pane is rebuilt before Reload runs, so the reloaded page finds its navigation
        // already in place.
        await RefreshLeft(true);
        await Reload();
    }
}
