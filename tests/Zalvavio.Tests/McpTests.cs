/*
 * Each test gets its own listener: xUnit builds a new instance per test, so the constructor starts
 * one and Dispose stops it. Send and Token read mcp.json again on every use. Requests therefore go
 * to the url and token the listener last saved, which is how the regeneration test picks up the
 * new token. The tests cover refusals by status, DELETE and GET handling, the body size limit and
 * token rotation.
 */
using System.Net;
using System.Text.Json.Nodes;

namespace Zalvavio.Tests;

// The AI interface's listener as a client meets it: over loopback, on a free port set through the
// mcpPort setting, attached the way the window attaches it (less the dispatcher, which needs a
// window), at the url and with the token that mcp.json holds.
public class McpTests : IDisposable
{
    static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };
    static readonly string Config = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Zalvavio", "mcp.json");
    static JsonNode Saved => JsonNode.Parse(File.ReadAllText(Config))!;
    const string ToolsList = """{"jsonrpc":"2.0","id":1,"method":"tools/list"}""";

    public McpTests()
    {
        Settings.Set("mcpPort", TestEnvironment.FreePort().ToString());
        Settings.Set("mcpEnabled", "1");
        // Deleted before attaching so the url and token read later cannot come from an earlier
        // run.
        File.Delete(Config);
        Mcp.Attach(null!, () => null!, () => Task.CompletedTask);
        // LastError becomes the failure message if the listener did not start.
        Assert.True(Mcp.Running, Mcp.LastError);
    }

    public void Dispose() => Mcp.Stop();

    static Task<HttpResponseMessage> Send(HttpMethod method, string? token, string path = "/mcp", string? origin = null, HttpContent? body = null)
    {
        // A path starting with "/" replaces the saved url's path, so "/tools" reaches the same
        // host and port at /tools.
        var request = new HttpRequestMessage(method, new Uri(new Uri(Saved["url"]!.GetValue<string>()), path)) { Content = body };
        if (token != null) request.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        if (origin != null) request.Headers.TryAddWithoutValidation("Origin", origin);
        return Client.SendAsync(request);
    }

    static string Token => Saved["token"]!.GetValue<string>();

    [Theory]
    [InlineData("/mcp", "http://example.com", "saved", 403)]   // a foreign page is refused even with the token
    [InlineData("/tools", null, "saved", 404)]
    [InlineData("/mcp", null, null, 401)]
    [InlineData("/mcp", "http://localhost:5173", "wrong", 401)]  // a loopback page passes the origin rule only
    public async Task ARequestBreakingARuleIsRefused(string path, string? origin, string? token, int status)
    {
        // "saved" stands for the token from mcp.json. Any other value is sent as it is, and null
        // sends no Authorization header.
        using var answer = await Send(HttpMethod.Post, token == "saved" ? Token : token, path, origin, new StringContent(ToolsList));
        Assert.Equal(status, (int)answer.StatusCode);
    }

    [Fact]
    public async Task DeleteEndsQuietlyAndGetIsTurnedAway()
    {
        using var ended = await Send(HttpMethod.Delete, Token);
        Assert.Equal(HttpStatusCode.OK, ended.StatusCode);
        Assert.Empty(await ended.Content.ReadAsByteArrayAsync());
        using var get = await Send(HttpMethod.Get, Token);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, get.StatusCode);
        Assert.Equal(["POST"], get.Content.Headers.Allow);
    }

    /// <summary>
    /// 8 &lt;&lt; 20 is 8,388,608 bytes, so the body is one byte too large. No response comes back,
    /// and HttpClient throws.
    /// </summary>
    [Fact]
    public Task AnOversizedBodyIsDroppedWithoutAnAnswer() =>
        Assert.ThrowsAsync<HttpRequestException>(() => Send(HttpMethod.Post, Token, body: new ByteArrayContent(new byte[(8 << 20) + 1])));

    [Fact]
    public async Task TheTokenIsTheSavedOneUntilRegenerated()
    {
        var old = Token;
        // The old token works until RegenerateToken, then gets 401.
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Delete, old)).StatusCode);
        Mcp.RegenerateToken();
        Assert.Equal(HttpStatusCode.Unauthorized, (await Send(HttpMethod.Delete, old)).StatusCode);
        Assert.Equal(HttpStatusCode.OK, (await Send(HttpMethod.Delete, Token)).StatusCode);
    }
}
