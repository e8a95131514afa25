/*
 * Forwards diagnostic events to delegates supplied by the host, and does nothing while no sink is
 * set. Event and Warning pass the level "info" or "warning" first, while Exception hands the
 * exception object to a separate sink with no level.
 */
using System.Text.Json;

namespace SolvoVex.Client.Core;

public static class CoreDiagnostics
{
    public static Action<string, string, string, (string Key, object? Value)[]>? Sink { get; set; }
    public static Action<string, string, Exception, (string Key, object? Value)[]>? ExceptionSink { get; set; }

    public static void Event(string component, string name, params (string Key, object? Value)[] fields) =>
        Sink?.Invoke("info", component, name, fields);

    public static void Warning(string component, string name, params (string Key, object? Value)[] fields) =>
        Sink?.Invoke("warning", component, name, fields);

    public static void Exception(
        string component,
        string name,
        Exception exception,
        params (string Key, object? Value)[] fields) =>
        ExceptionSink?.Invoke(component, name, exception, fields);
}
