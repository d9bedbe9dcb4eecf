/*
 * Shows a dialog with a candlestick chart for one security, with a drop-down to switch between
 * day, week and month periods. Show builds the layout. The local load function then asks the
 * engine for candles when the dialog opens and on every period change, and redraws grid lines,
 * price labels, candles and date labels. The local Draw function replaces the canvas contents with
 * one message for the loading, error and empty cases. Both local functions share the canvas and
 * the summary and source text blocks.
 */
using Microsoft.UI;
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Media.Animation;
using Microsoft.UI.Xaml.Shapes;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
namespace Zalvavio;

/// <summary>日 K / 周 K / 月 K 对话框。</summary>
internal static class KLineChart
{
    public static async Task Show(Engine engine, XamlRoot xamlRoot, string code, string name)
    {
        Canvas canvas = new() {Width = 500, Height = 272};
        // Each choice holds the period key sent to the engine and how many calendar days back the
        // request starts. Index 0 (day K) is selected, so the first load uses it.
        ComboBox period = new()
        {
            ItemsSource = new[]
            {
                new Choice("日 K", "day", 180),
                new Choice("周 K", "week", 365 * 2),
                new Choice("月 K", "month", 2200)
            },
            SelectedIndex = 0,
            MinWidth = 100
        };
        TextBlock summary = Ui.Secondary("", 13);
        summary.VerticalAlignment = VerticalAlignment.Center;
        StackPanel actions = new() {Orientation = Orientation.Horizontal, Spacing = 12};
        actions.Children.Add(period);
        actions.Children.Add(summary);
        TextBlock source = Ui.Secondary("", 12);
        StackPanel root = new() {Spacing = 10, Width = 500};
        root.Children.Add(actions);
        root.Children.Add(canvas);
        root.Children.Add(source);

        async Task load()
        {
            // The choice is captured before the await so that it can be compared with the
            // selection once the reply arrives.
            Choice choice = (Choice)period.SelectedItem;
            summary.Text = "";
            source.Text = "";
            Draw("正在取行情…");
            JsonNode data;
            try
            {
                // The range runs from today minus choice.Days to today, formatted with the
                // invariant culture. For example, day K asks for the last 180 days.
                data = await engine.Request("kline", new JsonObject
                {
                    ["security"] = code,
                    ["period"] = choice.Period,
                    ["start"] = DateTime.Today.AddDays(-choice.Days).ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture),
                    ["end"] = DateTime.Today.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
                });
            }
            catch (EngineException e)
            {
                Draw(e.Message);
                return;
            }
            // A reply for a period no longer selected is dropped.
            if (choice != (Choice)period.SelectedItem) return;
            JsonArray candles = data?["candles"]?.AsArray() ?? new JsonArray();
            List<JsonNode> items = candles.Select(c => c).ToList();
            // Only the latest 120 candles are kept, so each gets at least 3.7 units of the
            // 444-wide plot. For example, 150 candles skip the first 30.
            if (items.Count > 120)
            {
                items = items.Skip(items.Count - 120).ToList();
            }
            if (items.Count == 0)
            {
                Draw("这段时间没有行情数据。");
                return;
            }
            canvas.Children.Clear();
            decimal high = items.Max(c => Ui.Num(c["high"]));
            decimal low = items.Min(c => Ui.Num(c["low"]));
            // When every high equals every low, Y would divide by zero. Widening the range by one
            // each way, with low kept at zero or above, avoids that: high = low = 5 becomes 6 and
            // 4.
            if (high <= low)
            {
                high = high + 1;
                low = Math.Max(0, low - 1);
            }
            const double width = 444;
            // Draws four grid lines, at 0, 1/3, 2/3 and all of the price range, each labelled just
            // right of the plot.
            for (int i = 0; i <= 3; i++)
            {
                decimal price = low + (high - low) * i / 3;
                Line grid = new() {X1 = 0, X2 = width, Y1 = Y(price), Y2 = Y(price), Stroke = Ui.Res("CardStrokeColorDefaultBrush"), StrokeThickness = 1};
                canvas.Children.Add(grid);
                TextBlock value = Ui.Secondary(Label(price), 11);
                Canvas.SetLeft(value, width + 6);
                Canvas.SetTop(value, Y(price) - 8);
                canvas.Children.Add(value);
            }
            // gap is each candle's horizontal slot. The body is 70% of it, clamped to between 1.5
            // and 9. With 120 candles, gap is 3.7 and the body is 2.59 wide.
            double gap = width / items.Count;
            double boxWidth = Math.Max(1.5, Math.Min(9, gap * 0.7));
            for (int i = 0; i < items.Count; i++)
            {
                JsonNode x = items[i];
                decimal open = Ui.Num(x["open"]);
                decimal close = Ui.Num(x["close"]);
                // A close at or above the open is drawn in Ui.Red, and a lower close in Ui.Green.
                Brush color = Ui.Solid(close >= open ? Ui.Red : Ui.Green);
                double left = i * gap + gap / 2;
                Line wick = new() {X1 = left, X2 = left, Y1 = Y(Ui.Num(x["high"])), Y2 = Y(Ui.Num(x["low"])), Stroke = color, StrokeThickness = 1};
                canvas.Children.Add(wick);
                // The height is at least 1, so a candle whose open equals its close still shows a
                // body.
                Rectangle body = new() {Width = boxWidth, Height = Math.Max(1, Math.Abs(Y(open) - Y(close)))};
                body.Fill = color;
                ToolTipService.SetToolTip(body, $"{Ui.Str(x["day"])}\n开 {Label(open)}　收 {Label(close)}\n高 {Label(Ui.Num(x["high"]))}　低 {Label(Ui.Num(x["low"]))}");
                Canvas.SetLeft(body, left - boxWidth / 2);
                Canvas.SetTop(body, Math.Min(Y(open), Y(close)));
                canvas.Children.Add(body);
            }
            // The date labels sit at top 254, just below the plot, which ends at 8 + 242 = 250.
            TextBlock first = Ui.Secondary(Ui.Str(items[0]["day"]), 11);
            Canvas.SetLeft(first, 0);
            Canvas.SetTop(first, 254);
            TextBlock last = Ui.Secondary(Ui.Str(items[items.Count - 1]["day"]), 11);
            Canvas.SetLeft(last, width - 66);
            Canvas.SetTop(last, 254);
            canvas.Children.Add(first);
            canvas.Children.Add(last);
            decimal lastClose = Ui.Num(items[items.Count - 1]["close"]);
            decimal firstOpen = Ui.Num(items[0]["open"]);
            // Measures the change over the whole window, from the first open to the last close. It
            // is zero when the first open is not positive, which avoids a division by zero. For
            // example, open 10 and close 11 give +10.00%.
            decimal gainPercent = firstOpen > 0 ? (lastClose / firstOpen - 1) * 100 : 0;
            summary.Text = $"收盘 {Label(lastClose)} · 这段涨跌 {gainPercent.ToString("+0.00;-0.00", System.Globalization.CultureInfo.InvariantCulture)}% · 最高 {Label(high)} · 最低 {Label(low)}";
            source.Text = Ui.Str(data?["symbol"]) + " · 行情来自" + Ui.Str(data?["source"]) + "，仅供参考";

            // Maps a price to a canvas Y: high maps to 8 and low to 250, so higher prices sit
            // higher. It reads high and low after any widening above.
            double Y(decimal price) => 8 + (double)((high - price) / (high - low)) * 242;
        }

        // Used for the loading, error and no-data states. It clears any earlier chart and shows
        // the text near the vertical middle of the canvas.
        void Draw(string text)
        {
            canvas.Children.Clear();
            TextBlock message = Ui.Secondary(text, 13);
            message.TextWrapping = TextWrapping.Wrap;
            message.Width = 500;
            Canvas.SetTop(message, 115);
            canvas.Children.Add(message);
        }

        // Every period change starts a new load. Replies that arrive for a period that is no
        // longer selected are dropped inside load.
        period.SelectionChanged += async (_, _) => await load();
        Dialog dialog = new()
        {
            XamlRoot = xamlRoot,
            Title = name + " " + code,
            Content = root,
            CloseButtonText = "关闭",
            Resources = {["ContentDialogMaxWidth"] = 620.0}
        };
        // The first load runs when the dialog opens, and ShowAsync completes only when the dialog
        // closes.
        dialog.Opened += async (_, _) => await load();
        await dialog.ShowAsync();
    }

    /// <summary>
    /// Values of 100 or more get thousands separators and two decimals; smaller values get three
    /// decimals. For example, 1234.5 gives "1,234.50" and 9.8 gives "9.800".
    /// </summary>
    internal static string Label(decimal v) => v.ToString(v >= 100 ? "#,##0.00" : "0.000", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>下拉里的选项。</summary>
    private record Choice(string Title, string Period, int Days)
    {
        /// <summary>
        /// Returning Title lets the ComboBox show the label as each item's text.
        /// </summary>
        public override string ToString() => Title;
    }
}
