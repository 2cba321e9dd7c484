/*
 * Acts as the client of a terminal server for one component: it signs in with client credentials,
 * registers the terminal and its attributes over HTTP, and can then listen on RabbitMQ for task
 * and config messages. Every HTTP call goes through SendAsync, which adds a bearer token from
 * GetAccessTokenAsync; the token request itself also goes through SendAsync but without the
 * header. ConnectAsync hands the returned config and tasks to the handlers at once, so
 * OnConfigUpdated and OnTaskCreated should be called before it. ConnectWithMqAsync needs the
 * RabbitMQ settings that ConnectAsync stores, and Disconnect closes that RabbitMQ link.
 */
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using RabbitMQ.Client;
using RabbitMQ.Client.Events;
using Serilog;
using Terminal.Sdk.Helpers;
using Terminal.Sdk.Interfaces;
using Terminal.Sdk.Models;

namespace Terminal.Sdk.Services;

public class TerminalService : ITerminalService
{
    /// <summary>
    /// SendAsync also compares paths to this value, to skip the bearer header and to redact the
    /// logged token response, so changing it changes both.
    /// </summary>
    private const string TokenPath = "/auth/token";

    /// <summary>
    /// Shared by every instance in the process; the Authorization header is set on each request, so
    /// instances with different tokens do not mix.
    /// </summary>
    private static readonly HttpClient HttpClient = new();

    private readonly TerminalSdkSettings _settings;
    private readonly IDeviceService _deviceService;
    private readonly ILogger _logger;
    /// <summary>
    /// Keyed by task method name; registering the same name again replaces the earlier handler.
    /// </summary>
    private readonly Dictionary<string, Action<JToken>> _taskHandlers = new();
    /// <summary>
    /// A later OnConfigUpdated replaces this handler; while it is null, config data is dropped
    /// without a log.
    /// </summary>
    private Action<JToken>? _configHandler;
    private KeycloackToken? _token;
    /// <summary>
    /// UTC instant after which the cached token is fetched again.
    /// </summary>
    private DateTime _tokenExpiresAt;
    /// <summary>
    /// Guid.Empty means not yet known, and the TerminalId property then fills it from the device;
    /// ConnectAsync replaces it with the id the server returns.
    /// </summary>
    private Guid _terminalId;
    private RabbitMqConfig? _rabbitMqConfig;
    private IConnection? _connection;
    private IModel? _channel;

    public TerminalService(TerminalSdkSettings settings, IDeviceService deviceService, ILogger logger)
    {
        _settings = settings;
        _deviceService = deviceService;
        _logger = logger;
        _terminalId = settings.TerminalId;
    }

    /// <summary>
    /// Set only by ConnectAsync and Disconnect, so it does not follow the state of the RabbitMQ
    /// connection itself.
    /// </summary>
    public bool IsConnected { get; private set; }

    /// <summary>
    /// If TryGetDeviceGuid also gives Guid.Empty (for example when the context file has the wrong
    /// length), nothing is cached and the next read asks the device service again.
    /// </summary>
    private Guid TerminalId => _terminalId != Guid.Empty ? _terminalId : _terminalId = _deviceService.TryGetDeviceGuid();

    public void OnConfigUpdated<TConfig>(Action<TConfig> handler) where TConfig : class
    {
        // The JToken is converted only when a config arrives; a conversion error is thrown inside
        // Handle and logged there.
        _configHandler = data => handler(data.ToObject<TConfig>()!);
    }

    public void OnTaskCreated<TPayload>(string methodName, Action<TerminalTask<TPayload>> handler)
        where TPayload : class
    {
        _taskHandlers[methodName] = task => handler(task.ToObject<TerminalTask<TPayload>>()!);
    }

    /// <summary>
    /// Configured attributes come first; no duplicate check is made, so a configured "mac_address"
    /// key appears twice when default attributes are on.
    /// </summary>
    public UpdateAttributeBody[] GetAttributes()
    {
        var attributes = (_settings.Attributes ?? new Dictionary<string, string>())
            .Select(pair => new UpdateAttributeBody { Key = pair.Key, Value = pair.Value }).ToList();
        if (_settings.UseDefaultAttributes)
        {
            attributes.Add(new UpdateAttributeBody { Key = "mac_address", Value = _deviceService.TryGetMacAddress() });
            // This reads the device GUID directly, not the cached or server-assigned TerminalId.
            attributes.Add(new UpdateAttributeBody { Key = "device_guid", Value = _deviceService.TryGetDeviceGuid().ToString() });
            var devices = new Dictionary<string, object>
            {
                ["processor"] = _deviceService.GetDeviceProcessor(),
                ["system_enclosure"] = _deviceService.GetDeviceSystemEnclosure(),
                ["computer_system"] = _deviceService.GetDeviceComputerSystem(),
                ["operating_system"] = _deviceService.GetDeviceOperatingSystem(),
                ["disk_drive"] = _deviceService.GetDeviceDiskDrive(),
                ["bios"] = _deviceService.GetDeviceBIOS(),
            };
            // Each hardware model is serialized to JSON text so that every attribute value stays a
            // string, e.g. Key "processor" with Value holding the processor object as JSON.
            attributes.AddRange(devices.Select(pair => new UpdateAttributeBody { Key = pair.Key, Value = JsonConvert.SerializeObject(pair.Value) }));
        }

        return attributes.ToArray();
    }

    public async Task ConnectAsync()
    {
        // The handlers run synchronously inside this call, before it returns.
        var response = JObject.Parse(await SendAsync(HttpMethod.Post, $"/terminals/{TerminalId}/connect", new ConnectBody { Attributes = GetAttributes() }));
        var connect = response.ToObject<ConnectDTO>()!;
        // From here on, every request path and the RabbitMQ exchange name use the id that the
        // server assigned.
        _terminalId = connect.Id;
        _rabbitMqConfig = connect.RabbitMqConfig;
        IsConnected = true;
        _logger.Information("[TerminalService]: Connected as terminal {TerminalId}", _terminalId);

        // A terminal that has never had a config put comes back with null data, and then the
        // handler is not called.
        if (connect.Config?.Data != null)
        {
            // The raw JToken is passed so the handler applies its own TConfig conversion.
            Handle("config", _configHandler, response["config"]!["data"]!);
        }

        // A reply without "tasks" counts as no tasks; each task goes through the same dispatch as
        // task_created messages.
        foreach (var task in response["tasks"] ?? new JArray())
        {
            HandleTask(task);
        }
    }

    public Task UpdateAttributesAsync(UpdateAttributeBody[] attributes) =>
        SendAsync(HttpMethod.Put, $"/terminals/{TerminalId}/attributes", attributes);

    public Task UpdateConfigAsync<TConfig>(TConfig config) where TConfig : class =>
        SendAsync(HttpMethod.Put, $"/terminals/{TerminalId}/config", new UpdateConfig<TConfig> { Key = _settings.ComponentKey, Data = config });

    public async Task<TerminalTask> CreateTaskAsync(string method, object? payload = null, int relativeExpiration = 60)
    {
        // A null payload becomes an EmptyTaskPayload, so the body always carries a payload object.
        var body = new CreateTerminalTaskBody { Method = method, RelativeExpiration = relativeExpiration, Payload = payload ?? new EmptyTaskPayload() };
        return JsonConvert.DeserializeObject<TerminalTask>(await SendAsync(HttpMethod.Post, $"/terminals/{TerminalId}/tasks", body))!;
    }

    public async Task<TerminalTask> GetTaskAsync(Guid taskId) =>
        JsonConvert.DeserializeObject<TerminalTask>(await SendAsync(HttpMethod.Get, $"/tasks/{taskId}"))!;

    public async Task TaskCompleteAsync<TResult>(Guid taskId, TerminalTaskStatus terminalTaskStatus, TResult result,
        string? filePath = null) where TResult : class
    {
        if (filePath != null)
        {
            // Only the file name is sent, escaped; the whole file is read into memory. If this
            // upload throws, the completion below is not sent.
            await SendAsync(HttpMethod.Post, $"/tasks/{taskId}/file?name={Uri.EscapeDataString(Path.GetFileName(filePath))}",
                content: new ByteArrayContent(File.ReadAllBytes(filePath)));
        }

        await SendAsync(HttpMethod.Post, $"/tasks/{taskId}/complete", new CompleteTaskBody<TResult> { Status = terminalTaskStatus, Result = result });
    }

    public async Task ConnectWithMqAsync()
    {
        // Must come first, because the RabbitMQ settings come from the connect reply; a reply
        // without them makes the next statement throw.
        await ConnectAsync();
        var factory = new ConnectionFactory
        {
            HostName = _rabbitMqConfig!.Host, Port = _rabbitMqConfig.Port, UserName = _rabbitMqConfig.User,
            Password = _rabbitMqConfig.Password, VirtualHost = _rabbitMqConfig.Vhost,
        };
        _connection = factory.CreateConnection();
        _channel = _connection.CreateModel();
        var exchange = _terminalId.ToString();
        // The exchange is named after the server-assigned terminal id. Fanout ignores routing
        // keys, so the empty binding key below receives every message.
        _channel.ExchangeDeclare(exchange, ExchangeType.Fanout);
        // QueueDeclare() with no arguments makes a server-named, exclusive, auto-delete queue, so
        // each listener gets its own copy and misses anything published before it was bound.
        var queue = _channel.QueueDeclare().QueueName;
        _channel.QueueBind(queue, exchange, string.Empty);
        var consumer = new EventingBasicConsumer(_channel);
        consumer.Received += (_, delivery) => OnMessage(Encoding.UTF8.GetString(delivery.Body.ToArray()));
        // autoAck is true: a message counts as delivered on receipt, so a failing handler does not
        // cause redelivery.
        _channel.BasicConsume(queue, true, consumer);
        _logger.Information("[TerminalService]: Listening on exchange {Exchange}", exchange);
    }

    /// <summary>
    /// The server is not told over HTTP; the exclusive queue goes away with the connection, and
    /// handlers stay registered for a later connect.
    /// </summary>
    public void Disconnect()
    {
        IsConnected = false;
        _channel?.Close();
        _connection?.Close();
        _channel = null;
        _connection = null;
        _logger.Information("[TerminalService]: Disconnected");
    }

    /// <summary>
    /// Methods other than the two below are ignored without a log.
    /// </summary>
    private void OnMessage(string json)
    {
        var message = JsonConvert.DeserializeObject<TerminalMessage<JObject>>(json)!;
        if (message.Method == "task_created")
        {
            HandleTask(message.Data);
        }
        else if (message.Method == "config_updated")
        {
            // Reading it as UpdateConfig<JToken> gives the key while leaving the data untyped for
            // the handler's own conversion.
            var update = message.Data.ToObject<UpdateConfig<JToken>>()!;
            if (update.Key == _settings.ComponentKey)
            {
                Handle("config", _configHandler, update.Data);
            }
        }
    }

    private void HandleTask(JToken task)
    {
        // A missing method becomes "", which matches only a handler registered under the empty
        // name.
        var method = (string?)task["method"] ?? string.Empty;
        if (!_taskHandlers.TryGetValue(method, out var handler))
        {
            // An unhandled task is only logged; nothing is reported to the server.
            _logger.Warning("[TerminalService]: No handler for task {TaskId} of method {Method}", (string?)task["id"], method);
            return;
        }

        Handle(method, handler, task);
    }

    /// <summary>
    /// Catching here lets one failing handler leave the remaining tasks of a connect reply, and
    /// later RabbitMQ messages, still handled; name is the task method or "config".
    /// </summary>
    private void Handle(string name, Action<JToken>? handler, JToken data)
    {
        try
        {
            handler?.Invoke(data);
        }
        catch (Exception exception)
        {
            _logger.Error(exception, "[TerminalService]: Handler of {Name} failed: {Message}", name, exception.Message);
        }
    }

    /// <summary>
    /// The expiry is taken from the time before the request, so the token is retired early rather
    /// than late: asked at t with ExpiresIn 300, it is used until t + 300 s.
    /// </summary>
    private async Task<string> GetAccessTokenAsync()
    {
        if (_token == null || DateTime.UtcNow >= _tokenExpiresAt)
        {
            var form = new FormUrlEncodedContent(new Dictionary<string, string>
            {
                ["grant_type"] = "client_credentials",
                ["client_id"] = _settings.ComponentKey,
                ["client_secret"] = _settings.ComponentToken ?? string.Empty,
            });
            var requestedAt = DateTime.UtcNow;
            // SendAsync adds no bearer header for TokenPath, so this call does not come back here.
            _token = JsonConvert.DeserializeObject<KeycloackToken>(await SendAsync(HttpMethod.Post, TokenPath, content: form))!;
            _tokenExpiresAt = requestedAt.AddSeconds(_token.ExpiresIn);
        }

        return _token.AccessToken;
    }

    /// <summary>
    /// A body is serialized as JSON and takes precedence over content, which is used only when body
    /// is null; a failure status throws HttpRequestException.
    /// </summary>
    private async Task<string> SendAsync(HttpMethod method, string path, object? body = null, HttpContent? content = null)
    {
        var json = body == null ? null : JsonConvert.SerializeObject(body);
        // Trimming avoids a double slash when Server ends with '/', since every path starts with
        // '/'.
        var request = new HttpRequestMessage(method, _settings.Server.TrimEnd('/') + path)
        {
            Content = json == null ? content : new StringContent(json, Encoding.UTF8, "application/json"),
        };
        if (path != TokenPath)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await GetAccessTokenAsync());
        }

        // Only the JSON body is passed to the logger; for the token form and file uploads json is
        // null.
        TerminalHttpLogHelper.LogRequest(_logger, method.Method, path, json);
        var stopwatch = Stopwatch.StartNew();
        using var message = await HttpClient.SendAsync(request);
        var response = new TerminalHttpResponse
        {
            StatusCode = (int)message.StatusCode,
            IsSuccessStatusCode = message.IsSuccessStatusCode,
            Content = await message.Content.ReadAsStringAsync(),
        };
        // The reason phrase is passed only for failures.
        TerminalHttpLogHelper.LogResponse(_logger, stopwatch.Elapsed, response.StatusCode,
            path == TokenPath ? TerminalHttpLogHelper.RedactOAuthTokenResponse(response.Content) : response.Content,
            request.RequestUri.ToString(), response.IsSuccessStatusCode ? null : message.ReasonPhrase);

        if (!response.IsSuccessStatusCode)
        {
            throw new HttpRequestException($"{method.Method} {path}: {response.StatusCode} {response.Content}");
        }

        return response.Content;
    }
}
