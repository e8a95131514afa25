/*
 * Turns cancellations during an enrollment stage into one exception type with a stage-specific
 * code. Because it derives from OperationCanceledException, existing cancellation handlers still
 * catch it.
 */
namespace SolvoVex.RdpExtension.Manager;

internal sealed class EnrollmentInterruptedException : OperationCanceledException
{
    internal string Code { get; }

    internal EnrollmentInterruptedException(
        EnrollmentStage stage,
        Exception error,
        CancellationToken caller)
        : base("Enrollment interrupted.")
    {
        // The caller's own cancellation takes priority. For example, a SignIn failure caused by a
        // TimeoutException nested anywhere in the inner chain yields "EnrollmentSignIn:Timeout".
        var reason = caller.IsCancellationRequested
            ? "Cancelled"
            : error is RdpExtension.Windows.ExtensionPipeTimeoutException || HasTimeout(error)
                ? "Timeout"
                : "Interrupted";
        Code = "Enrollment" + stage + ":" + reason;
    }

    private static bool HasTimeout(Exception error)
    {
        for (var item = error; item is not null; item = item.InnerException)
            if (item is TimeoutException)
                return true;
        return false;
    }

    /// <summary>
    /// Only cancellations are wrapped, and other exceptions pass through unchanged. An
    /// already-wrapped exception is rethrown as-is, so nested calls keep the innermost stage.
    /// </summary>
    internal static async Task<T> Run<T>(
        EnrollmentStage stage,
        Func<CancellationToken, Task<T>> work,
        CancellationToken ct)
    {
        try
        {
            ct.ThrowIfCancellationRequested();
            return await work(ct);
        }
        catch (EnrollmentInterruptedException)
        {
            throw;
        }
        catch (OperationCanceledException error)
        {
            throw new EnrollmentInterruptedException(stage, error, ct);
        }
    }
}
