/*
 * Translates Chinese interface text into the picked language at run time and rewrites it in a live
 * WinUI visual tree. Load fills an exact-match dictionary and an ordered list of regex patterns
 * from a JSON table. T caches the result of Translate, which tries exact hits, trimming, English
 * dates, patterns, separators, trailing bracket groups, colon splits and trailing punctuation,
 * recursing with a depth cap. Watch throttles layout-driven sweeps that walk the root and its open
 * popups, translating text now and registering change callbacks for later updates. Watch does
 * nothing unless Load has turned On.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using System.Runtime.InteropServices;

namespace Zalvavio;

internal static class L10n
{
    /// <summary>
    /// Set while this class writes translated text, so the change callback that the write may raise
    /// returns at once instead of translating again.
    /// </summary>
    private static bool applying;
    /// <summary>
    /// Time of the last Sweep, used by Watch to allow at most one direct sweep per 40 ms.
    /// </summary>
    private static DateTime lastSweep;
    /// <summary>
    /// True while a delayed sweep is queued, so a burst of layout updates queues only one.
    /// </summary>
    private static bool sweepQueued;

    /// <summary>The picked culture: "", or a BCP-47 tag the dictionaries answer to.</summary>
    public static string Language { get; private set; } = "";

    /// <summary>
    /// The empty tag stands for Simplified Chinese, which Load treats as translation off.
    /// </summary>
    public static readonly (string Tag, string Name)[] Languages =
        [("", "简体中文"), ("zh-Hant", "繁體中文"), ("en", "English")];

    public static bool On { get; private set; }

    /// <summary>
    /// Chinese source text to finished translation, from the table's "exact" object; Translate
    /// checks it before anything else.
    /// </summary>
    private static readonly Dictionary<string, string> exact = new();

    /// <summary>
    /// Phrase templates whose English order differs from the Chinese.
    /// `{N}` marks capture N; unreferenced captures are dropped.
    /// </summary>
    private sealed record Pattern(string Value, Regex Regex, string Anchor, int Weight,
        bool Light);

    private static readonly List<Pattern> patterns = [];

    /// <summary>
    /// Lazy head plus a greedy run of trailing full-width bracket groups, so "设置（高级）（新）" splits
    /// into "设置" and "（高级）（新）".
    /// </summary>
    private static readonly Regex tail =
        new(@"^(.+?)((?:（[^（）]*）)+)$", RegexOptions.CultureInvariant | RegexOptions.Singleline);
    private static readonly Regex brackets =
        new(@"（([^（）]*)）", RegexOptions.CultureInvariant);

    private static readonly Regex fullDay =
        new(@"^(\d{4})年(\d{1,2})月(\d{1,2})日(?: 星期[一二三四五六日])?$", RegexOptions.CultureInvariant);
    private static readonly Regex month =
        new(@"^(\d{4}) ?年 ?(\d{1,2}) ?月$", RegexOptions.CultureInvariant);
    private static readonly Regex year =
        new(@"^(\d{4}) 年$", RegexOptions.CultureInvariant);
    private static readonly Regex monthOnly =
        new(@"^(\d{1,2})月$", RegexOptions.CultureInvariant);

    private static readonly CultureInfo english = CultureInfo.GetCultureInfo("en-US");

    /// <summary>
    /// True when any character lies in U+4E00–U+9FFF; text with only full-width punctuation or
    /// digits passes through T untouched.
    /// </summary>
    private static bool Chinese(string s)
    {
        foreach (var c in s)
            if (c is >= '\u4e00' and <= '\u9fff')
                return true;
        return false;
    }

    /// <summary>
    /// TextBlock names that Text skips; they match template parts showing PlaceholderText, Title or
    /// Message, which Property translates on the owning control.
    /// </summary>
    private static readonly HashSet<string> mirrors =
        ["PlaceholderTextContentPresenter", "PlaceholderTextBlock", "Title", "Message"];

    /// <summary>
    /// Cache of T results, including text that found no translation, so failed lookups are not
    /// retried.
    /// </summary>
    private static readonly Dictionary<string, string> done = new();
    /// <summary>
    /// Tried in this order; the first separator present whose pieces yield any translation wins.
    /// </summary>
    private static readonly string[] separators =
        [" › ", " · ", "\n", "\u3000", " → ", " / ", " ~ "];

    /// <summary>
    /// Picks the language at start-up and fills the tables from Languages/{tag}.json beside the
    /// program. A language without a table still turns English dates on.
    /// </summary>
    public static void Load(string? language)
    {
        // Null and "" both mean Chinese, leaving On false.
        Language = language ?? "";
        On = Language.Length > 0;
        // Cleared before the file check, so a reload never keeps entries from the previous
        // language.
        exact.Clear();
        patterns.Clear();
        done.Clear();
        var path = Path.Combine(AppContext.BaseDirectory, "Languages", Language + ".json");
        if (!On || !File.Exists(path)) return;
        var table = JsonNode.Parse(File.ReadAllText(path));
        foreach (var (zh, text) in table?["exact"]?.AsObject() ?? [])
            exact[zh] = (string)text!;
        // File order is kept, since the first matching pattern wins.
        foreach (var p in table?["patterns"]?.AsArray() ?? [])
            patterns.Add(new Pattern((string)p!["value"]!,
                new Regex((string)p["regex"]!, RegexOptions.CultureInvariant), (string)p["anchor"]!,
                (int)p["weight"]!, (bool)p["light"]!));
    }

    /// <summary>
    /// Returns "" for null and the input unchanged when off, empty or free of ideographs; otherwise
    /// the cached or newly translated text.
    /// </summary>
    public static string T(string text)
    {
        if (text == null) return "";
        if (!On || text.Length == 0 || !Chinese(text)) return text;

        // These are the language picker's own row: they stay native.
        if (text is "简体中文" or "繁體中文") return text;
        if (done.TryGetValue(text, out var c)) return c;

        var translated = Translate(text, 0) ?? text;
        // The whole cache is dropped past 20000 entries to bound memory; later calls refill it.
        if (done.Count > 20000) done.Clear();
        return done[text] = translated;
    }

    /// <summary>
    /// Returns null when no rule applies, so callers can tell a miss from a hit. Depth counts
    /// nested splits; the trim retry keeps the same depth.
    /// </summary>
    private static string Translate(string text, int depth)
    {
        if (exact.TryGetValue(text, out var hit)) return hit;

        // Retries the trimmed core and restores the original whitespace, e.g. "  保存 " becomes "  "
        // + hit + " ". The first ordinal match of the trimmed text is its true position, since it
        // begins with a non-space.
        var trimmed = text.Trim();
        if (trimmed.Length < text.Length && trimmed.Length > 0)
        {
            var inner = Translate(trimmed, depth);
            if (inner != null)
                return text[..text.IndexOf(trimmed, StringComparison.Ordinal)] + inner +
                       text[(text.IndexOf(trimmed, StringComparison.Ordinal) + trimmed.Length)..];
        }

        // Past depth 3 only exact hits, with or without surrounding whitespace, still succeed.
        if (depth > 3) return null;

        if (Language == "en" && Day(text) is { } day) return day;

        foreach (var p in patterns)
        {
            // Cheap ordinal substring test that skips the regex when the anchor is absent.
            if (p.Anchor.Length > 0 && !text.Contains(p.Anchor, StringComparison.Ordinal)) continue;
            var m = p.Regex.Match(text);
            if (!m.Success) continue;
            // Light patterns apply only when every capture is free of ideographs.
            if (p.Light && m.Groups.Values.Skip(1).Any(g => Chinese(g.Value))) continue;
            // Each capture is translated one level deeper; a capture with no translation is kept
            // as is.
            var captures = m.Groups.Values.Skip(1).Select(g => Part(g.Value, depth + 1)).ToArray();
            return Fill(p.Value, captures);
        }

        foreach (var sep in separators)
        {
            if (!text.Contains(sep, StringComparison.Ordinal)) continue;
            var pieces = text.Split(sep);
            var any = false;
            for (var i = 0; i < pieces.Length; i++)
            {
                // A piece that fails keeps its Chinese while the others are translated, so results
                // can be mixed.
                if (!Chinese(pieces[i])) continue;
                var translated = Translate(pieces[i], depth + 1);
                if (translated == null) continue;
                pieces[i] = translated;
                any = true;
            }
            if (any) return string.Join(sep, pieces);
        }

        var trailing = tail.Match(text);
        if (trailing is { Success: true })
        {
            var head = Part(trailing.Groups[1].Value, depth + 1);
            // Each group is first looked up whole, brackets included; otherwise its inside is
            // translated and rewrapped in ASCII " (…)" for English or full-width brackets
            // otherwise.
            var suffix = brackets.Replace(trailing.Groups[2].Value,
                m => Translate(m.Value, depth + 1) ?? (Language == "en"
                    ? " (" + Part(m.Groups[1].Value, depth + 1) + ")"
                    : "（" + Part(m.Groups[1].Value, depth + 1) + "）"));
            // Returns only when something changed; otherwise falls through to the colon rule.
            if (head != trailing.Groups[1].Value || suffix != trailing.Groups[2].Value)
                return head + suffix;
        }

        var colon = text.IndexOf('：');
        // Only the subject before the first full-width colon must translate; the rest may stay
        // Chinese. A colon at either end is left to the suffix loop below.
        if (colon > 0 && colon < text.Length - 1
             && Translate(text[..colon], depth + 1) is { } subj)
            return subj + (Language == "en" ? ": " : "：")
                        + Part(text[(colon + 1)..], depth + 1);

        // Strips one trailing marker and translates the rest; " *" and "…" are kept, while colon
        // and full stop become ASCII for English.
        foreach (var (zh, en) in new[] { ("：", Language == "en" ? ": " : "："), (" *", " *"), ("…", "…"), ("。", Language == "en" ? "." : "。") })
            if (text.EndsWith(zh, StringComparison.Ordinal) && text.Length > zh.Length
                && Translate(text[..^zh.Length], depth + 1) is { } core)
                return core + en;

        return null;
    }

    /// <summary>
    /// Null when no date form matches or a number is out of range, such as month 13, which makes
    /// the DateTime constructor throw. The month-only form uses year 2000 just to format the month
    /// name.
    /// </summary>
    private static string Day(string text)
    {
        int N(Group g) => int.Parse(g.Value, CultureInfo.InvariantCulture);
        try
        {
            if (fullDay.Match(text) is { Success: true } f)
                return new DateTime(N(f.Groups[1]), N(f.Groups[2]), N(f.Groups[3])).ToString("ddd, MMM d, yyyy", english);
            if (month.Match(text) is { Success: true } m)
                return new DateTime(N(m.Groups[1]), N(m.Groups[2]), 1).ToString("MMM yyyy", english);
            if (monthOnly.Match(text) is { Success: true } mo)
                return new DateTime(2000, N(mo.Groups[1]), 1).ToString("MMM", english);
            if (year.Match(text) is { Success: true } y) return y.Groups[1].Value;
        }
        catch (ArgumentOutOfRangeException) { }

        return null;
    }

    /// <summary>
    /// Never null: gives back the input when it has no ideographs or no translation.
    /// </summary>
    private static string Part(string text, int depth) =>
        !Chinese(text) ? text : Translate(text, depth) ?? text;

    /// <summary>
    /// "{N}" takes capture N counting from 1, "{}" takes the next capture in order, and any index
    /// out of range, "{0}" included, gives "". Template "{2} of {1}" with captures A and B yields
    /// "B of A".
    /// </summary>
    private static string Fill(string template, string[] values)
    {
        var next = 0;
        return Regex.Replace(template, @"\{(\d*)\}", m =>
        {
            var i = m.Groups[1].Length > 0
                ? int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture) - 1
                : next++;
            return i >= 0 && i < values.Length ? values[i] : "";
        });
    }

    /// <summary>
    /// Each call adds another handler, so call it once per root. Within 40 ms of the last sweep,
    /// one low-priority sweep is queued 45 ms later so the final change of a burst is still
    /// translated.
    /// </summary>
    public static void Watch(FrameworkElement root)
    {
        if (!On) return;
        root.LayoutUpdated += (_, _) =>
        {
            if ((DateTime.UtcNow - lastSweep).TotalMilliseconds >= 40) Sweep(root);
            else if (!sweepQueued)
            {
                sweepQueued = true;
                root.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, async () =>
                {
                    await Task.Delay(45);
                    sweepQueued = false;
                    Sweep(root);
                });
            }
        };
    }

    /// <summary>
    /// Popups are walked separately because they are not children of the root. Those two exception
    /// types end the sweep quietly; the next layout update tries again.
    /// </summary>
    private static void Sweep(FrameworkElement root)
    {
        lastSweep = DateTime.UtcNow;
        try
        {
            Walk(root);
            if (root.XamlRoot is { } xr)
                foreach (var popup in VisualTreeHelper.GetOpenPopupsForXamlRoot(xr))
                    if (popup.Child is { } popupChild) Walk(popupChild);
        }
        catch (Exception e) when (e is COMException or InvalidOperationException) { }
    }

    /// <summary>
    /// Depth-first walk with an explicit stack. TextBlock and menu items use continue, skipping
    /// their children and tooltip; the other matched controls break and go on to tooltip and
    /// children.
    /// </summary>
    private static void Walk(DependencyObject root)
    {
        var stack = new Stack<DependencyObject>();
        stack.Push(root);
        while (stack.Count > 0)
        {
            var o = stack.Pop();
            switch (o)
            {
                case TextBlock block: Text(block); continue;
                case MenuFlyoutItem item: Property(item, MenuFlyoutItem.TextProperty, nameof(MenuFlyoutItem.Text)); continue;
                case MenuFlyoutSubItem sub: Property(sub, MenuFlyoutSubItem.TextProperty, nameof(MenuFlyoutSubItem.Text)); continue;
                case InfoBar bar:
                    Property(bar, InfoBar.TitleProperty, nameof(InfoBar.Title));
                    Property(bar, InfoBar.MessageProperty, nameof(InfoBar.Message));
                    break;
                case ContentDialog dlg:
                    Property(dlg, ContentDialog.TitleProperty, nameof(ContentDialog.Title));
                    Property(dlg, ContentDialog.PrimaryButtonTextProperty, nameof(ContentDialog.PrimaryButtonText));
                    Property(dlg, ContentDialog.SecondaryButtonTextProperty, nameof(ContentDialog.SecondaryButtonText));
                    Property(dlg, ContentDialog.CloseButtonTextProperty, nameof(ContentDialog.CloseButtonText));
                    break;
                case TextBox box: Property(box, TextBox.PlaceholderTextProperty, nameof(TextBox.PlaceholderText)); break;
                case PasswordBox box: Property(box, PasswordBox.PlaceholderTextProperty, nameof(PasswordBox.PlaceholderText)); break;
                case ComboBox box: Property(box, ComboBox.PlaceholderTextProperty, nameof(ComboBox.PlaceholderText)); break;
                case CalendarDatePicker box: Property(box, CalendarDatePicker.PlaceholderTextProperty, nameof(CalendarDatePicker.PlaceholderText)); break;
                case NumberBox box: Property(box, NumberBox.PlaceholderTextProperty, nameof(NumberBox.PlaceholderText)); break;
            }

            // Only string tooltips are replaced; ToolTip objects are left as they are.
            if (o is FrameworkElement fe && ToolTipService.GetToolTip(fe) is string tip && Chinese(tip) && T(tip) is { } t && t != tip)
                ToolTipService.SetToolTip(fe, t);

            var n = VisualTreeHelper.GetChildrenCount(o);
            for (var i = 0; i < n; i++) stack.Push(VisualTreeHelper.GetChild(o, i));
        }
    }

    /// <summary>
    /// Each block is hooked once for its lifetime through the weak table.
    /// </summary>
    private static void Text(TextBlock block)
    {
        if (watched.TryGetValue(block, out _)) return;
        if (mirrors.Contains(block.Name)) return;
        watched.Add(block, new Seen());

        // A block inside a ContentPresenter that is not itself the Content displays the
        // presenter's Content, so translation is taken from Content rather than the block's own
        // Text.
        if (VisualTreeHelper.GetParent(block) is ContentPresenter p && p.Content != block)
        {
            void Sync()
            {
                if (p.Content is null or UIElement) return;
                var t = T(p.Content as string ?? p.Content.ToString() ?? "");
                if (block.Text != t) block.Text = t;
            }

            // Already Chinese: sync now and on every Content change. Otherwise sync only when new
            // Content has ideographs.
            if (Chinese(block.Text))
            {
                Sync();
                p.RegisterPropertyChangedCallback(ContentPresenter.ContentProperty, (_, _) => Sync());
            }
            else p.RegisterPropertyChangedCallback(ContentPresenter.ContentProperty, (_, _) =>
            {
                if (p.Content is not (null or UIElement) && Chinese(p.Content as string ?? p.Content.ToString() ?? "")) Sync();
            });
            return;
        }
        Apply(block);
        block.RegisterPropertyChangedCallback(TextBlock.TextProperty, (o, _) => Apply((TextBlock)o));
    }

    private static void Apply(TextBlock block)
    {
        if (applying) return;
        // Only a changed, non-empty result is written, so already-translated text causes no
        // further writes.
        if (block.Text is { Length: > 0 } text && Chinese(text) && T(text) is { } en && en != text)
        {
            applying = true;
            try { block.Text = en; }
            finally { applying = false; }
        }
    }

    /// <summary>
    /// Translates the current value at every sweep, but registers the callback only once per
    /// control and property name.
    /// </summary>
    private static void Property(DependencyObject control, DependencyProperty property, string name)
    {
        void Sync(DependencyObject o, DependencyProperty _)
        {
            if (applying || o.GetValue(property) is not string text
                || !Chinese(text) || T(text) is not { } en || en == text) return;
            applying = true;
            try { o.SetValue(property, en); }
            finally { applying = false; }
        }

        Sync(control, null);
        // HashSet.Add returns false when the name is already recorded, so repeated sweeps add no
        // extra callbacks.
        if (!watchedProperties.GetOrCreateValue(control).Add(name)) return;
        control.RegisterPropertyChangedCallback(property, Sync);
    }

    /// <summary>
    /// Empty marker value, since the watched table needs only key presence.
    /// </summary>
    private sealed class Seen;

    private static readonly ConditionalWeakTable<DependencyObject, Seen> watched = new();
    private static readonly ConditionalWeakTable<DependencyObject, HashSet<string>> watchedProperties = new();
}
