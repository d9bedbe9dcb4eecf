using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.Win32;

namespace Zalvavio;

/// <summary>The licence (tier) state of this device. The engine keeps and verifies
/// it, and the licence server is asked for every decision. This class covers
/// first-launch registration, activation, recheck, deactivation, feature gates,
/// the ledger limit and the tier table.</summary>
internal static class License
{
    public const string Lock = "\uE72E";
    static Engine? engine;
    static JsonNode? state;        // <- "license_state"
    static bool rechecking;
    static string File => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                       "Zalvavio", "license.json");
    const string Server = "https://license.example/api/license/";
    /// <summary>Fired when the tier may have changed, so callers can re-check
    /// what is allowed.</summary>
    public static event Func<Task>? Changed;

    /// <summary>An identifier for this device, sent to the licence server.</summary>
    static string Device
    {
        get
        {
            // The machine's own ID (HKLM ▸ Cryptography ▸ MachineGuid). A self-generated
            // number, stored once, is only the fallback for a machine where the key can't
            // be read.
            string? text = OperatingSystem.IsWindows()
                ? Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography", "MachineGuid", null) as string
                : null;
            // The generated fallback is stored on first use, so later launches reuse it and the
            // device ID stays stable.
            if (string.IsNullOrEmpty(text))
            {
                text = Settings.DeviceId;
                if (text is null)
                {
                    text = Guid.NewGuid().ToString();
                    Settings.DeviceId = text;
                }
            }
            byte[] h = SHA256.HashData(Encoding.UTF8.GetBytes("zalvavio-device:" + text));
            // Only the first 32 hex characters (16 of the 32 hash bytes) are kept, lower-cased.
            // The raw machine ID is never sent; the server only sees this salted hash, and the
            // same machine always gives the same value.
            return Convert.ToHexString(h).Substring(0, 32).ToLowerInvariant();
        }
    }

    /// <summary>The tier's name as the server gives it.</summary>
    public static string TierTitle => Ui.Str(state?["tier_title"]) is { Length: > 0 } s ? s : "基础版";

    /// <summary>Whether the current state allows the feature on this device's tier.</summary>
    public static bool Allows(string feature) => state?["allows"]?[feature]?.GetValue<bool>() ?? false;
    static string? Code => state?["code"] is { } c ? Ui.Str(c) : null;          // the installed code, if any

    /// <summary>The feature's entry in the server's catalogue.</summary>
    static JsonNode? Feature(string code)
        => state?["features"]?.AsArray().FirstOrDefault(f => Ui.Str(f?["code"]) == code);

    /// <summary>Why the feature is locked, from the server's catalogue.</summary>
    public static string Need(string feature)
        => Ui.Str(Feature(feature)?["message"]) is { Length: > 0 } t ? t
           : $"需要{Ui.Str(Feature(feature)?["minimum_title"])}：{Ui.Str(Feature(feature)?["title"])}。";

    /// <summary>The feature's limit on this tier, from the server's catalogue.</summary>
    public static int? Limit(string feature) => Feature(feature)?["limit"] is { } v ? (int)Ui.Num(v) : null;

    /// <summary>Whether a quote refresh is still available today — false only once
    /// the state says today's allowance is spent.</summary>
    public static bool QuotesLeft => Allows("quoteRefresh") || state?["quotes_left_today"]?.GetValue<bool>() != false;

    /// <summary>Reads the licence state again from the engine.</summary>
    public static async Task Refresh()
    {
        if (engine is null) return;
        // Failures are ignored, so the previous state stays in place.
        try { state = await engine.Request("license_state"); } catch { }
    }

    public static async Task Load(Engine e)
    {
        // The engine is only recorded after license_load succeeds. If that call throws, engine
        // stays null and Refresh and Recheck do nothing until a later Load succeeds.
        if (engine == e) return;
        state = await e.Request("license_load", new JsonObject { ["path"] = File, ["device"] = Device });
        engine = e;
    }

    /// Takes a new state and tells listeners when the tier changed.
    static async Task Apply(JsonNode? next)
    {
        // The tier is compared before state is overwritten. Listeners hear only about tier
        // changes, not other changes in the state.
        bool changed = Ui.Str(state?["tier"]) != Ui.Str(next?["tier"]);
        state = next;
        // Listeners are awaited, so they have finished before Apply returns.
        if (changed && Changed is { } on) await on();
    }

    /// <summary>Posts the fields with a fresh nonce to the licence server and returns
    /// the nonce with the server's answer.</summary>
    static async Task<(string nonce, string body)> Ask(string path, JsonObject fields)
    {
        // 12 random bytes encode to exactly 16 base64 characters with no padding, since 12 is a
        // multiple of 3. The replacements make the nonce URL-safe.
        string nonce = Convert.ToBase64String(RandomNumberGenerator.GetBytes(12))
            .Replace('+', '-').Replace('/', '_').TrimEnd('=');
        fields["nonce"] = nonce;
        using var body = new StringContent(fields.ToJsonString(), Encoding.UTF8, "application/json");
        HttpResponseMessage r;
        // A network failure, or the 15 s client timeout (surfacing as TaskCanceledException),
        // becomes an EngineException with the "连不上授权服务器" prefix. FirstLaunch relies on that prefix
        // to tell offline from refused.
        try { r = await Http.PostAsync(Server + path, body); }
        catch (Exception x) when (x is HttpRequestException or TaskCanceledException)
        { throw new EngineException("连不上授权服务器：" + x.Message); }
        using (r)
        {
            // A non-success status gets the same prefix, so it is also treated as "can't reach the
            // server".
            if (!r.IsSuccessStatusCode)
                throw new EngineException($"连不上授权服务器：服务器返回 {(int)r.StatusCode}");
            // The nonce travels back with the body so the engine can match the answer to this
            // request.
            return (nonce, await r.Content.ReadAsStringAsync());
        }
    }

    static JsonObject Fields(string code) => new JsonObject
    {
        ["code"] = code, ["device"] = Device, ["name"] = Environment.MachineName, ["app"] = "windows"
    };

    /// <summary>Asks the server, then has the engine accept the answer against the
    /// nonce and applies the resulting state.</summary>
    static async Task Send(string kind, string path, string code, JsonObject fields)
    {
        (string nonce, string body) = await Ask(path, fields);
        // Requires Load to have run. The state changes only with what the engine returns after
        // accepting the answer.
        await Apply(await engine!.Request("license_accept",
            new JsonObject { ["kind"] = kind, ["code"] = code, ["nonce"] = nonce, ["answer"] = body }));
    }

    static async Task Activate(string code)
    {
        // The engine checks the code first. If it throws, no request reaches the licence server.
        await engine!.Request("license_check_code", new JsonObject { ["code"] = code });
        await Send("activate", "activate", code, Fields(code));
    }

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>Checks the installed code with the server again when a check is due,
    /// or when forced. Anything uncertain leaves the licence alone.</summary>
    public static async Task<bool> Recheck(bool force = false)
    {
        // A recheck already in flight makes overlapping calls return false at once instead of
        // waiting.
        if (engine is null || Code is not string code || rechecking) return false;
        if (!force && state?["recheck_due"]?.GetValue<bool>() != true) return false;
        rechecking = true;
        // A recheck posts to the activate endpoint, with kind "check". True only when the whole
        // exchange and the engine's acceptance succeed.
        try { await Send("check", "activate", code, Fields(code)); return true; }
        catch (Exception) { return false; }                 // unreachable: leave the licence as it is
        finally { rechecking = false; }
    }

    static Task Deactivate(string code) => Send("deactivate", "deactivate", code,
        new JsonObject { ["code"] = code, ["device"] = Device });

    /// <summary>First launch on this device: one screen to register it for the trial,
    /// a code or the basic tier. The dialogue only ends with this device registered,
    /// or with the basic tier knowingly chosen after a failure.</summary>
    public static async Task FirstLaunch(XamlRoot root, Engine e)
    {
        if (Settings.Registered) return;                    // a device signs in once, ever
        await Load(e);
        // A device that already has a code counts as registered and never sees the dialog.
        if (Code is not null) { Settings.Registered = true; return; }

        // Item order matters: Explain and the kind mapping below both go by index 0, 1, 2.
        var choice = new RadioButtons { Header = "开通方式", SelectedIndex = 0 };
        foreach (string s in new[] { "免费试用 3 个月", "输入激活码", "使用基础版" })
            choice.Items.Add(s);
        var explain = Ui.Secondary("", 12);
        explain.TextWrapping = TextWrapping.Wrap;
        var code = new TextBox { PlaceholderText = "激活码（TALLY-…）", Visibility = Visibility.Collapsed };
        var email = new TextBox { Header = "邮箱（选填）", PlaceholderText = "用于找回激活码、接收续费提醒" };
        var phone = new TextBox { Header = "手机号（选填）",
            InputScope = new InputScope { Names = { new InputScopeName(InputScopeNameValue.TelephoneNumber) } } };
        var consent = Ui.Secondary("只用于联系你（激活码、续费、重要更新），不会公开或转给他人；账本内容从不上传。", 12);
        consent.TextWrapping = TextWrapping.Wrap;
        var progress = new ProgressBar { IsIndeterminate = true, Visibility = Visibility.Collapsed };
        var message = Ui.Text("", 13, false, Ui.Solid(Ui.Red));
        message.TextWrapping = TextWrapping.Wrap;
        void Explain()
        {
            explain.Text = choice.SelectedIndex switch
            {
                0 => "专业版全部功能免费用 3 个月，每台电脑一次；到期后自动回到基础版，账本照常使用。",
                1 => "在官网购买后发到邮箱的激活码，一个码最多同时用在 3 台电脑上。",
                _ => "基础版免费，可用 2 本账本；以后随时可以在 帮助 › 账户等级与激活 里升级。",
            };
            code.Visibility = choice.SelectedIndex == 1 ? Visibility.Visible : Visibility.Collapsed;
        }
        choice.SelectionChanged += (_, _) => Explain();
        Explain();

        var stack = new StackPanel { Spacing = 10, Width = 400 };
        var hint = Ui.Secondary("第一次使用，请联网登记这台电脑。", 13);
        hint.TextWrapping = TextWrapping.Wrap;
        foreach (UIElement u in new UIElement[] { hint, choice, explain, code, email, phone, consent, progress, message })
            stack.Children.Add(u);

        var dialog = new Dialog
        {
            XamlRoot = root, Title = "欢迎使用筹记",
            Content = new ScrollViewer { Content = stack, MaxHeight = 520 },
            PrimaryButtonText = "登记并开始使用", DefaultButton = ContentDialogButton.Primary,
        };
        bool done = false;
        // Closing is cancelled until done is set, so the dialog can't be dismissed without
        // registering or choosing the basic tier.
        dialog.Closing += (_, args) => { if (!done) args.Cancel = true; };
        // The secondary button has no text, and so doesn't appear, until a failure sets it below.
        dialog.SecondaryButtonClick += (_, _) => done = true;
        dialog.PrimaryButtonClick += async (_, args) =>
        {
            // Cancelling keeps the dialog open during the async work. On success it is closed
            // through Hide, after done is set.
            args.Cancel = true;
            if (done) return;
            message.Text = "";
            string mail = email.Text.Trim(), tel = phone.Text.Trim();
            // A loose check: an '@' and no spaces. For example, "a@b" passes.
            if (mail.Length > 0 && (!mail.Contains('@') || mail.Contains(' '))) { message.Text = "邮箱格式不对。"; return; }
            // Only digits, '+', '-' and spaces, with at least 5 digits. For example, "+86 12345"
            // passes and "12-34" fails.
            if (tel.Length > 0 && !(tel.All(ch => char.IsDigit(ch) || "+- ".Contains(ch)) && tel.Count(char.IsDigit) >= 5))
            { message.Text = "手机号格式不对。"; return; }
            string kind = choice.SelectedIndex == 0 ? "trial" : choice.SelectedIndex == 1 ? "code" : "basic";
            if (kind == "code" && code.Text.Trim().Length == 0) { message.Text = "请输入激活码。"; return; }
            dialog.IsPrimaryButtonEnabled = false;
            progress.Visibility = Visibility.Visible;
            bool taken = false;                              // the device now counts toward a limit
            try
            {
                // Two steps, kept apart on purpose: taking the device's place, and
                // registering who owns it. A failure of the second must not throw the
                // first away.
                if (kind == "trial")
                {
                    // The trial endpoint hands out a code, which is then activated exactly like a
                    // typed one.
                    var g = Payload((await Ask("trial", new JsonObject
                    { ["device"] = Device, ["name"] = Environment.MachineName, ["app"] = "windows" })).body);
                    if (Ui.Str(g?["status"]) != "active" || g?["code"] is not { } given)
                        throw new EngineException(Ui.Str(g?["message"]) is { Length: > 0 } m ? m : "没能开通试用。");
                    await Activate(Ui.Str(given));
                    taken = true;
                }
                else if (kind == "code")
                {
                    await Activate(code.Text.Trim());
                    taken = true;
                }
                // Registration runs for every choice. Its EngineException is swallowed only once a
                // place is taken; for the basic tier it reaches the outer catch and the dialog
                // stays open.
                try
                {
                    var g = Payload((await Ask("register", new JsonObject
                    {
                        ["device"] = Device, ["name"] = Environment.MachineName, ["app"] = "windows",
                        ["choice"] = kind, ["email"] = mail, ["phone"] = tel
                    })).body);
                    if (Ui.Str(g?["status"]) != "active") throw new EngineException(Ui.Str(g?["message"]) is { Length: > 0 } m ? m : "登记没有成功。");
                }
                catch (EngineException) when (taken)
                {
                    // the code is already in force; a failed registration doesn't undo it
                }
                // Registered is set only on this success path. A failure leaves the dialog to run
                // again at next launch.
                Settings.Registered = true; done = true;
                dialog.Hide();
                // This fires even when no tier change went through Apply, for example after
                // choosing the basic tier.
                if (Changed is { } on) await on();          // the tier just changed underneath
            }
            catch (Exception x)
            {
                // The prefix comes from Ask. TrimEnd avoids a doubled full stop before the added
                // sentence.
                message.Text = x.Message.StartsWith("连不上授权服务器")
                    ? "现在连不上网络。可以先用基础版，联网后再登记。"
                    : x.Message.TrimEnd('。') + "。也可以先用基础版，下次打开时再登记。";
                dialog.SecondaryButtonText = "先用基础版";
            }
            finally { dialog.IsPrimaryButtonEnabled = true; progress.Visibility = Visibility.Collapsed; }
        };
        await dialog.ShowAsync();
    }

    /// <summary>Reads the payload of a server answer: UTF-8 JSON encoded in URL-safe
    /// base64 without padding.</summary>
    static JsonNode? Payload(string answer)
    {
        // Any parse or decode failure gives null. Callers then see no "active" status and treat it
        // as a refusal.
        try
        {
            string raw = Ui.Str(JsonNode.Parse(answer)?["payload"]);
            raw = raw.Replace('-', '+').Replace('_', '/');
            // Restores padding to a multiple of 4. Length 22 adds (4 − 2) % 4 = 2 characters;
            // length 24 adds 0.
            raw = raw.PadRight(raw.Length + (4 - raw.Length % 4) % 4, '=');
            return JsonNode.Parse(Encoding.UTF8.GetString(Convert.FromBase64String(raw)));
        }
        catch { return null; }                               // unreadable - treat as no answer
    }

    /// <summary>Whether the feature is allowed on this device's tier. If not, says
    /// why and offers the upgrade dialogue.</summary>
    public static async Task<bool> Gate(XamlRoot root, string feature)
    {
        if (Allows(feature)) return true;
        if ((await new Dialog
        {
            XamlRoot = root, Title = "需要升级账户",
            Content = Need(feature), PrimaryButtonText = "升级…", CloseButtonText = "好",
            DefaultButton = ContentDialogButton.Primary,
        }.ShowAsync()) == ContentDialogResult.Primary)
            await Show(root);
        // Asked again after the upgrade dialogue, so this is true only if the tier changed there.
        return Allows(feature);
    }

    /// <summary>A placeholder page for a locked feature: the reason and an upgrade button.</summary>
    public static UIElement Locked(XamlRoot root, string feature)
    {
        var stack = new StackPanel { Spacing = 12, HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 96, 0, 0) };
        var icon = Ui.Icon(Lock, 32, Ui.Solid(Ui.Muted));
        icon.HorizontalAlignment = HorizontalAlignment.Center;
        var text = Ui.Secondary(Need(feature), 14);
        text.HorizontalAlignment = HorizontalAlignment.Center;
        var upgrade = new Button { Content = "升级…", Style = (Style)Application.Current.Resources["AccentButtonStyle"], HorizontalAlignment = HorizontalAlignment.Center };
        // The button's own XamlRoot is used when it has one, with the root given at build time as
        // fallback.
        upgrade.Click += async (_, _) => await Show(upgrade.XamlRoot ?? root);
        stack.Children.Add(icon); stack.Children.Add(text); stack.Children.Add(upgrade);
        return stack;
    }

    /// <summary>the feature codes the tier table shows, in display order (titles,
    /// minimum tiers and allowances come from the state)</summary>
    static readonly string[] Offered =
    {
        "attachments", "quoteRefresh", "advancedReports",
        "brokerStatementImport", "financialCalculators", "marginTrading", "futures", "cardInstallments"
    };

    /// <summary>Whether this ledger may be opened under the tier's ledger limit; an
    /// admitted ledger is recorded as the most recent one. Ledgers no longer on disk
    /// are forgotten. At the limit, offers an upgrade or to swap out the oldest one.</summary>
    public static async Task<bool> AdmitLedger(XamlRoot root, string path)
    {
        path = Path.GetFullPath(path);
        // Ledgers whose files are gone drop out here and no longer count toward the limit.
        List<string> known = Settings.Ledgers.Where(System.IO.File.Exists).ToList();
        // With no ledger_limit in the state, any number of ledgers is admitted.
        int? limit = state?["ledger_limit"] is { } v ? (int)Ui.Num(v) : null;
        // A ledger already on the list is always admitted, even at or above the limit.
        if (limit is int max && known.Count >= max && !known.Contains(path, StringComparer.OrdinalIgnoreCase))
        {
            var text = Ui.Text($"{TierTitle}在这台电脑上可以用 {limit} 本账本，"
                + $"现在用着{string.Join("、", known.Select(p => "「" + Path.GetFileNameWithoutExtension(p) + "」"))}。"
                + "升级后能用更多，或者换成这本。", 14, false, null);
            text.TextWrapping = TextWrapping.Wrap;
            var result = await new Dialog
            {
                XamlRoot = root, Title = "账本数量已到上限",
                Content = text,
                PrimaryButtonText = "升级…", SecondaryButtonText = "换成这本", CloseButtonText = "取消",
                DefaultButton = ContentDialogButton.Primary,
            }.ShowAsync();
            // After the upgrade dialogue the check runs again with the new state, so the prompt
            // returns if the limit still holds.
            if (result == ContentDialogResult.Primary)
            { await Show(root); return await AdmitLedger(root, path); }
            if (result != ContentDialogResult.Secondary) return false;
            known.RemoveAt(known.Count - 1);                 // the older one steps aside
        }
        // Case-insensitive, matching the check above. An existing entry is moved rather than
        // duplicated.
        known.RemoveAll(p => p.Equals(path, StringComparison.OrdinalIgnoreCase));
        // The front is the most recent ledger, which makes the last entry the least recently
        // admitted.
        known.Insert(0, path);
        Settings.Ledgers = known;
        return true;
    }

    /// <summary>打开"账户等级与激活"对话框。</summary>
    public static async Task Show(XamlRoot root)
    {
        var stl = (Style)Application.Current.Resources["AccentButtonStyle"];
        var tier = Ui.Text("", 18, true);
        var validity = Ui.Secondary("", 13);
        validity.VerticalAlignment = VerticalAlignment.Bottom;
        var column = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10 };
        column.Children.Add(tier);
        column.Children.Add(validity);

        var input = new TextBox { PlaceholderText = "激活码（TALLY-…）", TextWrapping = TextWrapping.Wrap };
        var activate = new Button { Content = "激活", Style = stl, VerticalAlignment = VerticalAlignment.Top };
        var line = new Grid { ColumnSpacing = 8 };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = Ui.Star(1) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(activate, 1);
        line.Children.Add(input);
        line.Children.Add(activate);

        var mark = Ui.Icon("\uE73E", 14);
        var status = Ui.Secondary("", 13);
        status.TextWrapping = TextWrapping.Wrap;
        var statusLine = new Grid { ColumnSpacing = 6 };      // checked state keeps its own column instead of wrapping under its symbol
        statusLine.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        statusLine.ColumnDefinitions.Add(new ColumnDefinition { Width = Ui.Star(1) });
        Grid.SetColumn(status, 1);
        statusLine.Children.Add(mark);
        statusLine.Children.Add(status);

        var check = new Button { Content = "重新核验" };

        // Deactivation frees this device's place only.
        var confirm = new Button { Content = "停用", Style = stl, HorizontalAlignment = HorizontalAlignment.Right };
        var note = Ui.Text("释放这台电脑占用的设备名额，以便在别的电脑上使用这个激活码。这台电脑会回到基础版。", 13, false, null);
        note.TextWrapping = TextWrapping.Wrap;
        var confirmPanel = new StackPanel { Spacing = 10, Width = 260 };
        confirmPanel.Children.Add(note);
        confirmPanel.Children.Add(confirm);
        var flyout = new Flyout { Content = confirmPanel };
        var stop = new Button { Content = "在此设备上停用…", Flyout = flyout };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        buttons.Children.Add(check);
        buttons.Children.Add(stop);

        void Refresh()
        {
            string exp = Ui.Str(state?["expires"]);
            bool has = Code is not null;
            tier.Text = TierTitle;
            // No code shows no validity. A code with no expiry shows "长期有效".
            validity.Text = !has ? "" : exp.Length > 0 ? "有效期至 " + exp : "长期有效";
            bool inForce = state?["in_force"]?.GetValue<bool>() ?? false;
            mark.Glyph = inForce ? "\uE73E" : "\uE7BA";
            mark.Foreground = Ui.Solid(inForce ? Ui.Green : Ui.Orange);
            status.Text = Ui.Str(state?["state_text"]);
            // Without a code there is nothing to recheck or deactivate, so these are hidden.
            statusLine.Visibility = buttons.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        }

        var progress = new ProgressBar { IsIndeterminate = true, Visibility = Visibility.Collapsed };
        var message = Ui.Text("", 13);
        message.TextWrapping = TextWrapping.Wrap;

        var notice = Ui.Secondary("激活码在官网购买后发到邮箱，每个码最多同时在 3 台电脑上使用，Mac 版也能用，那里还有批量操作、AI 接口和长桥证券同步。激活和复核需要联网，连续 30 天无法联网会暂时回到基础版。", 12);
        notice.TextWrapping = TextWrapping.Wrap;
        var purchase = new HyperlinkButton { Content = "购买激活码", NavigateUri = new Uri("https://license.example/buy.html"), Padding = new Thickness(0) };

        // All inputs are disabled while the work runs, so two operations can't overlap. Any
        // exception becomes the message, and the view is redrawn from the new state either way.
        async Task Work(Func<Task<string>> work)
        {
            activate.IsEnabled = check.IsEnabled = stop.IsEnabled = input.IsEnabled = false;
            progress.Visibility = Visibility.Visible;
            message.Text = "";
            try { message.Text = await work(); }
            catch (Exception x) { message.Text = x.Message; }
            activate.IsEnabled = check.IsEnabled = stop.IsEnabled = input.IsEnabled = true;
            progress.Visibility = Visibility.Collapsed;
            Refresh();
        }

        activate.Click += async (_, _) =>
        {
            string code = input.Text.Trim();
            if (code.Length == 0) return;
            // The input is cleared only after a successful activation.
            await Work(async () => { await Activate(code); input.Text = ""; return "已升级为" + TierTitle + "。"; });
        };
        check.Click += async (_, _) =>
        {
            // Recheck reports failure as false rather than throwing, so this message covers every
            // failure.
            await Work(async () => await Recheck(force: true) ? "已重新核验。" : "暂时连不上授权服务器，稍后会自动重试。");
        };
        confirm.Click += async (_, _) =>
        {
            flyout.Hide();
            // The code is read at click time, so a code already released does nothing.
            if (Code is string code)
                await Work(async () => { await Deactivate(code); return "已停用，设备名额已释放；这台电脑回到基础版。"; });
        };

        var box = new StackPanel { Spacing = 12, Width = 480, Children = { column, line, statusLine, buttons, progress, message, Table(),
            notice, purchase } };
        Refresh();
        await new Dialog { XamlRoot = root, Title = "账户等级与激活", CloseButtonText = "关闭", Content = Ui.DialogScroll(box, root),
            Resources = { ["ContentDialogMaxWidth"] = 580d } }.ShowAsync();
    }

    /// <summary>The tier table, built from the state's "tiers" and feature catalogue.</summary>
    static UIElement Table()
    {
        // The order of the tiers sets the columns. Their indices are also what minimum is compared
        // against.
        var tiers = state?["tiers"]?.AsArray().Select(t => t!).ToList() ?? new List<JsonNode>();
        var widths = new List<GridLength> { Ui.Star(1) };
        widths.AddRange(tiers.Select(_ => Ui.Px(76)));

        var panel = new StackPanel { Spacing = 6 };
        panel.Children.Add(Ui.Row(widths.ToArray(),
            new List<UIElement> { Ui.Secondary("功能", 12) }.Concat(tiers.Select(t => (UIElement)Ui.Secondary(Ui.Str(t["title"]), 12))).ToArray()));
        panel.Children.Add(Ui.Row(widths.ToArray(),
            new List<UIElement> { Ui.Text("账本数量", 13, false, null) }.Concat(tiers.Select(t => (UIElement)Ui.Text(t["ledger_limit"] is { } v ? $"{Ui.Num(v):0} 本" : "不限", 13, false, null))).ToArray()));
        var codes = tiers.Select(t => Ui.Str(t["code"])).ToList();
        foreach (string key in Offered)
        {
            // Offered features absent from the catalogue get no row.
            if (Feature(key) is not { } feature) continue;   // the catalogue carries it
            var label = Ui.Text(Ui.Str(feature["title"]), 13, false, null);
            label.TextWrapping = TextWrapping.Wrap;
            // This is −1 when the minimum isn't a listed tier, which ticks every column.
            int minimum = codes.IndexOf(Ui.Str(feature["minimum"]));
            string allowance = Ui.Str(feature["allowance"]);
            panel.Children.Add(Ui.Row(widths.ToArray(),
                new List<UIElement> { label }.Concat(codes.Select((_, i) =>
                {
                    // Columns at or above the minimum get a tick. Only the first column, when
                    // below the minimum and with an allowance, shows the allowance text instead of
                    // a cross. For example, with minimum 1, column 0 shows the allowance and
                    // columns 1+ show ticks.
                    if (i >= minimum || allowance.Length == 0 || i != 0) return Mark(i >= minimum);
                    return (UIElement)Ui.Text(allowance, 12, false, Ui.Res("TextFillColorSecondaryBrush"));
                })).ToArray()));
        }
        return Ui.Card(panel, 12);
    }

    static UIElement Mark(bool yes)
    {
        var i = Ui.Icon(yes ? "\uE73E" : "\uE738", 12, Ui.Solid(yes ? Ui.Green : Ui.Muted));
        i.HorizontalAlignment = HorizontalAlignment.Left;
        return i;
    }
}
