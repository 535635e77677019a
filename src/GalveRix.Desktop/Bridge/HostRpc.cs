/*
 * Parses frontend JSON, logs "log" messages and non-JSON text, and dispatches "call" messages by
 * name to public instance methods declared on HostBridge through reflection. Arguments are
 * deserialized to each parameter's type and Task results are awaited. The result or failure
 * message becomes a reply carrying the request id, and null means nothing to send.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace GalveRix.Desktop.Bridge;

/// <summary>Routes frontend JSON requests to C#-owned host methods.</summary>
public sealed class HostRpc
{
    private readonly HostBridge _target;
    private readonly ILogger<HostRpc> _logger;
    /// <summary>
    /// Keyed by exact method name, so each public method on HostBridge needs a unique name; an
    /// overload makes ToDictionary throw.
    /// </summary>
    private static readonly Dictionary<string, System.Reflection.MethodInfo> Methods = typeof(HostBridge)
        .GetMethods(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.DeclaredOnly)
        .ToDictionary(m => m.Name, StringComparer.Ordinal);
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive matching, and HostEvents
    /// reuses these options.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public HostRpc(HostBridge target, ILogger<HostRpc> logger)
    {
        _target = target;
        _logger = logger;
    }

    public async Task<string?> HandleAsync(string raw)
    {
        Message message;
        try { message = JsonSerializer.Deserialize<Message>(raw, Json)!; }
        catch (JsonException) {
            _logger.LogInformation("Frontend: {Message}", raw);
            return null;
        }
        // The JSON literal null deserializes to a null message.
        if (message is null) return null;
        if (message.Type == "log") { _logger.LogInformation("Frontend: {Message}", message.Text); return null; }
        if (message.Type != "call" || message.Method is null) return null;
        try { return Reply(message.Id, true, await InvokeAsync(message.Method, message.Args ?? [])); }
        catch (Exception exception) {
            // Unwraps the TargetInvocationException thrown by Invoke so the reply carries the host
            // method's own exception message.
            var failure = exception is System.Reflection.TargetInvocationException { InnerException: { } inner } ? inner : exception;
            _logger.LogError(failure, "Host call {Method} failed", message.Method);
            return Reply(message.Id, false, failure.Message);
        }
    }

    private async Task<object?> InvokeAsync(string name, JsonElement[] args)
    {
        if (!Methods.TryGetValue(name, out var method))
            throw new MissingMethodException(nameof(HostBridge), name);
        var parameters = method.GetParameters();
        var values = new object?[parameters.Length];
        for (var i = 0; i < parameters.Length; i++)
            values[i] = i < args.Length ? JsonSerializer.Deserialize(args[i], parameters[i].ParameterType, Json) : parameters[i].DefaultValue;
        var result = method.Invoke(_target, values);
        if (result is not Task task) return result;
        await task;
        var returnType = method.ReturnType;
        // Task<T> results are read through Result after awaiting, and a plain Task replies with
        // null.
        return returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>)
            ? returnType.GetProperty(nameof(Task<object?>.Result))!.GetValue(task) : null;
    }
    private static string Reply(int id, bool ok, object? value) =>
        JsonSerializer.Serialize(new { type = "reply", id, ok, value }, Json);
    private sealed record Message(string Type, int Id, string? Method, JsonElement[]? Args, string? Text);
}
