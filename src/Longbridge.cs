/*
 * Builds a WinUI page for linking a brokerage account and importing its orders, positions and cash
 * flows. The page has three views: an editor, a connected summary, and an import preview. All
 * handlers share local state captured by nested functions, and the page picks its view from that
 * state. Each action sends a named request to the Engine, usually replaces the local link JSON
 * with the reply, and calls Redraw to rebuild the whole page. Login opens a browser and waits in
 * AwaitCallback, which listens on loopback for one redirect carrying the authorization code.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Windows.UI;

namespace Zalvavio;

internal static class Longbridge
{
    /// <summary>
    /// Fetches the link state once and returns a ContentControl whose Content is swapped on every
    /// Redraw. error, message, editing, preview, waiting and link are closure locals shared by
    /// every view and handler. status shows progress text while fetching, and synced is awaited
    /// only after a successful import.
    /// </summary>
    public static async Task<UIElement> Page(Engine engine, DataPages.StatusSetter status, Func<Task> synced)
    {
        var host = new ContentControl
        {
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            VerticalContentAlignment = VerticalAlignment.Stretch,
        };
        // A null reply becomes an empty object, so every later lookup yields null and the page
        // opens in the editor.
        var link = await engine.Request("longbridge_link") ?? new JsonObject();
        string? error = null;
        string? message = null;
        // 还没设置过就直接进编辑页；设置过以后停在「已连接」状态。
        var editing = link["configured"]?.GetValue<bool>() != true;
        // Holds the last fetch result; while it is non-null and editing is false, Build shows the
        // preview instead of the connected card.
        JsonNode? preview = null;
        // Non-null exactly while a login waits for the browser; its existence disables the login
        // button and shows the cancel link.
        CancellationTokenSource? waiting = null; // 正在等浏览器回调时可以取消

        // Yields first so the swap runs as a later continuation on the UI context rather than
        // inside the calling handler's synchronous part. Build creates every control anew, so
        // anything typed but not sent through Collect is lost.
        async Task Redraw() { await Task.Yield(); host.Content = Build(); }

        // Error is shown in red above any message in green, then exactly one view is added;
        // editing takes priority over a pending preview.
        ScrollViewer Build()
        {
            var page = new StackPanel { Spacing = 14 };
            var intro = Ui.Secondary("通过长桥 OpenAPI 只读获取订单、持仓和资金流水，自动记入对应的证券账户。不会下单或转账，密钥随账本一起加密保存在本地。", 13);
            intro.TextWrapping = TextWrapping.Wrap;
            page.Children.Add(intro);
            if (error is not null)
            {
                var e = Ui.Text(error, 13, false, Ui.Solid(Ui.Red)); e.TextWrapping = TextWrapping.Wrap;
                page.Children.Add(e);
            }
            if (message is not null)
            {
                var m = Ui.Text(message, 14, true, Ui.Solid(Ui.Green)); m.TextWrapping = TextWrapping.Wrap;
                page.Children.Add(m);
            }

            if (editing) page.Children.Add(Editor());
            else if (preview is not null) page.Children.Add(Preview(preview));
            else page.Children.Add(Connected());

            var scroll = new ScrollViewer { Content = page };
            scroll.Padding = new Thickness(28, 0, 28, 28);
            scroll.HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled;
            return scroll;
        }

        // 连接与设置。
        UIElement Editor()
        {
            // Each region and auth mode becomes a Choice of title and code. If the stored value
            // matches no code, nothing is selected and Collect sends null for it.
            var regions = (link["regions"]?.AsArray() ?? []).Select(r => new Choice(Ui.Str(r!["title"]), Ui.Str(r!["code"]))).ToList();
            var modes = (link["auth_modes"]?.AsArray() ?? []).Select(r => new Choice(Ui.Str(r!["title"]), Ui.Str(r!["code"]))).ToList();
            var region = new ComboBox { ItemsSource = regions, Width = 300, SelectedItem = regions.FirstOrDefault(r => r.Value == Ui.Str(link["region"])) };
            var mode = new ComboBox { ItemsSource = modes, Width = 300, SelectedItem = modes.FirstOrDefault(r => r.Value == Ui.Str(link["auth_mode"])) };
            var authorized = link["authorized"]?.GetValue<bool>() == true;
            var loginButton = new Button
            {
                Content = authorized ? "重新登录" : "登录长桥并授权",
                Style = (Style)Application.Current.Resources["AccentButtonStyle"],
                IsEnabled = waiting is null,
            };
            var loginState = Ui.Text(
                waiting is not null ? "已在浏览器打开长桥授权页，登录并同意授权后会自动回到这里（5 分钟内有效）。" : authorized ? "已授权" : "未授权",
                13, false,
                authorized && waiting is null ? Ui.Solid(Ui.Green) : Ui.Res("TextFillColorSecondaryBrush"));
            loginState.TextWrapping = TextWrapping.Wrap;
            loginState.Width = 300;
            // Cancelling the token makes AwaitCallback throw OperationCanceledException, which the
            // login handler turns into the cancelled/timed-out error.
            var cancelButton = new HyperlinkButton { Content = "取消", Visibility = waiting is null ? Visibility.Collapsed : Visibility.Visible };
            cancelButton.Click += (_, _) => waiting?.Cancel();
            var oauth = new StackPanel { Spacing = 6 };
            oauth.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { loginButton, cancelButton } });
            oauth.Children.Add(loginState);
            var appKey = new TextBox { Width = 300, Text = Ui.Str(link["app_key"]), PlaceholderText = "App Key" };
            var hasSecret = link["has_secret"]?.GetValue<bool>() == true;
            // Password boxes are never prefilled. Collect always sends their current text, so with
            // has_secret set, an empty value is what the placeholder describes as keeping the
            // stored one.
            var appSecret = new PasswordBox { Width = 300, PlaceholderText = hasSecret ? "已保存，不改可留空" : "App Secret" };
            var token = new PasswordBox { Width = 300, PlaceholderText = hasSecret ? "已保存，不改可留空" : "Access Token" };
            var where = new HyperlinkButton
            {
                Content = "长桥开放平台 › 用户中心 › 应用凭证",
                NavigateUri = new Uri("https://open.longportapp.com/account"),
                Padding = new Thickness(0),
            };
            var from = new CalendarDatePicker { Width = 300, DateFormat = "{year.full}-{month.integer(2)}-{day.integer(2)}" };
            // sync_from is accepted only as invariant yyyy-MM-dd. Otherwise the picker stays
            // empty, and Collect then omits sync_from.
            if (DateTime.TryParseExact(Ui.Str(link["sync_from"]), "yyyy-MM-dd",
                System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var fromDay))
                from.Date = new DateTimeOffset(fromDay);

            // 长桥的币种对应到账本里的哪个证券账户。
            var choices = (link["choices"]?.AsArray() ?? []).Select(c => c!).ToList();
            // Maps a currency code to the chosen account id, which is the same value each picker's
            // Choice carries.
            var mapped = link["accounts"] as JsonObject;
            var pickers = new Dictionary<string, ComboBox>();
            var form = Ui.Form(out var row, 110);
            row("接入区域", region);
            row("认证方式", mode);
            row("长桥账户", oauth);
            row("App Key", appKey);
            row("App Secret", appSecret);
            row("Access Token", token);
            row("获取方式", where);
            row("从这天开始同步", from);
            foreach (var currency in (link["currencies"]?.AsArray() ?? []).Select(c => Ui.Str(c)))
            {
                // The first entry's value is an empty string, meaning the currency is not synced;
                // it is also the fallback. With mapped {"HKD":"7"} and a choice whose id is "7",
                // that choice is selected, while an unknown id falls back to this entry.
                var items = new List<Choice> { new("不同步", "") };
                items.AddRange(choices.Select(c => new Choice($"{Ui.Str(c!["name"])}（{Ui.Str(c!["currency"])}）", Ui.Str(c!["id"]))));
                var pick = new ComboBox { ItemsSource = items, Width = 230 };
                pick.SelectedItem = items.FirstOrDefault(i => i.Value == Ui.Str(mapped?[currency])) ?? items[0];
                pickers[currency] = pick;
                var create = new Button { Content = "新建" };
                // Saves the form first so the new-account request sees current edits, then
                // re-reads link so the new account shows up in choices when Redraw rebuilds the
                // editor.
                create.Click += async (_, _) =>
                {
                    try
                    {
                        await Collect();
                        await engine.Request("longbridge_new_account", new JsonObject { ["currency"] = currency });
                        link = await engine.Request("longbridge_link") ?? link;
                        error = null;
                    }
                    catch (Exception ex) { error = ex.Message; }
                    await Redraw();
                };
                var bank = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
                bank.Children.Add(pick);
                bank.Children.Add(create);
                row($"{currency} 记入", bank);
            }

            void Sync()
            {
                // An "apiKey" mode shows the key, secret, token and help link and hides the login
                // panel; any other value, or no selection, does the opposite.
                var isKey = (mode.SelectedItem as Choice)?.Value == "apiKey";
                oauth.Visibility = isKey ? Visibility.Collapsed : Visibility.Visible;
                token.Visibility = where.Visibility = appKey.Visibility = appSecret.Visibility = isKey ? Visibility.Visible : Visibility.Collapsed;
            }
            mode.SelectionChanged += (_, _) => Sync();
            Sync();

            // Saves the form before logging in; if saving fails, the error is shown and no token
            // source is created.
            loginButton.Click += async (_, _) =>
            {
                error = null;
                try
                {
                    await Collect();
                }
                catch (Exception ex) { error = ex.Message; await Redraw(); return; }

                // One source covers both the five-minute timeout and the cancel link. Redraw right
                // after makes the editor show the waiting text and a disabled login button.
                waiting = new CancellationTokenSource(TimeSpan.FromMinutes(5));
                await Redraw();
                try
                {
                    var begin = await engine.Request("longbridge_oauth_begin") ?? new JsonObject();
                    // The browser is opened through the open callback, which AwaitCallback calls
                    // only after its listeners have started, so the redirect cannot arrive before
                    // anything is listening.
                    var (code, state, failure) = await AwaitCallback(
                        (int)Ui.Num(begin["port"]),
                        Ui.Str(begin["path"]),
                        waiting.Token,
                        () => System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(Ui.Str(begin["url"])) { UseShellExecute = true }));
                    // Thrown inside the try so the general catch shows it as the error text.
                    if (failure is not null) throw new EngineException("长桥没有授权：" + failure);
                    // Exchanges the code and state. The reply replaces link, so the rebuilt editor
                    // shows the authorized state.
                    link = await engine.Request("longbridge_oauth_finish",
                        new JsonObject { ["code"] = code, ["state"] = state }) ?? link;
                    message = "长桥账户已授权。";
                }
                catch (OperationCanceledException) { error = "授权已取消或超时（5 分钟）。"; }
                catch (Exception ex) { error = ex.Message; }
                // Runs after both catches, so a finished, failed or cancelled wait clears waiting
                // and the next Redraw re-enables login.
                waiting.Dispose();
                waiting = null;
                await Redraw();
            };

            var save = new Button { Content = "保存", Style = (Style)Application.Current.Resources["AccentButtonStyle"] };
            // Saves, then trusts the reply's configured flag. If it is still unset, the editor
            // stays open with a prompt matching the selected auth mode.
            save.Click += async (_, _) =>
            {
                try
                {
                    await Collect();
                    error = null;
                    if (link["configured"]?.GetValue<bool>() == true) { editing = false; message = null; }
                    else error = (mode.SelectedItem as Choice)?.Value == "apiKey" ? "请填好 App Key、App Secret 和 Access Token。" : "请先登录长桥并授权。";
                }
                catch (Exception ex) { error = ex.Message; }
                await Redraw();
            };
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            buttons.Children.Add(save);
            // Cancel and disconnect appear only once configured, since only then is there a
            // connected view to return to.
            if (link["configured"]?.GetValue<bool>() == true)
            {
                var cancel = new Button { Content = "取消" };
                cancel.Click += async (_, _) => { editing = false; error = null; await Redraw(); };
                // 断开会删掉保存的密钥；点一下会配一句提示，减少误操作。
                var disconnect = new Button { Content = "断开连接…" };
                var warning = Ui.Text("删除保存在账本里的长桥授权和设置。已经同步进来的交易和资金记录不受影响。", 13);
                warning.TextWrapping = TextWrapping.Wrap;
                var confirm = new Button { Content = "断开", HorizontalAlignment = HorizontalAlignment.Right };
                var flyout = new Flyout
                {
                    Content = new StackPanel
                    {
                        Spacing = 10,
                        Width = 260,
                        Children = { warning, confirm },
                    },
                };
                disconnect.Flyout = flyout;
                // Closes the flyout first. On success, the reply replaces link and editing
                // switches on, so the editor rebuilds from the cleared state.
                confirm.Click += async (_, _) =>
                {
                    flyout.Hide();
                    try
                    {
                        link = await engine.Request("longbridge_disconnect") ?? link;
                        editing = true;
                        message = "已断开长桥。";
                    }
                    catch (Exception ex) { error = ex.Message; }
                    await Redraw();
                };
                buttons.Children.Add(cancel);
                buttons.Children.Add(disconnect);
            }

            // 收集表单，连同账户对应关系一起保存设置。
            async Task Collect()
            {
                // The map holds every currency that has a picker; "don't sync" is sent as an empty
                // string rather than being left out.
                var map = new JsonObject();
                foreach (var (currency, pick) in pickers)
                    map[currency] = (pick.SelectedItem as Choice)?.Value ?? "";
                var args = new JsonObject
                {
                    ["region"] = (region.SelectedItem as Choice)?.Value,
                    ["auth_mode"] = (mode.SelectedItem as Choice)?.Value,
                    ["app_key"] = appKey.Text,
                    ["app_secret"] = appSecret.Password,
                    ["access_token"] = token.Password,
                    ["accounts"] = map,
                };
                // sync_from is added only when a date is picked; with no date the key is absent
                // from the request.
                if (from.Date is { } start) args["sync_from"] = Periods.Day(start.Date);
                // Replacing link with the reply means that callers redrawing afterwards show the
                // engine's saved state, not the raw form values.
                link = await engine.Request("longbridge_save", args) ?? link;
            }

            var note = Ui.Secondary("每种币种记入一个证券账户（币种要一致）。起始日之前买入、仍在持有的股票，会按长桥给出的成本价补记为期初持仓。应用凭证的 Access Token 默认 90 天过期，过期后在长桥开发者中心重新生成并粘贴到这里。", 12);
            note.TextWrapping = TextWrapping.Wrap;
            var section = new StackPanel { Spacing = 12, Children = { Ui.Text("连接长桥", 16, true), form, note, buttons } };
            return Ui.Card(section, 20);
        }

        // 已连接：显示账户和上次同步，可以立即同步或修改设置。
        UIElement Connected()
        {
            var regions = (link["regions"]?.AsArray() ?? []);
            // Finds the stored region's title by matching codes; no match leaves connected null.
            var connected = regions.FirstOrDefault(r => Ui.Str(r?["code"]) == Ui.Str(link["region"]))?["title"];
            var choices = (link["choices"]?.AsArray() ?? []).Select(c => c!).ToList();
            var mapped = link["accounts"] as JsonObject;
            // One entry per mapped currency, showing the matching choice's name. A currency mapped
            // to "" or to an unknown id gets Ui.Str of null as its name.
            var lines = (mapped?.Select(kv =>
                    $"{kv.Key} → {Ui.Str(choices.FirstOrDefault(c => Ui.Str(c["id"]) == Ui.Str(kv.Value))?["name"])}") ?? [])
                .ToList();
            var card = new StackPanel { Spacing = 8 };
            card.Children.Add(Ui.Text($"已连接长桥证券（{Ui.Str(connected)}）", 16, true));
            card.Children.Add(Ui.Secondary($"同步范围：{Ui.Str(link["sync_from"])} 至今", 13));
            card.Children.Add(Ui.Secondary(string.Join("，", lines), 13));
            if (link["last_sync"] is { } last) card.Children.Add(Ui.Secondary($"上次同步：{Ui.Str(last)}", 13));
            var sync = new Button
            {
                Content = Ui.IconText("\uE895", "立即同步", 14),
                Style = (Style)Application.Current.Resources["AccentButtonStyle"],
            };
            var settings = new Button { Content = "修改设置" };
            var busy = new ProgressRing { IsActive = false, Width = 20, Height = 20 };
            // Both buttons stay disabled after the fetch because Redraw replaces them. With
            // editing false and preview set, the rebuilt page shows the preview.
            sync.Click += async (_, _) =>
            {
                sync.IsEnabled = settings.IsEnabled = false;
                busy.IsActive = true;
                status([("长桥", "正在获取订单、持仓和资金流水，可能要一两分钟…", null)]);
                try
                {
                    preview = await engine.Request("longbridge_fetch");
                    error = null;
                    message = null;
                }
                catch (Exception ex) { error = ex.Message; }
                // Clears the progress status whether the fetch succeeded or failed.
                status([]);
                await Redraw();
            };
            settings.Click += async (_, _) => { editing = true; message = null; await Redraw(); };
            card.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 8,
                Margin = new Thickness(0, 6, 0, 0),
                Children = { sync, settings, busy },
            });
            return Ui.Card(card, 20);
        }

        // 预览：把本次同步的订单和资金流水列出来，想清楚再导入。
        UIElement Preview(JsonNode result)
        {
            // rows[i] and boxes[i] share an index; the apply handler relies on this to report
            // changed rows by position.
            var rows = (result["rows"]?.AsArray() ?? []).Select(r => r!).ToList();
            var counts = Ui.Text("", 14, true);
            var boxes = new List<CheckBox>();
            var panel = new StackPanel { Spacing = 10 };
            panel.Children.Add(counts);
            panel.Children.Add(Ui.Secondary($"长桥返回：订单 {Ui.Num(result["orders"]):0} 条（已成交 {Ui.Num(result["fills"]):0} 条）、持仓 {Ui.Num(result["positions"]):0} 只、资金流水 {Ui.Num(result["cash_flows"]):0} 条", 12));
            foreach (var warning in (result["warnings"]?.AsArray() ?? []).Select(x => Ui.Str(x)))
            {
                var w = Ui.Text(warning, 13, false, Ui.Solid(Ui.Orange)); w.TextWrapping = TextWrapping.Wrap;
                panel.Children.Add(w);
            }

            var widths = new[] { Ui.Px(28), Ui.Px(88), Ui.Star(1.2), Ui.Px(80), Ui.Px(80), Ui.Px(90), Ui.Px(100), Ui.Px(48) };
            var table = new StackPanel { Spacing = 2 };
            table.Children.Add(DataPages.Header(widths, "", "日期", "证券", "类型", ">数量", ">价格", ">金额", "币种"));
            var zebra = 0;
            foreach (var r in rows)
            {
                // Each checkbox starts from the engine's include flag for that row.
                var box = new CheckBox { IsChecked = r!["include"]?.GetValue<bool>() == true, MinWidth = 0, Padding = new Thickness(0) };
                box.Click += (_, _) => Counts();
                boxes.Add(box);
                var code = Ui.Str(r!["code"]);
                // Rows with a security code show name and code. Rows without one, such as cash
                // movements, show action_text instead.
                var subject = code.Length > 0 ? $"{Ui.Str(r["name"])} {code}" : Ui.Str(r["action_text"]);
                var quantity = Ui.Num(r["quantity"]);
                var price = Ui.Num(r["price"]);
                // Uses net when the row has it, otherwise turnover.
                var money = r["net"] is { } net ? Ui.Num(net) : Ui.Num(r["turnover"]);
                var line = Ui.Row(widths,
                    box,
                    DataPages.Cell(Ui.Str(r["date"])),
                    DataPages.Cell(subject),
                    DataPages.Cell(Ui.Str(r["action"]), r["duplicate"]?.GetValue<bool>() == true ? Ui.Muted : null),
                    DataPages.Cell(quantity == 0 ? "" : quantity.ToString("#,##0.####", System.Globalization.CultureInfo.InvariantCulture), right: true),
                    DataPages.Cell(price == 0 ? "" : price.ToString("#,##0.00##", System.Globalization.CultureInfo.InvariantCulture), right: true),
                    DataPages.Cell(money.ToString("#,##0.00", System.Globalization.CultureInfo.InvariantCulture), right: true),
                    DataPages.Cell(Ui.Str(r["currency"])));
                line.MinHeight = 32;
                // zebra counts rows so that DataPages.Stripe can alternate their backgrounds.
                DataPages.Stripe(line, zebra++);
                table.Children.Add(line);
            }
            if (rows.Count == 0) table.Children.Add(Ui.Secondary("没有新的订单或资金流水。", 13));
            panel.Children.Add(Ui.Card(new ScrollViewer
            {
                Content = table,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollMode = ScrollMode.Enabled,
                VerticalScrollMode = ScrollMode.Disabled,
            }, 8));

            void Counts()
            {
                // The duplicate count comes from the engine's flags and ignores the checkboxes.
                // For example, 10 rows with 7 checked and 2 flagged give totals of 10, 7 and 2.
                counts.Text = $"共 {rows.Count} 条，将导入 {boxes.Count(b => b.IsChecked == true)} 条" +
                    (rows.Count(r => r!["duplicate"]?.GetValue<bool>() == true) is { } dup && dup > 0 ? $"，已同步过 {dup} 条" : "");
            }
            Counts();

            // 卖出（和现金红利）盈亏归成本，还是记成投资收益。
            var bookings = TradeDialog.GainBookings.Select(b => b.Title).ToList();
            // Index 1 is chosen unless the setting is explicitly false, so an unset value also
            // selects 1. Each change is written to Settings immediately, before any import.
            var booking = new ComboBox { ItemsSource = bookings, MinWidth = 120, SelectedIndex = Settings.ImportGainToCost != false ? 1 : 0, Header = "卖出和红利盈亏记为" };
            booking.SelectionChanged += (_, _) => Settings.ImportGainToCost = booking.SelectedIndex == 1;

            var apply = new Button
            {
                Content = "导入选中的记录",
                Style = (Style)Application.Current.Resources["AccentButtonStyle"],
                VerticalAlignment = VerticalAlignment.Center,
            };
            var cancel = new Button { Content = "取消", VerticalAlignment = VerticalAlignment.Center };
            apply.Click += async (_, _) =>
            {
                // Only indices whose checkbox differs from the engine's include flag are sent. A
                // default-included row 3 left unchecked goes into exclude as 3, and a
                // default-excluded row 5 that is checked goes into include as 5.
                apply.IsEnabled = cancel.IsEnabled = false;
                var exclude = new JsonArray();
                var forceInclude = new JsonArray();
                for (var i = 0; i < rows.Count; i++)
                {
                    var chosen = boxes[i].IsChecked == true;
                    if (chosen != (rows[i]!["include"]?.GetValue<bool>() == true))
                        (chosen ? forceInclude : exclude).Add(i);
                }
                try
                {
                    var applied = await engine.Request("longbridge_apply",
                        new JsonObject { ["exclude"] = exclude, ["include"] = forceInclude, ["gain_to_cost"] = booking.SelectedIndex == 1 });
                    var done = $"已同步 {Ui.Num(applied?["trades"]):0} 笔交易、{Ui.Num(applied?["cash"]):0} 笔资金变动" +
                        (Ui.Num(applied?["securities"]) > 0 ? $"，新增 {Ui.Num(applied?["securities"]):0} 只证券" : "");
                    // A quote refresh failure is appended to the message instead of failing,
                    // because the import has already been applied by then.
                    try
                    {
                        var quotes = await engine.Call("refresh_quotes");
                        done += "；" + Ui.Str(quotes?["summary"]);
                        await License.Refresh();
                    }
                    catch (Exception ex) { done += "；现价未更新（" + ex.Message + "）"; }
                    message = done;
                    preview = null;
                    error = null;
                    // On success, preview is cleared and link is re-read for the updated summary
                    // before synced runs. On failure, preview stays set, so Redraw rebuilds the
                    // table with enabled buttons and default checkboxes.
                    link = await engine.Request("longbridge_link") ?? link;
                    await synced();
                }
                catch (Exception ex) { error = ex.Message; }
                await Redraw();
            };
            cancel.Click += async (_, _) => { preview = null; await Redraw(); };
            var actions = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
            actions.Children.Add(booking);
            actions.Children.Add(apply);
            actions.Children.Add(cancel);
            panel.Children.Add(actions);
            return panel;
        }

        host.Content = Build();
        return host;
    }

    /// <summary>
    /// ToString returns Title, which the ComboBoxes display, while Value is what gets sent and
    /// matched.
    /// </summary>
    private sealed record Choice(string Title, string Value)
    {
        public override string ToString() => Title;
    }

    /// <summary>在本机回环地址上等一次长桥的授权回调，返回授权码、state 或失败原因。</summary>
    internal static async Task<(string? Code, string? State, string? Failure)> AwaitCallback(
        int port, string path, CancellationToken cancel, Action open)
    {
        // Tries IPv4 loopback first and then IPv6 loopback on the same port, since the redirect
        // may reach either. An IPv4 failure, or an IPv6 failure with nothing already listening,
        // stops any started listener and throws.
        var listeners = new List<TcpListener>();
        foreach (var address in new[] { IPAddress.Loopback, IPAddress.IPv6Loopback })
        {
            try
            {
                var listener = new TcpListener(address, port);
                listener.Start();
                listeners.Add(listener);
            }
            catch (SocketException) when (address.Equals(IPAddress.IPv6Loopback) && listeners.Count > 0)
            {
                // 这台机子没开 IPv6 也能用；另一个地址已经在听了就够了。
            }
            catch (SocketException)
            {
                foreach (var l in listeners) l.Stop();
                throw new EngineException($"本机端口 {port} 被占用，无法接收授权回调。请关闭占用它的程序后重试。");
            }
        }
        try
        {
            // Called only after every listener is running.
            open();
            // Maps each pending accept to its listener so the listener whose connection arrived
            // can be re-armed after a non-matching request.
            var accepts = listeners.ToDictionary(l => l.AcceptTcpClientAsync(cancel).AsTask(), l => l);
            while (true)
            {
                var finished = await Task.WhenAny(accepts.Keys);
                var listener = accepts[finished];
                accepts.Remove(finished);
                // The client and stream are disposed at the end of each iteration, including after
                // a 404.
                using var client = await finished;
                using var stream = client.GetStream();
                var buffer = new byte[8192];
                // Takes a single read of up to 8192 bytes and uses the second space-separated
                // token of the request line. "GET /cb?code=a&state=b HTTP/1.1" gives
                // "/cb?code=a&state=b", which is prefixed with a host to form an absolute Uri.
                var received = await stream.ReadAsync(buffer, cancel);
                var target = Encoding.ASCII.GetString(buffer, 0, received).Split(' ').ElementAtOrDefault(1) ?? "";
                var uri = new Uri("http://localhost" + target);
                // Requests for other paths, such as a browser's icon request, get an empty 404;
                // that listener accepts again, and the loop keeps waiting.
                if (uri.AbsolutePath != path)
                {
                    await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 404 Not Found\r\nContent-Length: 0\r\nConnection: close\r\n\r\n"), cancel);
                    accepts[listener.AcceptTcpClientAsync(cancel).AsTask()] = listener;
                    continue;
                }

                var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
                // Success means the query has no error parameter. The failure page HTML-encodes
                // error_description, or error when no description is given, before embedding it.
                var ok = query["error"] is null;
                var page = $"<!doctype html><meta charset=utf-8><title>筹记</title><body style=\"font-family:sans-serif;text-align:center;padding-top:80px\">" +
                    $"<h2>{(ok ? "长桥授权完成" : "长桥没有授权")}</h2><p>{(ok ? "可以关掉这个页面，回到筹记了。" : WebUtility.HtmlEncode(query["error_description"] ?? query["error"]))}</p></body>";
                var body = Encoding.UTF8.GetBytes(page);
                await stream.WriteAsync(Encoding.ASCII.GetBytes($"HTTP/1.1 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n"), cancel);
                await stream.WriteAsync(body, cancel);
                // The response page is fully written before returning. Failure is null on success,
                // otherwise the description or the bare error code.
                return (query["code"], query["state"], ok ? null : query["error_description"] ?? query["error"]);
            }
        }
        finally
        {
            // Stops every listener on return, on exception, or on cancellation, which also ends
            // any accept still pending.
            foreach (var listener in listeners) listener.Stop();
        }
    }
}
