using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Zalvavio;

public sealed class EngineException(string message) : Exception(message);

// Talks to the ledger engine child process: line-delimited JSON-RPC, one line
// each way. Calls are serialized — the child handles one at a time anyway.
public sealed class Engine : IDisposable
{
    private readonly Process process;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly Queue<string> complaints = new();
    private readonly Dictionary<string, (JsonNode? answer, DateTime kept)> keptAnswers = [];
    private int nextId;
    private HashSet<string>? readOnlyTools;
    public bool Dead { get; private set; }

    private const string Gone =
        "账本引擎意外退出了。已保存的内容不受影响，请重新打开账本。";

    public string? SaveError { get; private set; }
    public event Action? SaveErrorChanged;

    // One call over the engine's usual patience: the ledger is busy and
    // the UI should say so rather than sit silent.
    public bool Slow { get; private set; }
    public event Action? SlowChanged;
    private static readonly TimeSpan SlowAfter = TimeSpan.FromSeconds(20);

    public void Abandon()
    {
        // The engine is stuck and the user is leaving on purpose — so no
        // asking it to save. The cost of never calling the save done is
        // the file's own truing, which refuses a bad file on the next
        // open either way.
        try { process.Kill(); } catch { }
    }

    // Read-only answers kept for a short while: /summary and /accounts fetch
    // the same things back to back, and the warm-up fetches what the page
    // opens on an instant later. A write clears them.
    private static readonly HashSet<string> keptTools =
        ["list_accounts", "ledger_overview", "list_rates"];
    private static readonly HashSet<string> keptMethods = ["invest_overview"];

    // Methods that only read: calling them leaves the kept answers alone.
    private static readonly HashSet<string> harmlessMethods =
    [
        "tools", "invest_overview", "license_state", "undo_state", "entry_extras",
        "entries_with", "reimbursement_summary", "payees", "payee_category", "evaluate",
        "note_suggestions", "daily_settings", "kline", "fx_report", "batch_templates",
        "account_icons",
    ];

    public static string Locate()
    {
        // Portable build: the engine sits next to the .exe.
        string sibling = Path.Combine(AppContext.BaseDirectory, "zalvavio-engine.exe");
        if (File.Exists(sibling))
            return sibling;

        string? environmentFallback = Environment.GetEnvironmentVariable("ZALVAVIO_ENGINE");
        if (!string.IsNullOrEmpty(environmentFallback) && File.Exists(environmentFallback))
            return environmentFallback;

        const string SwiftPath = @"C:\src\Zalvavio\.build\debug\zalvavio-engine.exe";
        if (File.Exists(SwiftPath))
            return SwiftPath;

        throw new EngineException("找不到账本引擎 zalvavio-engine.exe。");
    }

    public Engine()
    {
        // The encoding has no byte-order mark, so the engine's first line does not start with a
        // stray BOM.
        var utf8 = new UTF8Encoding(false);
        var info = new ProcessStartInfo(Locate())
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            StandardInputEncoding = utf8,
            StandardOutputEncoding = utf8,
            StandardErrorEncoding = utf8,
        };
        process = Process.Start(info)
            ?? throw new EngineException("无法启动账本引擎。");
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data is null) return;
            lock (complaints)
            {
                complaints.Enqueue(e.Data);
                while (complaints.Count > 30) complaints.Dequeue();
            }
        };
        // Reading stderr in the background keeps the engine from blocking on a full pipe.
        process.BeginErrorReadLine();
    }

    private async Task<HashSet<string>> ReadOnlyTools()
    {
        if (readOnlyTools is not null) return readOnlyTools;
        var found = new HashSet<string>();
        try
        {
            // This uses Ask directly because Request already holds the gate, and a nested Request
            // would wait on it forever.
            JsonArray tools = (await Ask("tools", null))?.AsArray() ?? [];
            foreach (var tool in tools)
                if (tool?["annotations"]?["readOnlyHint"]?.GetValue<bool>() == true
                    && tool["name"]?.GetValue<string>() is { } name)
                    found.Add(name);
        }
        catch (EngineException) when (!Dead)
        {
            // Unsure which tools only read — treat none of them as read-only.
        }
        return readOnlyTools = found;
    }

    public async Task<JsonNode?> Request(string method, JsonObject? parameters = null)
    {
        await gate.WaitAsync();
        try
        {
            string? tool = method == "call" ? parameters?["name"]?.GetValue<string>() : null;
            bool kept = (tool is not null && keptTools.Contains(tool)) || keptMethods.Contains(method);
            // The key is the method name followed by the exact JSON of the parameters. For
            // example, list_rates called through "call" gives the key
            // call{"name":"list_rates","arguments":{}}. The same arguments written in a different
            // property order make a separate entry.
            string? key = kept ? method + parameters?.ToJsonString() : null;
            // Cached answers live 60 seconds. A clone is handed out, so a caller editing its copy
            // cannot change what later callers get.
            if (key is not null && keptAnswers.TryGetValue(key, out var cached)
                && DateTime.UtcNow - cached.kept < TimeSpan.FromSeconds(60))
                return cached.answer?.DeepClone();

            // Tools are judged by the engine's own readOnlyHint, and plain methods by the fixed
            // list.
            bool harmless = tool is not null
                ? (await ReadOnlyTools()).Contains(tool)
                : harmlessMethods.Contains(method);
            // Any call that is not known to only read clears every cached answer before it is
            // sent, even if it then fails.
            if (!harmless) keptAnswers.Clear();

            JsonNode? answer = await Ask(method, parameters);
            if (key is not null)
                keptAnswers[key] = (answer?.DeepClone(), DateTime.UtcNow);
            return answer;
        }
        finally
        {
            gate.Release();
        }
    }

    private async Task<JsonNode?> Ask(string method, JsonObject? parameters)
    {
        if (Dead)
            throw new EngineException(Gone);
        // Answers are not matched by id. Pairing relies on the gate letting only one request and
        // one reply line through at a time.
        int id = ++nextId;
        var payload = new JsonObject
        {
            ["id"] = id,
            ["method"] = method,
            ["params"] = parameters ?? [],
        };

        string? answer;
        try
        {
            await process.StandardInput.WriteLineAsync(payload.ToJsonString());
            await process.StandardInput.FlushAsync();
            var answering = process.StandardOutput.ReadLineAsync();
            // "Past its normal patience" rather than "slow": the app has
            // seen a legitimate save outlast this and still answer.
            // The warning clears when the answer does —
            // success or failure.
            if (await Task.WhenAny(answering, Task.Delay(SlowAfter)) != answering)
            {
                Slow = true;
                SlowChanged?.Invoke();
            }
            try
            {
                answer = await answering;
            }
            finally
            {
                // This runs on success and on exceptions alike, so the warning never outlives the
                // call.
                if (Slow) { Slow = false; SlowChanged?.Invoke(); }
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException or InvalidOperationException)
        {
            answer = null;
        }

        // A null line means the engine closed its output or the pipe failed. From then on every
        // Ask throws at once.
        if (answer is null)
        {
            Dead = true;
            string[] recent;
            // Stderr lines arrive on another thread, so this takes a snapshot under the same lock.
            lock (complaints) recent = [.. complaints];
            App.LogFailure(
                "engine exited during " + method
                + (recent.Length == 0 ? "" : "\n" + string.Join("\n", recent)),
                null);
            throw new EngineException(Gone);
        }

        JsonNode? envelope;
        try
        {
            envelope = JsonNode.Parse(answer);
        }
        catch (JsonException)
        {
            envelope = null;
        }
        if (envelope is null)
            throw new EngineException("账本引擎返回了无法识别的内容。");

        // A reply without save_error clears any earlier error. The event fires only when the text
        // changes.
        string? saveError = envelope["save_error"]?.GetValue<string>();
        if (saveError != SaveError)
        {
            SaveError = saveError;
            SaveErrorChanged?.Invoke();
        }

        // A missing or false "ok" counts as failure.
        if (envelope["ok"]?.GetValue<bool>() == true)
            return envelope["result"];

        throw new EngineException(envelope["error"]?.GetValue<string>() ?? "未知错误。");
    }

    public Task<JsonNode?> Call(string tool, JsonObject? arguments = null) =>
        Request("call", new JsonObject
        {
            ["name"] = tool,
            ["arguments"] = arguments ?? [],
        });

    public void Dispose()
    {
        try
        {
            // Closing stdin lets the engine finish and exit. It gets 20 seconds before it is
            // killed.
            process.StandardInput.Close();
            if (!process.WaitForExit(20000))
            {
                process.Kill();
            }
        }
        catch
        {
        }
        process.Dispose();
    }
}
