/*
 * Appends single-line, UTC-timestamped records to a size-capped file, rotating it into numbered
 * backups before a write would exceed the limit. One lock serializes each write, rotation
 * included. Failures return false and raise a notice throttled to once a minute.
 */
using System.Text;
using System.Text.Json;

namespace SolvoVex.Common;

internal sealed class RollingDiagnosticLog(string path, long maxBytes=1_048_576, int backups=2, Action? unavailable=null) {
    private readonly object _gate=new();
    private long _lastFailure=long.MinValue;

    internal bool Write(string text) {
        lock(_gate) {
            try {
                // Flattening line breaks keeps each record on one line, and text beyond 16,384
                // characters is cut.
                text=text.Replace('\r',' ').Replace('\n',' ');
                if(text.Length>16_384) text=text[..16_384];
                byte[] bytes=Encoding.UTF8.GetBytes($"{DateTimeOffset.UtcNow:O} {text}{Environment.NewLine}");
                if(bytes.Length>maxBytes) throw new IOException("Diagnostic record exceeds limit.");
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
                if(File.Exists(path)&&new FileInfo(path).Length+bytes.Length>maxBytes) {
                    if(backups==0) File.Delete(path);
                    else for(int i=backups;i>=1;i--) {
                        string src=i==1?path:path+"."+(i-1), dst=path+"."+i;
                        if(File.Exists(src)) File.Move(src,dst,true);
                    }
                }
                using FileStream stream=new(path,FileMode.Append,FileAccess.Write,FileShare.Read);
                stream.Write(bytes);
                return true;
            }
            catch {
                long now=Environment.TickCount64;
                // The first failure always reports, and later ones report only after 60,000 ms
                // since the last report.
                if(_lastFailure==long.MinValue||now-_lastFailure>=60_000) {
                    _lastFailure=now;
                    try { if(unavailable!=null) unavailable(); else Console.Error.WriteLine("SOLVOVEX_DIAGNOSTIC_LOG_UNAVAILABLE"); } catch {}
                }
                return false;
            }
        }
    }

    internal void Exception(string component,string operation,Exception exception) {
        // Only type names and the HRESULT are recorded, not the message or stack trace.
        try { Write(JsonSerializer.Serialize(new {component,operation,correlationId=Guid.NewGuid().ToString("N"),exceptionType=exception.GetType().FullName,hresult=exception.HResult,innerExceptionType=exception.InnerException?.GetType().FullName})); }
        catch {}
    }
}
