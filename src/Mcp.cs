/*
 * Runs a loopback-only HTTP endpoint that passes JSON-RPC message bodies to the engine and sends
 * back its reply. Attach stores the UI dispatcher queue, the engine getter and the reload
 * callback, and loads or creates the token. Start writes the config file, binds the listener and
 * launches the accept loop, which hands each connection to Serve. Serve reads one request and
 * Answer checks Origin, path and bearer token, then runs the engine call on the UI dispatcher and
 * waits for its result. Engine-reported tool calls go into a capped activity list, which Show
 * renders in its settings dialog.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using TextBlock = Microsoft.UI.Xaml.Controls.TextBlock;
using Windows.Foundation;

namespace Zalvavio;

/// <summary>MCP（Model Context Protocol）传输层：筹记把引擎的工具暴露给 AI 助手。
/// 规范：2025-06-18 的 Streamable HTTP——POST 一条消息进来，一条（或者一个
/// 空的 202）出去，连接是无状态的。只听本机回环，
/// 不监听 "*"：局域网里谁都连不上。
/// 认证：每台电脑第一次打开时生成一串随机令牌，
/// 写进用户本地文件夹里的 mcp.json（那个文件只有本人账户读得到）——
/// 同一台电脑上运行的程序可以读它，别处读不到。
/// 网页里的另一个网站发来的请求也没有这串令牌，不会被当成自己人。
/// AI 通过引擎动手，因此和筹记自己用工具行事**用同一套规则**。</summary>
static class Mcp
{
    /// <summary>最近几次 AI 调用，给面板显示。</summary>
    static readonly List<Call> activity = [];
    /// <summary>
    /// One entry per tool call the engine reports; Failed falls back to false when the engine omits
    /// the flag.
    /// </summary>
    record Call(DateTime At, string Tool, bool Failed);

    public const int DefaultPort = 39787;
    /// <summary>
    /// Non-null only after a bind has succeeded; Running reads it and Stop clears it.
    /// </summary>
    static TcpListener listener;
    static DispatcherQueue ui;
    static Func<Engine> ledger;
    static Func<System.Threading.Tasks.Task> changed;
    /// <summary>
    /// Empty until Attach runs; Answer accepts only an Authorization header equal to "Bearer " plus
    /// this value.
    /// </summary>
    static string token = "";

    public static bool Running => listener != null;
    public static string LastError { get; private set; }

    /// <summary>
    /// A missing, non-numeric or out-of-range setting falls back to DefaultPort, so "8080" gives
    /// 8080 and "70000" gives DefaultPort.
    /// </summary>
    public static int Port => int.TryParse(Settings.Get("mcpPort"), out var p) && p is > 0 and < 65536
        ? p : DefaultPort;
    public static string Endpoint => $"http://127.0.0.1:{Port}/mcp";
    static string ConfigFile => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                              "Zalvavio", "mcp.json");

    /// <summary>开关——存在设置里，随本机走。</summary>
    public static bool Enabled
    {
        // Any stored value other than "1" counts as off.
        get => Settings.Get("mcpEnabled") == "1";
        // Setting also starts or stops the listener at once, so no restart is needed.
        set { Settings.Set("mcpEnabled", value ? "1" : ""); if (value) Start(); else Stop(); }
    }

    /// <summary>筹记自己的权限：关掉后客户端只能看、不能记、不能改。
    /// AI 通过引擎动手，引擎里这会儿会写账的所有动作都拦掉。</summary>
    public static bool AllowWrites
    {
        // Anything but "off" counts as allowed, so an unset value permits writes; Answer reads it
        // per request, so a change applies to the next message.
        get => Settings.Get("mcpAllowWrites") != "off";
        set => Settings.Set("mcpAllowWrites", value ? "on" : "off");
    }

    public static void Attach(DispatcherQueue queue, Func<Engine> engine, Func<System.Threading.Tasks.Task> reload)
    {
        ui = queue;
        ledger = engine;
        changed = reload;
        // Reuses the saved token so client configurations keep working; a new one is made only
        // when the file is missing, unreadable or holds a short token, and it lives only in memory
        // until Start or RegenerateToken writes the config.
        token = LoadToken() ?? NewToken();
        if (Enabled) Start();
    }

    /// <summary>
    /// 24 random bytes as lowercase hex give 48 characters, above LoadToken's minimum of 32.
    /// </summary>
    static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();

    /// <summary>读上次留下的令牌。用户会把它粘贴进 MCP 配置；
    /// 每次重启都换一个，粘好的配置就作废了。</summary>
    static string LoadToken()
    {
        try
        {
            // A root that is not a JSON object becomes null through the cast, and so does a
            // missing "token".
            var node = JsonNode.Parse(File.ReadAllText(ConfigFile)) as JsonObject;
            var value = node?["token"]?.GetValue<string>();
            return value is { Length: >= 32 } ? value : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException or InvalidOperationException)
        {
            return null;
        }
    }

    static void WriteConfig()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(ConfigFile));
        // The whole file is rewritten each time, so it always follows the current port and token.
        File.WriteAllText(ConfigFile, new JsonObject
        {
            ["url"] = Endpoint, ["port"] = Port, ["token"] = token,
        }.ToJsonString());
    }

    /// <summary>换一个令牌（旧的立即失效）；给怀疑被拿走的人用。</summary>
    public static void RegenerateToken()
    {
        token = NewToken();
        // The in-memory token changes even if the write fails, so the running listener already
        // rejects the old token.
        try { WriteConfig(); } catch (IOException) { }
    }

    public static void Start()
    {
        // Stopping first releases the old socket, so restarting on a new port or calling Start
        // twice never leaves two listeners.
        Stop();
        try
        {
            // A config write failure is caught below and reported through LastError just like a
            // bind failure.
            WriteConfig();
            var l = new TcpListener(IPAddress.Loopback, Port);
            l.Start();
            // Assigned only after the bind succeeds, so Running stays false when the port is
            // taken.
            listener = l;
            LastError = null;
            // Not awaited; the loop ends by itself when this listener is stopped.
            _ = Accept(l);
        }
        catch (Exception e) when (e is SocketException or IOException or UnauthorizedAccessException)
        {
            listener = null;
            LastError = $"启动失败：{e.Message}（端口 {Port} 可能被占用）";
        }
    }

    public static void Stop()
    {
        try { listener?.Stop(); }
        catch (SocketException) { }
        listener = null;
    }

    /// <summary>
    /// The loop works on the listener it was given, so a stopped listener's loop exits even after
    /// Start has bound a new one.
    /// </summary>
    static async System.Threading.Tasks.Task Accept(TcpListener from)
    {
        while (true)
        {
            TcpClient client;
            try { client = await from.AcceptTcpClientAsync(); }
            catch (Exception e) when (e is SocketException or ObjectDisposedException or InvalidOperationException)
            { break; }                                           // 停机
            // Each connection is served without awaiting, so one slow client does not hold up
            // accepting others.
            _ = Serve(client);
        }
    }

    static async System.Threading.Tasks.Task Serve(TcpClient client)
    {
        // Disposing the client closes the connection on every exit path, matching the Connection:
        // close header.
        using var _ = client;
        try
        {
            client.SendTimeout = client.ReceiveTimeout = 30_000;
            var stream = client.GetStream();
            var buffer = new List<byte>();
            var chunk = new byte[8192];
            int headerEnd = -1, length = 0;
            var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            string method = "", path = "";

            // With no Content-Length the length stays 0; with headers ending at byte 120 and
            // Content-Length 300, the loop waits until 420 bytes have arrived.
            while (true)                                         // 读到头尾和整个请求体
            {
                int n = await stream.ReadAsync(chunk);
                // If the peer closes before a full request arrives, no response is sent.
                if (n <= 0) return;
                buffer.AddRange(chunk.AsSpan(0, n).ToArray());
                if (buffer.Count > 8 << 20) return;              // 8 MB 封顶：超大消息直接掐断，不让人拍垮内存
                if (headerEnd < 0)
                {
                    // The header is re-decoded on each read until the blank line appears, then
                    // parsed only once.
                    var text = Encoding.ASCII.GetString(buffer.ToArray());
                    var end = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    if (end < 0) continue;
                    headerEnd = end + 4;
                    var lines = text[..end].Split("\r\n");
                    var first = lines[0].Split(' ');
                    // "POST /mcp?x=1 HTTP/1.1" gives method POST and path /mcp; a line without a
                    // space drops the connection.
                    if (first.Length < 2) return;
                    method = first[0];
                    path = first[1].Split('?')[0];
                    foreach (var line in lines.Skip(1))
                    {
                        int i = line.IndexOf(':');
                        // A repeated header keeps its last value; lines with no colon, or starting
                        // with one, are skipped.
                        if (i > 0) headers[line[..i].Trim()] = line[(i + 1)..].Trim();
                    }
                    // A non-numeric or negative Content-Length closes the connection without a
                    // response.
                    if (headers.TryGetValue("Content-Length", out var cl)
                        && (!int.TryParse(cl, out length) || length < 0)) return;
                }
                if (buffer.Count >= headerEnd + length) break;
            }

            // Decoding from bytes makes Content-Length count UTF-8 bytes, not characters; bytes
            // past the body are ignored.
            var body = Encoding.UTF8.GetString(buffer.ToArray(), headerEnd, length);
            var (status, reply) = await Answer(method, path, headers, body);
            // A null reply (202, 405 or DELETE) gives an empty body with Content-Length 0.
            var payload = reply == null ? [] : Encoding.UTF8.GetBytes(reply);
            // Only 200 and 202 get their usual reason phrases; every other status reads "Error".
            var head = $"HTTP/1.1 {status} {status switch { 202 => "Accepted", 200 => "OK", _ => "Error" }}\r\n"
                     + $"Content-Type: application/json\r\nContent-Length: {payload.Length}\r\n"
                     + (status == 405 ? "Allow: POST\r\n" : "")
                     + "Connection: close\r\n\r\n";
            await stream.WriteAsync(Encoding.ASCII.GetBytes(head));
            await stream.WriteAsync(payload);
        }
        catch (Exception e) when (e is IOException or SocketException or ObjectDisposedException)
        { }                                                       // 客户端半路走了：正常
    }

    /// <summary>
    /// The id is always null here, and the code defaults to -32001 unless the caller passes one.
    /// </summary>
    static string Error(string message, int code = -32001) => new JsonObject
    {
        ["jsonrpc"] = "2.0", ["id"] = null,
        ["error"] = new JsonObject { ["code"] = code, ["message"] = message },
    }.ToJsonString();

    /// <summary>（状态码, 要回的 JSON；null = 202，没有话要说）。
    /// 理由：
    /// 只接本机请求，浏览器里的其他站点访问不到——它们发不出这两个请求头。
    /// 工具本身、权限检查、账本的锁，全部交给引擎；这里只做「送话」。</summary>
    static async System.Threading.Tasks.Task<(int Status, string Reply)> Answer(
        string method, string path, Dictionary<string, string> headers, string body)
    {
        if (headers.TryGetValue("Origin", out var origin)
            && !(Uri.TryCreate(origin, UriKind.Absolute, out var u)
                 && u.Host is "127.0.0.1" or "localhost" or "::1" or "[::1]"))
            return (403, Error("Origin not allowed"));            // 只放行本机来源；官方客户端不发 Origin，不受影响
        // Checked before the token, so an unknown path gets 404 even without authorization.
        if (path is not ("/mcp" or "/")) return (404, "{\"error\":\"not found\"}");
        // The header must match "Bearer " plus the token exactly, including case and spacing.
        if (!headers.TryGetValue("Authorization", out var auth)
            || !CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(auth),
                                                        Encoding.UTF8.GetBytes("Bearer " + token)))
            return (401, Error("未授权：令牌不正确（见 筹记 › 主菜单 › AI 接口）"));
        if (method == "DELETE") return (200, null);               // 会话结束：无状态，回个空
        if (method != "POST") return (405, null);

        // Bridges the dispatcher callback back to this connection; engine calls, activity updates
        // and reloads all happen on the UI thread.
        var done = new TaskCompletionSource<(int, string)>();
        // When there is no queue or it refuses the work, the client gets the "exiting" error
        // instead.
        if (ui == null || !ui.TryEnqueue(async () =>
        {
            try
            {
                if (ledger?.Invoke() is not { } engine)
                    done.SetResult((200, Error("筹记里还没有打开账本：请先打开并解锁账本。", -32000)));
                else
                {
                    // The raw body is forwarded along with the current AllowWrites; the result may
                    // carry "tools", "wrote" and "body".
                    var result = await engine.Request("mcp", new JsonObject
                    {
                        ["body"] = body, ["allow_writes"] = AllowWrites,
                    });

                    foreach (var call in result?["tools"]?.AsArray() ?? [])
                    {
                        activity.Insert(0, new Call(DateTime.Now, Ui.Str(call?["name"]),
                                                     call?["failed"]?.GetValue<bool>() ?? false));
                        // Newest entries go first and the list is capped at 50 by dropping the
                        // oldest.
                        if (activity.Count > 50) activity.RemoveAt(activity.Count - 1);
                    }

                    // 有写入就让筹记里的页面跟上
                    if (result?["wrote"]?.GetValue<bool>() == true && changed != null) await changed();
                    // A result without "body" becomes 202 with an empty reply.
                    done.SetResult(result?["body"] is { } b ? (200, b.GetValue<string>()) : (202, null));
                }
            }
            catch (EngineException e) { done.TrySetResult((200, Error(e.Message, -32000))); }
            catch (Exception e) { done.TrySetResult((200, Error("筹记出了点问题：" + e.Message, -32000))); }
        }))
            return (200, Error("筹记正在退出。", -32000));
        return await done.Task;
    }

    /// <summary>菜单里「AI 接口」的面板。</summary>
    public static async System.Threading.Tasks.Task Show(XamlRoot root)
    {
        // If the gate returns false, no dialog is shown.
        if (!await License.Gate(root, "aiInterface")) return;
        var on = new ToggleSwitch { Header = "允许 AI 通过 MCP 接口操作账本", IsOn = Enabled };
        var writes = new ToggleSwitch { Header = "允许 AI 修改账本（关掉后只能查看）", IsOn = AllowWrites };
        var state = Ui.Secondary("", 12);
        state.TextWrapping = TextWrapping.Wrap;
        var address = new TextBox { Header = "地址", IsReadOnly = true, Width = 460 };
        var secret = new TextBox { Header = "令牌", IsReadOnly = true, Width = 460 };
        var desktop = new TextBox
        {
            Header = "Claude 桌面版等用本地程序接入的客户端：把这段加进它的 MCP 配置",
            IsReadOnly = true, Width = 460, AcceptsReturn = true, Height = 120,
            FontFamily = new FontFamily("Consolas"), FontSize = 12,
        };
        var code = new TextBox
        {
            Header = "Claude Code：在终端里运行", IsReadOnly = true, Width = 460,
            TextWrapping = TextWrapping.Wrap,
            FontFamily = new FontFamily("Consolas"), FontSize = 12,
        };
        var rotate = new HyperlinkButton { Content = "重新生成令牌", Padding = new(0) };
        var recent = new StackPanel { Spacing = 2 };

        // Rebuilds every text from current state; called on open, after toggling and after a token
        // change.
        void Refresh()
        {
            // LastError 一定要先看：启动失败时监听器没在跑，
            // 这里的「已关闭。开启后……」会告诉人一件不成立的事。
            state.Text = LastError
                ?? (Running ? "已开启。筹记开着、账本解锁时，AI 才能连上；第一次修改前会自动备份一份（备份与恢复里的「AI 修改前」）。"
                            : "已关闭。开启后只在这台电脑上可用，不向网络开放。");
            state.Foreground = LastError == null ? Ui.Res("TextFillColorSecondaryBrush") : Ui.Solid(Ui.Red);
            address.Text = Endpoint;
            secret.Text = token;
            // Prefers the engine executable beside the app, otherwise whatever Engine.Locate
            // returns; backslashes are doubled for the JSON string.
            var exe = Path.Combine(AppContext.BaseDirectory, "zalvavio-engine.exe");
            if (!File.Exists(exe)) exe = Engine.Locate();
            desktop.Text = "{\n  \"mcpServers\": {\n    \"zalvavio\": {\n      \"command\": \""
                           + exe.Replace("\\", "\\\\") + "\",\n      \"args\": [\"--mcp\"]\n    }\n  }\n}";
            // The token is embedded in this command, so regenerating it invalidates earlier copies
            // until the new text is copied.
            code.Text = $"claude mcp add --transport http zalvavio {Endpoint} --header \"Authorization: Bearer {token}\"";
            recent.Children.Clear();
            // Shows the 8 newest of up to 50 stored calls.
            foreach (var call in activity.Take(8))
                recent.Children.Add(Ui.Secondary($"{call.At:HH:mm:ss}　{call.Tool}{(call.Failed ? "　没有成功" : "")}", 12));
            if (activity.Count == 0) recent.Children.Add(Ui.Secondary("还没有 AI 来过。", 12));
        }

        // The comparison avoids rewriting the setting, and restarting the listener, when the state
        // already matches.
        on.Toggled += (_, _) => { if (on.IsOn != Enabled) Enabled = on.IsOn; Refresh(); };
        // Only stored; the next request picks it up.
        writes.Toggled += (_, _) => AllowWrites = writes.IsOn;
        rotate.Click += (_, _) => { RegenerateToken(); Refresh(); };
        Refresh();

        var panel = new StackPanel { Spacing = 12, Width = 460 };
        var intro = Ui.Secondary("让 Claude 等 AI 助手用和筹记自己一样的工具查账、记账。", 13);
        intro.TextWrapping = TextWrapping.Wrap;
        panel.Children.Add(intro);
        panel.Children.Add(on);
        panel.Children.Add(state);
        panel.Children.Add(writes);
        panel.Children.Add(address);
        panel.Children.Add(secret);
        panel.Children.Add(rotate);
        panel.Children.Add(desktop);
        panel.Children.Add(code);
        panel.Children.Add(Ui.Text("最近的操作", 14, true));
        panel.Children.Add(recent);
        // Dialog height follows the window: a 700-pixel root gives 480, and a 300-pixel root is
        // clamped to 220.
        await new Dialog { XamlRoot = root, Title = "AI 接口（MCP）", CloseButtonText = "好",
                           Content = new ScrollViewer { Content = panel,
                                                         MaxHeight = Math.Clamp(root.Size.Height - 220, 220, 620),
                                                         Padding = new Thickness(0, 0, 14, 0) },
                           Resources = { ["ContentDialogMaxWidth"] = 560d } }.ShowAsync();
    }
}
