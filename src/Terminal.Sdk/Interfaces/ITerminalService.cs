/*
 * Declares the terminal client contract. It covers connecting and disconnecting, registering
 * handlers for config updates and for created tasks keyed by method name, completing, creating and
 * fetching tasks, and pushing config and attributes.
 */
using Terminal.Sdk.Models;

namespace Terminal.Sdk.Interfaces;

public interface ITerminalService
{
    bool IsConnected { get; }

    void OnConfigUpdated<TConfig>(Action<TConfig> handler) where TConfig : class;

    void OnTaskCreated<TPayload>(string methodName, Action<TerminalTask<TPayload>> handler)
        where TPayload : class;

    Task TaskCompleteAsync<TResult>(Guid taskId, TerminalTaskStatus terminalTaskStatus, TResult result,
        string? filePath = null) where TResult : class;

    Task UpdateConfigAsync<TConfig>(TConfig config) where TConfig : class;

    Task UpdateAttributesAsync(UpdateAttributeBody[] attributes);

    UpdateAttributeBody[] GetAttributes();

    Task ConnectAsync();
    
    Task ConnectWithMqAsync();
    
    void Disconnect();
    
    /// <summary>
    /// relativeExpiration defaults to 60 here, while a TerminalTask built without one defaults to
    /// 3600 seconds.
    /// </summary>
    Task<TerminalTask> CreateTaskAsync(string method, object? payload = null, int relativeExpiration = 60);
    
    Task<TerminalTask> GetTaskAsync(Guid taskId);
}
