/*
 * Shows a modal search dialogue and returns what the user picks. Each user keystroke starts
 * Refresh, which waits briefly, sends the trimmed text to the engine's "search" request and
 * rebuilds the list with one row per hit. Every row carries a Hit in its Tag. Pressing submit
 * takes the first row and clicking takes the clicked row; both store it in chosen and hide the
 * dialogue. Closing the dialogue any other way returns null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace Zalvavio;

/// <summary>
/// The search dialogue. Typing queries the engine after a short pause; the result that is clicked,
/// or the first one when the query is submitted, is returned.
/// </summary>
internal static class Search
{
    /// <summary>
    /// What Show returns: the engine's kind string for the hit and its id, both read as strings
    /// from the hit's JSON.
    /// </summary>
    public sealed record Hit(string Kind, string Id);

    /// <summary>
    /// Maps an engine kind to a display label and an icon glyph. An unknown kind gets an empty
    /// label, which the detail line then leaves out, and a fallback glyph.
    /// </summary>
    static readonly Dictionary<string, (string, string)> Kinds = new()
    {
        ["account"] = ("账户", "\uE8C7"),
        ["security"] = ("证券", "\uE9D2"),
        ["plan"] = ("计划", "\uE823"),
        ["loan"] = ("借贷", "\uE8EE"),
        ["policy"] = ("保单", "\uEA18"),
        ["transaction"] = ("流水", "\uE8A5"),
    };

    public static async Task<Hit?> Show(Engine engine, XamlRoot root)
    {
        var box = new AutoSuggestBox
        {
            PlaceholderText = "搜索账户、证券、计划、借贷、保单和流水（金额、日期也行）",
            QueryIcon = new SymbolIcon(Symbol.Find),
            Width = 520,
        };
        var list = new ListView
        {
            SelectionMode = ListViewSelectionMode.Single,
            IsItemClickEnabled = true,
            Height = 360,
            Width = 520,
        };
        var empty = Ui.Secondary("输入要找的内容，例如 房贷、招行、午餐 2026-11、>500。", 13);
        empty.TextWrapping = TextWrapping.Wrap;

        var panel = new StackPanel { Spacing = 10 };
        panel.Children.Add(box);
        panel.Children.Add(empty);
        panel.Children.Add(list);

        var dialog = new Dialog
        {
            XamlRoot = root,
            Title = "搜索",
            Content = panel,
            CloseButtonText = "关闭",
        };
        dialog.Resources["ContentDialogMaxWidth"] = 600d;

        Hit? chosen = null;
        // Shared with every Refresh call. Each call takes the next number, and only the call still
        // holding the latest number may change the list or text.
        int asked = 0;

        // Only the latest query is answered; earlier ones that come back late are dropped.
        async Task Refresh()
        {
            int mine = ++asked;
            // Debounce. If three characters are typed within 220 ms, calls 1, 2 and 3 start, but
            // only call 3 still matches asked after the delay and goes on.
            await Task.Delay(220);
            if (mine != asked) return;

            string query = box.Text.Trim();
            list.Items.Clear();
            if (query.Length == 0)
            {
                empty.Text = "输入要找的内容，例如 房贷、招行、午餐 2026-11、>500。";
                return;
            }

            JsonArray hits;
            try
            {
                // Asks for at most 60 hits. A null reply or a missing "hits" array counts as no
                // hits.
                hits = (await engine.Request("search", new JsonObject { ["q"] = query, ["limit"] = 60 }))?["hits"]?.AsArray()
                    ?? new JsonArray();
            }
            catch (Exception e)
            {
                // On failure the error text takes the hint's place and the list stays empty, unless
                // a newer query has begun.
                if (mine == asked) empty.Text = e.Message;
                return;
            }
            // A newer keystroke may have arrived while the request was pending. Without this
            // check, stale results would replace newer ones.
            if (mine != asked) return;

            empty.Text = hits.Count == 0 ? "没有找到。" : $"找到 {hits.Count} 项";
            foreach (var hit in hits.Select(x => x!))
            {
                string kind = Ui.Str(hit["kind"]);
                var (label, glyph) = Kinds.GetValueOrDefault(kind, ("", "\uE721"));

                var text = new StackPanel { Spacing = 1, VerticalAlignment = VerticalAlignment.Center };
                text.Children.Add(Ui.Text(Ui.Str(hit["title"]), 14));
                // Joins only the non-empty parts with " · ". A hit with label 账户, no date and
                // detail "x" shows "账户 · x".
                string detail = string.Join(" · ",
                    new[] { label, Ui.Str(hit["date"]), Ui.Str(hit["detail"]) }.Where(s => s.Length > 0));
                text.Children.Add(Ui.Secondary(detail, 12));

                var amount = hit["amount"];
                // An empty Border fills the third column when the hit has no amount.
                UIElement money = amount == null
                    ? new Border()
                    : Ui.Right(Ui.Text(Ui.Money(Ui.Num(amount)), 14));

                var row = Ui.Row(
                    new[] { GridLength.Auto, Ui.Star(1), GridLength.Auto },
                    new UIElement[] { Ui.Icon(glyph, 16, Ui.Res("TextFillColorSecondaryBrush")), text, money });
                row.Padding = new Thickness(0, 4, 0, 4);
                row.Tag = new Hit(kind, Ui.Str(hit["id"]));
                list.Items.Add(row);
            }
        }

        box.TextChanged += async (_, e) =>
        {
            // Only typed input triggers a search. Text set by code does not.
            if (e.Reason == AutoSuggestionBoxTextChangeReason.UserInput)
                await Refresh();
        };
        box.QuerySubmitted += (_, _) =>
        {
            // If the list is empty, for instance during the 220 ms wait, submitting does nothing
            // and the dialogue stays open.
            if (list.Items.FirstOrDefault() is FrameworkElement { Tag: Hit hit })
            {
                chosen = hit;
                dialog.Hide();
            }
        };
        list.ItemClick += (_, e) =>
        {
            if (e.ClickedItem is FrameworkElement { Tag: Hit hit })
            {
                chosen = hit;
                dialog.Hide();
            }
        };
        box.Loaded += (_, _) => box.Focus(FocusState.Programmatic);

        await dialog.ShowAsync();
        return chosen;
    }
}
