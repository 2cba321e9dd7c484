// Stand-in for the terminal server and its sign-in (Keycloak-style client credentials): a plain in-memory
// HttpListener server that answers TerminalService as the real one does, for the tests and the example. Not the real server.
using System.Net;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;

namespace TerminalServer;

public class StubServer : IDisposable
{
    private readonly HttpListener _listener = new();
    private readonly string _componentKey;
    private readonly string _componentToken;
    private readonly JObject _rabbitMqConfig;
    private readonly HashSet<string> _tokens = new();
    private readonly Dictionary<(Guid TerminalId, string Key), JObject> _configs = new();
    private readonly Dictionary<Guid, (Guid TerminalId, JObject Task)> _tasks = new();
    private readonly Dictionary<Guid, byte[]> _files = new();
    private IConnection? _connection;
    private IModel? _channel;

    public StubServer(string url, string componentKey, string componentToken, JObject? rabbitMqConfig = null)
    {
        _componentKey = componentKey;
        _componentToken = componentToken;
        _rabbitMqConfig = rabbitMqConfig ?? new JObject
        {
            ["host"] = "localhost", ["port"] = 5672, ["user"] = "guest", ["password"] = "guest", ["vhost"] = "/",
        };
        _listener.Prefixes.Add(url.TrimEnd('/') + "/");
        _listener.Start();
        Task.Run(ServeAsync);
    }

    // The attributes that each terminal sent last.
    public Dictionary<Guid, JArray> Attributes { get; } = new();

    public void Dispose()
    {
        _listener.Close();
        _connection?.Close();
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            var context = await _listener.GetContextAsync();
            int status;
            object? answer;
            try
            {
                (status, answer) = Answer(context.Request);
            }
            catch (Exception exception)
            {
                (status, answer) = (500, exception.Message);
            }

            var bytes = answer as byte[] ?? (answer == null ? new byte[0] : Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(answer)));
            context.Response.StatusCode = status;
            context.Response.ContentType = answer is byte[] ? "application/octet-stream" : "application/json";
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }
    }

    private (int Status, object? Answer) Answer(HttpListenerRequest request)
    {
        var body = new MemoryStream();
        request.InputStream.CopyTo(body);
        var text = Encoding.UTF8.GetString(body.ToArray());
        if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/auth/token")
        {
            return SignIn(text);
        }

        // Tokens are only checked for membership and are never dropped, although sign-in reports
        // expires_in 300; a Keycloak server refuses an access token after it expires.
        if (!_tokens.Contains(request.Headers["Authorization"]?.Replace("Bearer ", string.Empty) ?? string.Empty))
        {
            return (401, null);
        }

        var segments = request.Url.AbsolutePath.Trim('/').Split('/');
        var id = Guid.Parse(segments[1]);
        var found = _tasks.TryGetValue(id, out var task);
        switch ($"{request.HttpMethod} {segments[0]}/{segments.ElementAtOrDefault(2)}")
        {
            case "POST terminals/connect":
                Attributes[id] = (JArray)JObject.Parse(text)["attributes"]!;
                return (200, new JObject
                {
                    ["id"] = id,
                    ["rabbit_mq_config"] = _rabbitMqConfig,
                    ["tasks"] = new JArray(_tasks.Values.Where(t => t.TerminalId == id && (int)t.Task["status"]! == 0).Select(t => t.Task)),
                    ["config"] = Config(id, _componentKey),
                });
            case "PUT terminals/attributes":
                Attributes[id] = JArray.Parse(text);
                return (200, null);
            case "PUT terminals/config":
                var update = JObject.Parse(text);
                var config = Config(id, (string)update["key"]!);
                config["data"] = update["data"];
                config["updated_at"] = DateTimeOffset.UtcNow;
                Publish(id, "config_updated", update);
                return (200, null);
            case "POST terminals/tasks":
                var created = JObject.Parse(text);
                created["id"] = Guid.NewGuid();
                created["status"] = 0;
                created["result"] = null;
                created["created_at"] = DateTimeOffset.UtcNow;
                _tasks[(Guid)created["id"]!] = (id, created);
                Publish(id, "task_created", created);
                return (200, created);
            case "GET tasks/" when found:
                return (200, task.Task);
            case "POST tasks/file" when found:
                _files[id] = body.ToArray();
                return (200, null);
            case "GET tasks/file" when _files.ContainsKey(id):
                return (200, _files[id]);
            case "POST tasks/complete" when found:
                var complete = JObject.Parse(text);
                task.Task["status"] = complete["status"];
                task.Task["result"] = complete["result"];
                return (200, null);
            default:
                return (404, null);
        }
    }

    private (int Status, object? Answer) SignIn(string form)
    {
        var fields = form.Split('&').Select(field => field.Split('='))
            .ToDictionary(pair => pair[0], pair => Uri.UnescapeDataString(pair.ElementAtOrDefault(1)?.Replace('+', ' ') ?? string.Empty));
        if (fields.TryGetValue("grant_type", out var grant) && grant == "client_credentials" &&
            fields.TryGetValue("client_id", out var key) && key == _componentKey &&
            fields.TryGetValue("client_secret", out var secret) && secret == _componentToken)
        {
            var token = Guid.NewGuid().ToString("N");
            _tokens.Add(token);
            return (200, new JObject { ["access_token"] = token, ["expires_in"] = 300 });
        }

        return (401, new JObject { ["error"] = "invalid_client" });
    }

    // Publishes {"method": ..., "data": ...} to the terminal's fanout exchange.
    private void Publish(Guid terminalId, string method, JToken data)
    {
        if (_channel == null)
        {
            _connection = new ConnectionFactory
            {
                HostName = (string)_rabbitMqConfig["host"]!, Port = (int)_rabbitMqConfig["port"]!, UserName = (string)_rabbitMqConfig["user"]!,
                Password = (string)_rabbitMqConfig["password"]!, VirtualHost = (string)_rabbitMqConfig["vhost"]!,
            }.CreateConnection();
            _channel = _connection.CreateModel();
        }

        _channel.ExchangeDeclare(terminalId.ToString(), ExchangeType.Fanout);
        var message = new JObject { ["method"] = method, ["data"] = data }.ToString(Formatting.None);
        _channel.BasicPublish(terminalId.ToString(), string.Empty, null, Encoding.UTF8.GetBytes(message));
    }

    // The ComponentConfig of a terminal's key; data null until it is put.
    private JObject Config(Guid terminalId, string key)
    {
        if (!_configs.TryGetValue((terminalId, key), out var config))
        {
            config = _configs[(terminalId, key)] = new JObject
            {
                ["terminal_id"] = terminalId, ["key"] = key, ["data"] = null, ["updated_at"] = null,
            };
        }

        return config;
    }
}
