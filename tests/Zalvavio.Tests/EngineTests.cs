using System.Text.Json.Nodes;

namespace Zalvavio.Tests;

// The engine client as the program uses it, against the engine stand-in named by ZALVAVIO_ENGINE.
public sealed class EngineTests : IDisposable
{
    /// <summary>
    /// xUnit builds a new instance for each test, so each test gets its own folder, and Dispose
    /// deletes it.
    /// </summary>
    readonly string folder = Directory.CreateTempSubdirectory("zalvavio-ledger-").FullName;
    readonly Engine engine = new();

    public void Dispose()
    {
        engine.Dispose();
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
    }

    /// <summary>
    /// This is the open/create request body. The password is the only part that varies, so the
    /// open-with-a-wrong-password case can reuse it.
    /// </summary>
    JsonObject Ledger(string password) => new()
    {
        ["path"] = Path.Combine(folder, "家.mldg"), ["password"] = password,
        ["backups"] = Path.Combine(folder, "backups"), ["keep"] = 10,
    };

    Task<JsonNode?> Create() => engine.Request("create", Ledger("secret1"));

    Task<JsonNode?> AddAccount(string name) =>
        engine.Call("save_account", new JsonObject { ["name"] = name, ["kind"] = "cash", ["currency"] = "CNY" });

    async Task<int> Accounts() => (await engine.Call("list_accounts"))!["accounts"]!.AsArray().Count;

    [Fact]
    public async Task A_read_tool_answer_is_kept_and_a_write_drops_it()
    {
        await Create();
        await AddAccount("钱包");
        Assert.Equal(1, await Accounts());
        await AddAccount("银行卡");
        Assert.Equal(2, await Accounts());
        engine.Abandon();
        // The engine is gone; the kept answer still comes back.
        Assert.Equal(2, await Accounts());
    }

    [Fact]
    public async Task A_refused_write_still_drops_kept_answers()
    {
        await Create();
        await Accounts();
        await Assert.ThrowsAsync<EngineException>(() => engine.Call("delete_account", new JsonObject { ["id"] = "none" }));
        engine.Abandon();
        // Nothing was kept, so the read has to reach the engine, which is gone.
        await Assert.ThrowsAsync<EngineException>(Accounts);
    }

    [Fact]
    public async Task A_refusal_becomes_an_EngineException_with_the_engines_text()
    {
        await Create();
        await engine.Request("close");
        var refused = await Assert.ThrowsAsync<EngineException>(() => engine.Request("open", Ledger("wrong1")));
        Assert.Equal("密码不对。", refused.Message);
        // A refusal is an ordinary error, not a lost engine, so Dead stays false.
        Assert.False(engine.Dead);
    }

    [Fact]
    public async Task A_failed_ledger_write_raises_SaveErrorChanged_until_a_good_write()
    {
        await Create();
        var seen = new List<string?>();
        engine.SaveErrorChanged += () => seen.Add(engine.SaveError);
        // Removing the folder makes the next ledger write fail. That raises the first
        // SaveErrorChanged, carrying the message. Recreating the folder and saving raises the
        // second, with SaveError back to null. The test expects exactly these two events.
        Directory.Delete(folder, true);
        await AddAccount("钱包");
        await Accounts();
        Directory.CreateDirectory(folder);
        await engine.Request("save");
        Assert.Equal(2, seen.Count);
        Assert.StartsWith("账本没有写进文件", seen[0]);
        Assert.Null(seen[1]);
        Assert.True(File.Exists(Path.Combine(folder, "家.mldg")));
    }

    [Fact]
    public async Task A_gone_engine_is_Dead_and_every_later_request_throws_at_once()
    {
        await engine.Request("tools");
        engine.Abandon();
        await Assert.ThrowsAsync<EngineException>(() => engine.Request("daily_settings"));
        Assert.True(engine.Dead);
        var started = DateTime.UtcNow;
        var gone = await Assert.ThrowsAsync<EngineException>(() => engine.Request("undo_state"));
        Assert.StartsWith("账本引擎意外退出了", gone.Message);
        // A dead engine must fail at once instead of waiting on a process that is gone; one second
        // bounds that.
        Assert.True(DateTime.UtcNow - started < TimeSpan.FromSeconds(1));
    }
}
