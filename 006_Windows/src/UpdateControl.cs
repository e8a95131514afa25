/*
 * Relays one JSON request from standard input to the extension through a call delegate, and writes
 * the JSON response to standard output. ExecuteAsync reads the whole input under a 40 second
 * deadline, bounds its size, decodes it and allows only listed commands before calling the
 * delegate. Any failure becomes a response whose code names the stage reached, an exception
 * category and the HResult, with exit code 2.
 */
using SolvoVex.RdpExtension.Core;
using SolvoVex.RdpExtension.Windows;
using System.Text;
using System.Text.Json;
internal static class UpdateControl
{
    public static Task<int> RunAsync()
    {
        Console.InputEncoding = new UTF8Encoding(false); Console.OutputEncoding = new UTF8Encoding(false);
        return ExecuteAsync(Console.In, Console.Out, ExtensionPipeClient.CallAsync);
    }
    internal static async Task<int> ExecuteAsync(TextReader input, TextWriter output, Func<ExtensionRequest,CancellationToken,Task<ExtensionResponse>> call)
    {
        using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(40));
        var stage = "ReadRequest";
        try
        {
            var json = new StringBuilder(); var buffer = new char[1024];
            for (int read; (read = await input.ReadAsync(buffer.AsMemory(), deadline.Token)) != 0;)
            {
                // The char count is only a first bound while reading. After the loop the UTF-8
                // byte count is checked, since one char can take up to three bytes.
                if (json.Length + read > ExtensionProtocol.MaximumMessageBytes) throw new InvalidDataException();
                json.Append(buffer, 0, read);
            }
            if (Encoding.UTF8.GetByteCount(json.ToString()) > ExtensionProtocol.MaximumMessageBytes) throw new InvalidDataException();
            stage = "DecodeRequest";
            var rawRequest = json.ToString();
            // Strips a leading byte order mark so the JSON parser does not reject it.
            if (rawRequest.Length > 0 && rawRequest[0] == '\uFEFF') rawRequest = rawRequest[1..];
            var request = JsonSerializer.Deserialize<ExtensionRequest>(rawRequest, ExtensionProtocol.Json) ?? throw new InvalidDataException();
            stage = "ValidateRequest";
            if (request.Command is not ("Status" or "Configuration" or "PrepareForUpdate" or "ResumeAfterUpdate" or "Pause" or "Configure" or "ReconcileAfterUpdate")) throw new InvalidDataException();
            stage = "PipeCall";
            var response = await call(request, deadline.Token);
            stage = "WriteResponse";
            await output.WriteAsync(JsonSerializer.Serialize(response, ExtensionProtocol.Json)); return 0;
        }
        catch (Exception exception)
        {
            // The arms are tested in order and the first match wins, so an expired deadline lands
            // in Cancelled.
            var category = exception switch { JsonException => "Json", InvalidDataException => "InvalidData", UnauthorizedAccessException => "AccessDenied", OperationCanceledException => "Cancelled", IOException => "IO", _ => "Unexpected" };
            // Because the stage is updated before each step, an unknown command yields
            // UpdateControlFailed:ValidateRequest:InvalidData followed by the HResult as eight hex
            // digits.
            var code = $"UpdateControlFailed:{stage}:{category}:0x{exception.HResult:X8}";
            await output.WriteAsync(JsonSerializer.Serialize(new ExtensionResponse(ExtensionProtocol.Version, code), ExtensionProtocol.Json)); return 2;
        }
    }
}
