using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Terminal.Sdk.Models;
using Terminal.Sdk.Services;
using TerminalServer;

namespace Terminal.Sdk.Tests;

// The stand-in terminal server, started in-process on a free port, and TerminalServices pointed at it.
internal sealed class StandIn : IDisposable
{
    public const string ComponentKey = "kiosk";
    public const string ComponentToken = "secret";

    public StandIn()
    {
        // Binding to port 0 makes the OS pick a free port, which is read back to build Url.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://localhost:{((IPEndPoint)listener.LocalEndpoint).Port}";
        // The listener is stopped before the stub server starts, so that the port is free for the
        // server to bind.
        listener.Stop();
        Server = new StubServer(Url, ComponentKey, ComponentToken);
    }

    public string Url { get; }

    public StubServer Server { get; }

    public TestLog Log { get; } = new();

    /// <summary>
    /// Each call builds a fresh client with its own DeviceService, but all of them share
    /// Log.Logger. The default token is the one the stub server accepts.
    /// </summary>
    public TerminalService Service(Guid terminalId, string componentToken = ComponentToken,
        Dictionary<string, string>? attributes = null, bool useDefaultAttributes = false) =>
        new(new TerminalSdkSettings
        {
            Server = Url, TerminalId = terminalId, ComponentKey = ComponentKey, ComponentToken = componentToken,
            Attributes = attributes, UseDefaultAttributes = useDefaultAttributes,
        }, new DeviceService(Log.Logger), Log.Logger);

    // GET /tasks/{taskId}/file: the file that a task's completion uploaded.
    public async Task<string> FileAsync(Guid taskId)
    {
        using var client = new HttpClient();
        // Uses the client-credentials grant with the same key and token that the stub server was
        // given. The token is then sent as a Bearer header.
        var signIn = await client.PostAsync(Url + "/auth/token", new FormUrlEncodedContent(new Dictionary<string, string>
        {
            ["grant_type"] = "client_credentials", ["client_id"] = ComponentKey, ["client_secret"] = ComponentToken,
        }));
        // This client is not wired to Log, so its sign-in never appears among the logged events
        // that tests check.
        var token = (string)JObject.Parse(await signIn.Content.ReadAsStringAsync())["access_token"]!;
        client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return await client.GetStringAsync($"{Url}/tasks/{taskId}/file");
    }

    public void Dispose() => Server.Dispose();
}
