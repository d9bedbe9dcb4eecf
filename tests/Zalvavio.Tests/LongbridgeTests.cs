using System.Net;
using System.Net.Sockets;

namespace Zalvavio.Tests;

// Longbridge's sign-in callback as the login button awaits it: the browser is sent to a loopback
// port, and the provider redirects it back with a code or an error.
public class LongbridgeTests
{
    static readonly HttpClient Client = new() { Timeout = TimeSpan.FromSeconds(30) };

    static Task<(string? Code, string? State, string? Failure)> Callback(int port, string query)
        => Longbridge.AwaitCallback(port, "/callback", new CancellationTokenSource(TimeSpan.FromSeconds(30)).Token,
            () => _ = Client.GetAsync($"http://127.0.0.1:{port}/callback?{query}"));

    [Fact]
    public async Task The_callback_gives_the_code_and_state_or_the_failure()
    {
        Assert.Equal(("c0de", "st4te", null), await Callback(TestEnvironment.FreePort(), "code=c0de&state=st4te"));
        Assert.Equal((null, "st4te", "user denied"),
            await Callback(TestEnvironment.FreePort(), "error=access_denied&error_description=user%20denied&state=st4te"));
    }

    [Fact]
    public async Task A_port_in_use_gives_its_message()
    {
        var busy = new TcpListener(IPAddress.Loopback, 0);
        busy.Start();
        try
        {
            var port = ((IPEndPoint)busy.LocalEndpoint).Port;
            var e = await Assert.ThrowsAsync<EngineException>(() => Callback(port, "code=c0de"));
            Assert.Equal($"本机端口 {port} 被占用，无法接收授权回调。请关闭占用它的程序后重试。", e.Message);
        }
        finally { busy.Stop(); }
    }
}
