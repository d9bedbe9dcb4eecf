/*
 * Holds app-wide look-and-feel state (Dark, Warm, HighContrast and the motion flags) and builds
 * WinUI elements, colors and formatted amounts from it. Color getters and element factories read
 * those flags each time they run, so flags must be set before elements are built, and brushes
 * already handed out do not change afterwards. Warm colors exist twice: as getters for elements
 * built in code, and as theme dictionaries written by UseWarmTheme for stock controls. Animation
 * helpers check Motion or Animate when an element is built, not when it later loads. Amount
 * parsing and display use invariant culture, and Money falls back to BaseCurrency.
 */
using System.Text.Json.Nodes;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;

namespace Zalvavio;

/// <summary>共用的界面颜色、法币符号与小工具。</summary>
internal static class Ui
{
    public const double TitleSize = 28;

    /// <summary>
    /// One shared UISettings instance, queried for system foreground and accent colors and for
    /// AnimationsEnabled each time those are read.
    /// </summary>
    private static readonly Windows.UI.ViewManagement.UISettings settings = new();

    /// <summary>
    /// Only Red, Green, Orange and Muted go through Plain; Accent and the Warm palette keep their
    /// own colors even when this is true.
    /// </summary>
    public static bool HighContrast { get; set; }

    /// <summary>高对比度下，自定的原色一律换成系统前景色。</summary>
    private static Windows.UI.Color Plain(Windows.UI.Color own)
        => HighContrast ? settings.GetColorValue(Windows.UI.ViewManagement.UIColorType.Foreground) : own;

    /// <summary>
    /// Each getter builds its color on every read, so a HighContrast change reaches elements
    /// created afterwards but not brushes already made.
    /// </summary>
    public static Windows.UI.Color Red { get => Plain(Windows.UI.Color.FromArgb(255, 229, 72, 77)); }
    public static Windows.UI.Color Green { get => Plain(Windows.UI.Color.FromArgb(255, 48, 164, 108)); }

    /// <summary>强调色：暖主题用品牌橙，否则取系统强调色。</summary>
    public static Windows.UI.Color Accent
        => Warm ? Pick(Brand, Rgb(0xFF, 0x8A, 0x3D))
                : settings.GetColorValue(Dark
                    ? Windows.UI.ViewManagement.UIColorType.AccentLight2
                    : Windows.UI.ViewManagement.UIColorType.Accent);

    /// <summary>
    /// Also the fallback color KindColor gives to any kind it does not list.
    /// </summary>
    public static Windows.UI.Color Orange { get => Plain(Windows.UI.Color.FromArgb(255, 245, 158, 11)); }

    /// <summary>暖色主题的开关。</summary>
    public static bool Warm { get; set; }

    /// <summary>用户设置里的动效开关。</summary>
    public static bool MotionSetting { get; set; } = true;

    /// <summary>设置与系统动画开关都开着才播动效。</summary>
    public static bool Motion => MotionSetting && settings.AnimationsEnabled;

    /// <summary>临时关闭动画。</summary>
    public static bool Quiet { get; set; }

    /// <summary>可播动画：动效开启且未被临时关闭。</summary>
    public static bool Animate => Motion && !Quiet;

    /// <summary>品牌橙 #F0600A。</summary>
    public static readonly Windows.UI.Color Brand = Rgb(0xF0, 0x60, 0x0A);

    /// <summary>
    /// Every color built here is fully opaque (alpha 255).
    /// </summary>
    private static Windows.UI.Color Rgb(byte r, byte g, byte b)
        => Windows.UI.Color.FromArgb(255, r, g, b);

    /// <summary>
    /// Reads Dark at call time; the first argument is the light-mode color.
    /// </summary>
    public static Windows.UI.Color Pick(Windows.UI.Color light, Windows.UI.Color dark)
        => Dark ? dark : light;

    /// <summary>暖色主题的窗口底色。</summary>
    public static Windows.UI.Color WarmWindow => Pick(Rgb(0xF4, 0xED, 0xE4), Rgb(0x19, 0x16, 0x14));
    /// <summary>
    /// These pairs repeat the values UseWarmTheme writes: WarmWindow, WarmPage, WarmCard,
    /// WarmCardHover and WarmStroke match the base background, layer fill, card default, card
    /// secondary and card stroke brushes. Changing one side without the other makes code-built
    /// cards differ from themed controls. WarmBand has no dictionary counterpart.
    /// </summary>
    public static Windows.UI.Color WarmPage => Pick(Rgb(0xFB, 0xF8, 0xF4), Rgb(0x21, 0x1D, 0x1A));
    public static Windows.UI.Color WarmCard => Pick(Rgb(0xFF, 0xFF, 0xFF), Rgb(0x2B, 0x25, 0x21));
    public static Windows.UI.Color WarmCardHover => Pick(Rgb(0xFF, 0xF7, 0xEF), Rgb(0x34, 0x2C, 0x27));
    public static Windows.UI.Color WarmStroke => Pick(Rgb(0xEE, 0xE3, 0xD6), Rgb(0x3A, 0x31, 0x2B));
    public static Windows.UI.Color WarmBand => Pick(Rgb(0xF8, 0xF1, 0xE9), Rgb(0x30, 0x29, 0x24));

    /// <summary>浅橙色底。</summary>
    public static Windows.UI.Color BrandSoft => Pick(Rgb(0xFD, 0xE8, 0xD6), Rgb(0x48, 0x2C, 0x1B));

    /// <summary>深一档的品牌橙，用于文字与小标记。</summary>
    public static Windows.UI.Color BrandInk => Pick(Rgb(0xC9, 0x48, 0x1A), Rgb(0xFF, 0xA0, 0x6A));

    /// <summary>把界面的主题资源换成暖色，并改用品牌强调色。</summary>
    public static void UseWarmTheme(ResourceDictionary r)
    {
        // Builds both the Light and Dark theme dictionaries in one pass, whatever Dark is set to
        // now.
        foreach (bool dark in new[] { false, true })
        {
            // Chooses by the loop variable rather than by Dark, so each theme gets its own color.
            Windows.UI.Color P(Windows.UI.Color light, Windows.UI.Color night) => dark ? night : light;
            var d = new ResourceDictionary();
            // One call can cover several keys. Each key gets its own new SolidColorBrush of the
            // same color.
            Add(P(Rgb(0xFF, 0xFF, 0xFF), Rgb(0x2B, 0x25, 0x21)), "CardBackgroundFillColorDefaultBrush", "ContentDialogTopOverlay");
            Add(P(Rgb(0xFF, 0xF7, 0xEF), Rgb(0x34, 0x2C, 0x27)), "CardBackgroundFillColorSecondaryBrush");
            Add(P(Rgb(0xEE, 0xE3, 0xD6), Rgb(0x3A, 0x31, 0x2B)), "CardStrokeColorDefaultBrush", "DividerStrokeColorDefaultBrush", "ContentDialogBorderBrush");
            Add(P(Rgb(0xFB, 0xF8, 0xF4), Rgb(0x21, 0x1D, 0x1A)), "LayerFillColorDefaultBrush");
            Add(P(Rgb(0xF4, 0xED, 0xE4), Rgb(0x19, 0x16, 0x14)), "SolidBackgroundFillColorBaseBrush", "ContentDialogBackground");
            Add(P(Rgb(0xF6, 0xEE, 0xE5), Rgb(0x33, 0x2B, 0x26)), "SubtleFillColorSecondaryBrush", "ControlFillColorSecondaryBrush");
            Add(P(Rgb(0xEF, 0xE4, 0xD7), Rgb(0x3D, 0x34, 0x2E)), "SubtleFillColorTertiaryBrush");
            // Assigning replaces whatever dictionary r already held under "Light" or "Dark", so
            // keys it had before are gone.
            r.ThemeDictionaries[dark ? "Dark" : "Light"] = d;

            // Declared after its uses. It writes into the d created in the current iteration,
            // because d is a fresh variable on each pass of the loop.
            void Add(Windows.UI.Color c, params string[] keys)
                { foreach (string k in keys) d[k] = new SolidColorBrush(c); }
        }
        // The accent colors go into r itself rather than into a theme dictionary, so light and
        // dark share them.
        UseBrandAccent(r);
    }

    /// <summary>
    /// Stores Color values (not brushes) for the system accent keys: Brand as the base, three
    /// lighter and three darker fixed shades.
    /// </summary>
    private static void UseBrandAccent(ResourceDictionary r)
    {
        r["SystemAccentColor"] = Brand;
        r["SystemAccentColorLight1"] = Rgb(0xF5, 0x7A, 0x2E);
        r["SystemAccentColorLight2"] = Rgb(0xF9, 0x9A, 0x5C);
        r["SystemAccentColorLight3"] = Rgb(0xFC, 0xC0, 0x9A);
        r["SystemAccentColorDark1"] = Rgb(0xD9, 0x52, 0x0A);
        r["SystemAccentColorDark2"] = Rgb(0xB8, 0x46, 0x0A);
        r["SystemAccentColorDark3"] = Rgb(0x8F, 0x36, 0x08);
    }

    public static nint WindowHandle { get; set; }

    /// <summary>把简短的错误提示交给界面显示。</summary>
    public static Action<string>? Notice { get; set; }

    /// <summary>当前账本文件的路径。</summary>
    public static string? LedgerPath;

    /// <summary>深色模式开关。</summary>
    public static bool Dark { get; set; }

    /// <summary>
    /// In high contrast, Plain returns the system foreground and its default argument is ignored.
    /// Otherwise Muted is a gray chosen by Dark.
    /// </summary>
    public static Windows.UI.Color Muted
    {
        get
        {
            if (HighContrast)
                return Plain(default);
            return Dark
                ? Windows.UI.Color.FromArgb(255, 0xA1, 0xA1, 0xAA)
                : Windows.UI.Color.FromArgb(255, 0x6B, 0x72, 0x80);
        }
    }

    /// <summary>
    /// Looks the key up in the application-level resources at call time. The cast requires the
    /// stored value to be a Brush.
    /// </summary>
    public static Brush Res(string key) => (Brush)Application.Current.Resources[key];

    /// <summary>
    /// Makes a new brush on every call, so callers never share one instance.
    /// </summary>
    public static Brush Solid(Windows.UI.Color c) => new SolidColorBrush(c);

    public static readonly FontFamily Font = new("ms-appx:///Assets/Fonts/HarmonyOS_Sans_SC_Regular.ttf#HarmonyOS Sans SC");
    /// <summary>大标题与金额用的中等字重。</summary>
    public static readonly FontFamily FontMedium = new("ms-appx:///Assets/Fonts/HarmonyOS_Sans_SC_Medium.ttf#HarmonyOS Sans SC");

    /// <summary>
    /// A null node gives 0. A node that cannot be read as a decimal makes GetValue throw.
    /// </summary>
    public static decimal Num(JsonNode? n) => n?.GetValue<decimal>() ?? 0;
    /// <summary>
    /// A null node gives an empty string.
    /// </summary>
    public static string Str(JsonNode? n) => n?.GetValue<string>() ?? "";

    /// <summary>解析用户输入的金额：允许千分位与全角字符。</summary>
    public static bool TryAmount(string? text, out decimal value)
    {
        // value stays 0 on every false return, including a failed TryParse.
        value = 0;
        var c = new System.Text.StringBuilder();
        // Normalizes full-width input first: full-width digits shift to ASCII by offset, the
        // full-width period and the ideographic full stop become '.', the full-width comma ',' and
        // the full-width minus '-'. For example, "１，２３４．５" becomes "1,234.5".
        foreach (char ch in (text ?? "").Trim())
            c.Append(ch is >= '０' and <= '９' ? (char)('0' + ch - '０') : ch is '．' or '。' ? '.' : ch is '，' ? ',' : ch is '－' ? '-' : ch);
        string s = c.ToString();
        // Accepts an optional minus, then either plain digits or comma groups of exactly three
        // after one to three leading digits, then an optional fraction that may be empty ("12."
        // passes). A bare fraction like "-.5" also passes. "1,23", "+5", inner spaces and an empty
        // string fail.
        if (!System.Text.RegularExpressions.Regex.IsMatch(s, @"^-?(\d+|\d{1,3}(,\d{3})+)(\.\d*)?$|^-?\.\d+$"))
            return false;
        // Invariant culture fixes ',' as the group separator and '.' as the decimal point whatever
        // the OS locale. A number too large for decimal makes TryParse return false.
        return decimal.TryParse(s, System.Globalization.NumberStyles.Number,
            System.Globalization.CultureInfo.InvariantCulture, out value);
    }

    /// <summary>
    /// Formats the absolute value and puts the sign before the symbol. For example, Money(-1234.5m)
    /// with base CNY gives "-¥1,234.50", and Money(5m, "USD") gives "USD 5.00".
    /// </summary>
    public static string Money(decimal v, string? currency = null)
    {
        // A null currency takes BaseCurrency as it stands at call time.
        currency ??= BaseCurrency;
        string abs = Math.Abs(v).ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture);
        string symbol = currency == "CNY" ? "¥" : currency + " ";
        return (v < 0 ? "-" : "") + symbol + abs;
    }

    /// <summary>本位币：金额默认按它显示。</summary>
    public static string BaseCurrency = "CNY";

    /// <summary>
    /// The string passes through L10n.T before display. Foreground comes from foreground first,
    /// then color, then the primary text brush. bold and strong do the same thing.
    /// </summary>
    public static TextBlock Text(string s, double size = 14, bool bold = false, Brush? foreground = null, Brush? color = null, bool strong = false)
    {
        var t = new TextBlock { Text = L10n.T(s), FontSize = size,
            Foreground = foreground ?? color ?? Res("TextFillColorPrimaryBrush"), TextTrimming = TextTrimming.CharacterEllipsis };
        if (bold || strong)
        {
            t.FontFamily = FontMedium;
            t.FontWeight = FontWeights.Medium;
        }
        return t;
    }

    /// <summary>
    /// Sends vertical wheel turns over a horizontal scroller to the nearest ancestor ScrollViewer.
    /// handledEventsToo lets it see events the inner scroller has already marked handled.
    /// </summary>
    public static ScrollViewer WheelGoesUp(ScrollViewer sideways)
    {
        sideways.AddHandler(UIElement.PointerWheelChangedEvent, new Microsoft.UI.Xaml.Input.PointerEventHandler((_, e) =>
        {
            var props = e.GetCurrentPoint(sideways).Properties;
            // Horizontal wheel input stays with the inner scroller.
            if (props.IsHorizontalMouseWheel)
                return;
            DependencyObject? p = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(sideways);
            // Climbs the visual tree until it finds a ScrollViewer or runs out of parents.
            for (; p is not null and not ScrollViewer; p = Microsoft.UI.Xaml.Media.VisualTreeHelper.GetParent(p)) { }
            if (p is not ScrollViewer outer)
                return;
            // Subtracting the delta makes a positive delta (wheel pushed away) scroll the outer
            // view up. The final true jumps without animation.
            outer.ChangeView(null, outer.VerticalOffset - props.MouseWheelDelta, null, true);
            // Marked handled only when an outer scroller was found and moved.
            e.Handled = true;
        }), handledEventsToo: true);
        return sideways;
    }

    /// <summary>
    /// Same as Text, but with the secondary text brush and a default size of 13.
    /// </summary>
    public static TextBlock Secondary(string s, double size = 13) => Text(s, size, false, Res("TextFillColorSecondaryBrush"));

    /// <summary>
    /// Warm cards use fixed warm colors and a 14 px corner. Otherwise the card brushes come from
    /// the theme resources, with an 8 px corner.
    /// </summary>
    public static Border Card(UIElement child, double padding = 16) => Warm
        ? new Border
        {
            Child = child, Padding = new Thickness(padding), CornerRadius = new CornerRadius(14),
            Background = Solid(WarmCard), BorderBrush = Solid(WarmStroke), BorderThickness = new Thickness(1),
        }
        : new Border
        {
            Child = child, Padding = new Thickness(padding), CornerRadius = new CornerRadius(8),
            Background = Res("CardBackgroundFillColorDefaultBrush"), BorderBrush = Res("CardStrokeColorDefaultBrush"), BorderThickness = new Thickness(1),
        };

    /// <summary>Segoe Fluent 字形图标；size 约等于显示大小。</summary>
    public static FontIcon Icon(string glyph, double size = 16, Brush? foreground = null)
    {
        // The font family comes from the app resource "SymbolThemeFontFamily". With no foreground
        // given, the icon inherits one.
        var icon = new FontIcon { Glyph = glyph, FontSize = size, FontFamily = (FontFamily)Application.Current.Resources["SymbolThemeFontFamily"] };
        if (foreground is not null) icon.Foreground = foreground;
        return icon;
    }

    /// <summary>带小图标的文案行。</summary>
    public static StackPanel IconText(string glyph, string text, double size = 14)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        row.Children.Add(Icon(glyph, size));
        var t = Text(text);
        t.VerticalAlignment = VerticalAlignment.Center;
        // Clears the primary brush that Text set, so the label inherits its color just as the icon
        // does.
        t.ClearValue(TextBlock.ForegroundProperty);
        row.Children.Add(t);
        return row;
    }

    /// <summary>指标卡与账户名上的小图标，按含义挑，别让两张卡用一个符号。</summary>
    private static string MetricGlyph(string title)
        => (title.Contains("保单") || title.Contains("保额")) && !title.Contains("到期") ? "\uEA18"
            : title.Contains("净资产") ? "\uE825"
            : title.Contains("总资产") || title.Contains("市值") ? "\uE9D2"
            : title.Contains("负债") ? "\uE8C7"
            : title.Contains("借入") || title.Contains("借出") ? "\uE8EE"
            : title.Contains("收入") ? "\uE896"
            : title.Contains("支出") ? "\uE898"
            : title.Contains("结余") || title.Contains("成本") || title.Contains("本金") ? "\uE8EF"
            : title.Contains("到期") ? "\uE787"
            : title.Contains("已还") ? "\uE73E"
            : "\uEB05";

    /// <summary>
    /// The background is the tint at alpha 38 out of 255, and the glyph is the full tint. A radius
    /// of 15 on a 30 px box makes a circle in the warm theme, and a rounded square otherwise.
    /// </summary>
    private static Border Badge(string glyph, Windows.UI.Color tint) => new()
    {
        Width = 30, Height = 30,
        CornerRadius = new CornerRadius(Warm ? 15 : 8), VerticalAlignment = VerticalAlignment.Center,
        Background = Solid(Windows.UI.Color.FromArgb(38, tint.R, tint.G, tint.B)),
        Child = Icon(glyph, 15, Solid(tint)),
    };

    /// <summary>悬停亮度给可点元素，避免误以为是单纯的大卡片</summary>
    public static Border Hover(Border e)
    {
        // Captures the background at call time, so pointer exit restores that brush even if
        // Background was changed in between.
        var normal = e.Background;
        // Checks Motion, not Animate, so Quiet does not stop this 83 ms fade.
        if (Motion) e.BackgroundTransition = new BrushTransition { Duration = TimeSpan.FromMilliseconds(83) };
        e.PointerEntered += (_, _) => e.Background = Warm ? Solid(WarmCardHover) : Res("CardBackgroundFillColorSecondaryBrush");
        e.PointerExited += (_, _) => e.Background = normal;
        return e;
    }

    /// <summary>工具栏按钮：平时浑然一体，悬停才显背景（也显出分隔）</summary>
    public static T Subtle<T>(T b) where T : Control
    {
        // Writes into the control's own Resources, so these lightweight styling overrides affect
        // only this control. Borders are transparent in all four states.
        var none = Solid(Microsoft.UI.Colors.Transparent);
        foreach (var k in new[] { "", "PointerOver", "Pressed", "Disabled" })
            b.Resources["ButtonBorderBrush" + k] = none;
        b.Resources["ButtonBackground"] = b.Resources["ButtonBackgroundDisabled"] = none;
        b.Resources["ButtonBackgroundPointerOver"] = Res("SubtleFillColorSecondaryBrush");
        b.Resources["ButtonBackgroundPressed"] = Res("SubtleFillColorTertiaryBrush");
        // Also sets the properties directly, alongside the resource keys.
        b.Background = b.BorderBrush = none;
        return b;
    }

    /// <summary>数字从 0 上攀到目标值；只播一次便回静态。</summary>
    public static void CountUp(TextBlock t, decimal value, Func<decimal, string> format)
    {
        // With a zero value or animation off, the text is left as the caller set it.
        if (value == 0 || !Animate) return;
        t.Text = format(0);
        bool started = false;
        t.Loaded += (_, _) =>
        {
            // Loaded can fire again when the element re-enters the tree; the flag keeps the count
            // to a single run.
            if (started) return;
            started = true;
            var clock = System.Diagnostics.Stopwatch.StartNew();
            void Frame(object? _, object __)
            {
                // Progress runs from 0 to 1 over 700 ms and is clamped. At p = 0.5, ease = 1 -
                // 0.5³ = 0.875, so a target of 1000 shows 875.00 halfway through.
                double p = Math.Min(1, clock.Elapsed.TotalMilliseconds / 700);
                double ease = 1 - Math.Pow(1 - p, 3); // easeOutCubic：先快后慢
                // The last frame shows the exact value instead of a rounded product.
                t.Text = format(p >= 1 ? value : Math.Round(value * (decimal)ease, 2));
                // Unsubscribes from the per-frame event once the target is reached.
                if (p >= 1)
                    Microsoft.UI.Xaml.Media.CompositionTarget.Rendering -= Frame;
            }
            Microsoft.UI.Xaml.Media.CompositionTarget.Rendering += Frame;
        };
    }

    /// <summary>把面板的子元素挂上错行入场过渡。</summary>
    public static T Staggered<T>(T panel) where T : Microsoft.UI.Xaml.Controls.Panel
    {
        // Only panels built while Animate is true get the transition. Children then slide in one
        // after another from 24 px below.
        if (Animate)
            panel.ChildrenTransitions =
            [
                new EntranceThemeTransition
                {
                    IsStaggeringEnabled = true, FromVerticalOffset = 24
                },
            ];
        return panel;
    }

    /// <summary>
    /// The dot defaults to Accent. Only negative values get a color (Red); other values keep the
    /// default text brush.
    /// </summary>
    public static Border Metric(string title, decimal value, Windows.UI.Color? tint = null)
        => MetricColored(title, value, tint ?? Accent, value < 0 ? Red : null);

    /// <summary>盈亏配色：涨红跌绿，持平为灰</summary>
    public static Windows.UI.Color GainLoss(decimal v) => v > 0 ? Red : v < 0 ? Green : Muted;

    /// <summary>正负都显示符号和颜色的总览卡；note 给账户数等补充说明，不参与计算。</summary>
    public static Border MetricColored(string title, decimal value, Windows.UI.Color dot,
        Windows.UI.Color? valueColor = null, string? note = null)
    {
        // A null valueColor leaves Text to pick the primary text brush. The count-up formats each
        // step with Money in the base currency.
        var big = Text(Money(value), 26, true, valueColor is { } c ? Solid(c) : null);
        CountUp(big, value, v => Money(v));
        return MetricCard(title, big, dot, note);
    }

    /// <summary>金额隐藏时只显示星号的指标卡。</summary>
    public static Border MetricHidden(string title, Windows.UI.Color dot)
        => MetricCard(title, Text("****", 26, true), dot, null);

    /// <summary>
    /// Intermediate count-up values are rounded to whole numbers, so no fractions show.
    /// </summary>
    public static Border MetricCount(string title, int value, Windows.UI.Color dot)
    {
        var big = Text(value.ToString(System.Globalization.CultureInfo.InvariantCulture), 26, true);
        CountUp(big, value, v => Math.Round(v).ToString("0", System.Globalization.CultureInfo.InvariantCulture));
        return MetricCard(title, big, dot, null);
    }

    private static Border MetricCard(string title, TextBlock amount, Windows.UI.Color dot, string? note)
    {
        // Trimming is off so the Viewbox scales a long number down instead of cutting it. DownOnly
        // never enlarges it beyond its own size.
        amount.TextTrimming = TextTrimming.None;
        var fit = new Viewbox { Child = amount, StretchDirection = StretchDirection.DownOnly, HorizontalAlignment = HorizontalAlignment.Left, Height = 36 };
        var content = new StackPanel { Spacing = 8 };
        // 小图标只为识别而生：抢了标题的宽度会把「支出」截成「支…」，还一并吃掉省略提示；
        // 得等把这张卡挤得容不下标题时才收起图标
        var head = new Grid { ColumnSpacing = 10 };
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        head.ColumnDefinitions.Add(new ColumnDefinition { Width = Star() });
        var badge = Badge(MetricGlyph(title), dot);
        head.Children.Add(badge);
        var titleText = Secondary(title);
        titleText.VerticalAlignment = VerticalAlignment.Center;
        // The tooltip carries the full title, since the title text can be trimmed.
        ToolTipService.SetToolTip(titleText, title);
        Grid.SetColumn(titleText, 1);
        head.Children.Add(titleText);
        content.Children.Add(head);
        content.Children.Add(fit);
        if (note is not null) content.Children.Add(Secondary(note, 12));
        var card = Hover(Card(content));
        // e.NewSize is the whole card, padding included, so the badge hides once the card is
        // narrower than 130 px.
        card.SizeChanged += (_, e) => badge.Visibility = e.NewSize.Width < 130 ? Visibility.Collapsed : Visibility.Visible;
        return card;
    }

    /// <summary>等宽指标卡平铺成一排。</summary>
    public static Grid CardRow(params UIElement[] cards)
    {
        // Every card gets an equal star column, matched to it by position.
        var row = Staggered(new Grid { ColumnSpacing = 14 });
        for (int i = 0; i < cards.Length; i++)
        {
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = Star() });
            cards[i].SetValue(Grid.ColumnProperty, i);
            row.Children.Add(cards[i]);
        }
        return row;
    }

    /// <summary>细进度条：圆角轨道里用两列按比例分出填充。</summary>
    public static Grid Bar(double fraction, Windows.UI.Color color, double height = 8)
    {
        // The fraction is clamped to 0 to 1. The 0.0001 floors keep both star widths positive:
        // 0.25 splits 0.25* to 0.75*, and 0 gives a sliver 0.0001* against 1*.
        double f = Math.Clamp(fraction, 0, 1);
        var g = new Grid { Height = height, CornerRadius = new CornerRadius(height / 2),
            Background = Res("ControlFillColorSecondaryBrush"), VerticalAlignment = VerticalAlignment.Center };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(f, 0.0001), GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(1 - f, 0.0001), GridUnitType.Star) });
        var fill = new Border { CornerRadius = new CornerRadius(height / 2), Background = Solid(color) };
        if (Animate)
        {
            // The fill starts at zero width scale and, with the default center point, grows from
            // the left edge to full over 700 ms.
            fill.Scale = new System.Numerics.Vector3(0, 1, 1);
            fill.ScaleTransition = new Vector3Transition { Duration = TimeSpan.FromMilliseconds(700) };
            // The full scale is set on a later dispatcher turn, not inside the Loaded handler
            // itself.
            fill.Loaded += (_, _) => fill.DispatcherQueue.TryEnqueue(() => fill.Scale = System.Numerics.Vector3.One);
        }
        g.Children.Add(fill);
        return g;
    }

    /// <summary>
    /// Expects a fraction: 0.1234 gives "12.3%". digits 0 gives "12%", and any other digits value
    /// gives one decimal place.
    /// </summary>
    public static string Pct(decimal v, int digits = 1)
        => (v * 100).ToString(digits == 0 ? "0" : "0.0", System.Globalization.CultureInfo.InvariantCulture) + "%";

    /// <summary>同时挂给无障碍播报的悬停提示</summary>
    public static void Tip(DependencyObject element, string text)
    {
        // The same text serves as tooltip and as the name screen readers announce.
        ToolTipService.SetToolTip(element, text);
        Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(element, text);
    }

    /// <summary>两个按钮的询问框；选了主按钮才是 true。</summary>
    public static async Task<bool> Ask(XamlRoot root, string title, string text, string primary, string close)
    {
        var body = Secondary(text);
        body.TextWrapping = TextWrapping.Wrap;
        // Close is the default button, and only a Primary result returns true; any other way of
        // closing returns false.
        var dialog = new Dialog { XamlRoot = root, Title = title, Content = body, PrimaryButtonText = primary, CloseButtonText = close, DefaultButton = ContentDialogButton.Close };
        return await dialog.ShowAsync() == ContentDialogResult.Primary;
    }

    /// <summary>建好控件后顺手设几个属性，再接着用。</summary>
    public static T With<T>(this T o, Action<T> set) { set(o); return o; }

    /// <summary>
    /// Cell i goes into column i, so widths and cells pair by position.
    /// </summary>
    public static Grid Row(GridLength[] widths, params UIElement[] cells)
    {
        var g = new Grid { ColumnSpacing = 12 };
        foreach (var w in widths) g.ColumnDefinitions.Add(new ColumnDefinition { Width = w });
        for (int i = 0; i < cells.Length; i++)
        {
            cells[i].SetValue(Grid.ColumnProperty, i);
            g.Children.Add(cells[i]);
        }
        return g;
    }

    /// <summary>表单网格：两列，标签右对齐，每行一个控件</summary>
    public static Grid Form(out Action<string, FrameworkElement> line, double labelWidth = 84)
    {
        // The out delegate appends one label-and-field row per call. The label column is fixed at
        // labelWidth, and the field column is sized Auto.
        var form = new Grid { ColumnSpacing = 16 };
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(labelWidth) });
        form.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line = (label, field) =>
        {
            // The new row's index is the row count before it is added.
            int r = form.RowDefinitions.Count;
            form.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var tl = Right(Text(label));
            tl.VerticalAlignment = VerticalAlignment.Center;
            // The label copies the field's visibility now and on every later change, so hiding a
            // field hides its label too.
            tl.Visibility = field.Visibility;
            field.RegisterPropertyChangedCallback(UIElement.VisibilityProperty, (_, _) => tl.Visibility = field.Visibility);
            field.HorizontalAlignment = HorizontalAlignment.Left;
            // Field and label share one 5 px top and bottom margin; any margin the field had
            // before is replaced.
            field.Margin = tl.Margin = new Thickness(0, 5, 0, 5);
            Grid.SetRow(tl, r);
            Grid.SetRow(field, r);
            Grid.SetColumn(field, 1);
            form.Children.Add(tl);
            form.Children.Add(field);
        };
        return form;
    }

    /// <summary>不向父级要宽度的面板：按上次排布得到的宽度测量子元素</summary>
    public sealed class Loose : Microsoft.UI.Xaml.Controls.Panel
    {
        /// <summary>
        /// The width from the last arrange pass; 0 until the first one.
        /// </summary>
        double given;
        protected override Windows.Foundation.Size MeasureOverride(Windows.Foundation.Size available)
        {
            // The first measure uses the available width. Later passes use the smaller of that and
            // the last arranged width.
            double w = given > 0 ? Math.Min(available.Width, given) : available.Width;
            double h = 0;
            foreach (UIElement c in Children)
            {
                c.Measure(new Windows.Foundation.Size(w, available.Height));
                h = Math.Max(h, c.DesiredSize.Height);
            }
            // Reports zero desired width so children never push the parent wider. The height is
            // the tallest child.
            return new Windows.Foundation.Size(0, h);
        }

        protected override Windows.Foundation.Size ArrangeOverride(Windows.Foundation.Size final)
        {
            foreach (UIElement c in Children)
                c.Arrange(new Windows.Foundation.Rect(0, 0, final.Width, final.Height));
            // A width change of more than 0.5 px is stored and triggers a remeasure, so children
            // wrap to the real width. For example, arranged at 300 after an unbounded first
            // measure, the panel remeasures at 300, and the next arrange at 300 does not repeat
            // it.
            if (Math.Abs(final.Width - given) > 0.5)
            {
                given = final.Width;
                InvalidateMeasure();
            }
            return final;
        }
    }

    /// <summary>对话框正文区滚动：窗口矮时可滚动</summary>
    public static ScrollViewer DialogScroll(UIElement content, XamlRoot root)
    {
        var scroller = new ScrollViewer { Content = content };
        // Reads the root height once, at creation. A 600 px root gives 380, and anything at or
        // below 420 gives the 200 floor.
        scroller.MaxHeight = Math.Max(200, root.Size.Height - 220);
        // Leaves 14 px on the right, beside the vertical scrollbar.
        scroller.Padding = new Thickness(0, 0, 14, 0);
        return scroller;
    }

    /// <summary>通用数字框：可空、千分位、可按小数位数显示</summary>
    public static NumberBox Number(double? value = null, int digits = 2, double width = 300)
    {
        // A null value becomes NaN, which leaves the box empty. The formatter shows digits decimal
        // places with grouping.
        return new NumberBox
        {
            Width = width, Value = value ?? double.NaN,
            SpinButtonPlacementMode = NumberBoxSpinButtonPlacementMode.Hidden,
            NumberFormatter = new Windows.Globalization.NumberFormatting.DecimalFormatter
                { FractionDigits = digits, IsGrouped = true },
        };
    }

    /// <summary>
    /// An empty box (NaN) gives null. An infinite or out-of-range double makes the decimal cast
    /// throw.
    /// </summary>
    public static decimal? Value(NumberBox b) => double.IsNaN(b.Value) ? null : (decimal)b.Value;

    public static GridLength Px(double v) => new(v);
    public static GridLength Star(double v = 1) => new(v, GridUnitType.Star);

    /// <summary>
    /// Returns the same instance so it can be used inline.
    /// </summary>
    public static TextBlock Right(TextBlock t)
    {
        t.HorizontalAlignment = HorizontalAlignment.Right;
        return t;
    }

    /// <summary>泛色小标签：把「第三方」这类标注钉成一眼够得着的胶囊，而不是埋在字重较浅的正文里</summary>
    public static Border Chip(string text, Windows.UI.Color tint) => new()
    {
        CornerRadius = new CornerRadius(10),
        Padding = new Thickness(8, 2, 8, 3),
        HorizontalAlignment = HorizontalAlignment.Left,
        VerticalAlignment = VerticalAlignment.Center,
        Background = Solid(Windows.UI.Color.FromArgb(36, tint.R, tint.G, tint.B)),
        Child = Text(text, 12, false, Solid(tint)),
    };

    /// <summary>记账类型对应的颜色（首页趋势、交易列表共用）</summary>
    public static Windows.UI.Color KindColor(string kind) => kind switch
    {
        "expense" => Red,
        "income" => Green,
        "transfer" => Accent,
        _ => Orange,
    };

    /// <summary>记账类型的中文名</summary>
    public static string KindTitle(string kind) => kind switch
    {
        "expense" => "支出",
        "income" => "收入",
        "transfer" => "转账",
        "adjustment" => "余额调整",
        _ => kind,
    };
}
