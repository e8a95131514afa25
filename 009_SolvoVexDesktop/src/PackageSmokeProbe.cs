using System.Runtime.InteropServices.ComTypes;
using SolvoVex.Branding;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Desktop.Wpf;
using SolvoVex.Localization;
using SolvoVex.Video.Contracts;
using Vortice.Direct3D11;

[assembly: System.Runtime.Versioning.SupportedOSPlatform("windows")]

namespace SolvoVex.Desktop;

/// <summary>
/// Package self-test. It exits 0 with an OK marker, 1 with a FAILED marker, or 64 on wrong usage
/// without writing anything.
/// </summary>
internal static class PackageSmokeProbe
{
    /// <summary>The switch: "--package-smoke-test MARKER" runs Run([MARKER]) and exits with its code.</summary>
    internal const string Argument = "--package-smoke-test";

    public static int Run(string[] arguments)
    {
        if (arguments.Length != 1)
        {
            // With no single output path there is nowhere to write a marker.
            return 64;
        }
        try
        {
            var output = Path.GetFullPath(arguments[0]);
            if (ProductIcon.Shared.Width != 32)
            {
                throw new InvalidDataException("Link2View-Icon fehlt oder ist ungueltig.");
            }
            // Round-trips an idle packet (no regions, only the pointer) through the JRS4 codec.
            if (!ScreenPacket.TryDecode(new ScreenPacket(
                    Sequence: 1,
                    CapturedUnixMilliseconds: 1,
                    Kind: ScreenPacketKind.Cursor,
                    DesktopWidth: 800,
                    DesktopHeight: 600,
                    Regions: [],
                    CursorX: 10,
                    CursorY: 20,
                    CursorVisible: true).Encode(),
                out _))
            {
                throw new InvalidDataException("JRS4-Selbsttest fehlgeschlagen.");
            }
            var videoGate = NativeVideoRuntimeGate.Evaluate();
            // Quick Support packages must leave the video gate disabled, and all other packages
            // must resolve to built-in JRS5. Either mismatch fails the probe.
            if (QuickSupportRuntime.Enabled ? videoGate.Enabled : !videoGate.UsesBuiltInJrs5)
            {
                throw new InvalidDataException("Unexpected default video policy in package.");
            }
            if (!QuickSupportRuntime.Enabled)
            {
                var session = WindowsVideoViewerFactory.TryCreateProductAsync(
                        videoGate,
                        parameterSets: null,
                        new VideoDimensions(16, 16),
                        static (_, _) => ValueTask.CompletedTask,
                        CancellationToken.None)
                    .AsTask().GetAwaiter().GetResult()
                    ?? throw new InvalidDataException("Bundled JRS5 decoder unavailable.");
                // Creating the session is enough to prove the bundled decoder loads. It is
                // disposed at once.
                session.DisposeAsync().AsTask().GetAwaiter().GetResult();
            }
            // Touching the type forces the Vortice Direct3D11 assembly to load, so a missing
            // assembly fails here.
            _ = typeof(ID3D11Device).Assembly.FullName;
            DesktopApplication.EnsureResources();
            var dialog = new InputDialog("Link2View", "WPF package verification", "OK", [], () => { }, true, null, null, null);
            var root = (System.Windows.FrameworkElement)dialog.Content!;
            // The dialog is laid out and rendered offscreen at 500x400 to exercise the WPF
            // resources without showing a window.
            root.Measure(new System.Windows.Size(500, 400));
            root.Arrange(new System.Windows.Rect(0, 0, 500, 400));
            root.UpdateLayout();
            var bitmap = new System.Windows.Media.Imaging.RenderTargetBitmap(500, 400, 96, 96,
                System.Windows.Media.PixelFormats.Pbgra32);
            bitmap.Render(root);
            if (bitmap.PixelWidth != 500)
            {
                throw new InvalidDataException("WPF-Paketprüfung fehlgeschlagen.");
            }
            dialog.Close();
            var version = typeof(Program).Assembly.GetName().Version?.ToString() ?? "unknown";
            if (QuickSupportRuntime.Enabled)
            {
                System.Windows.UIElement view = new QuickSupportView();
                view.Measure(new System.Windows.Size(530, 450));
                // With no arguments, the startup options must fall back to the built-in default
                // broker URL.
                if (view.DesiredSize.Width <= 0
                    || StartupOptions.Parse([]).BrokerUrl != QuickSupportRuntime.DefaultBrokerUrl)
                {
                    throw new InvalidDataException("Quick Support package initialization failed.");
                }
            }
            File.WriteAllText(output,
                $"SOLVOVEX_CLIENT_PACKAGE_OK version={version} ui=wpf quick_support={QuickSupportRuntime.Enabled}{Environment.NewLine}");
            return 0;
        }
        catch (Exception exception)
        {
            // A marker that cannot be written is ignored. The exit code still reports the failure.
            try
            {
                File.WriteAllText(Path.GetFullPath(arguments[0]),
                    $"SOLVOVEX_CLIENT_PACKAGE_FAILED {exception.GetBaseException().Message}{Environment.NewLine}");
            }
            catch
            {
                // Ignore.
            }
            return 1;
        }
    }
}

/// <summary>
/// Read-only COM stream over one entry of a remote clipboard offer, pulling bytes through the
/// owning session. Each instance keeps its own position.
/// </summary>
[System.Runtime.InteropServices.ComVisible(true)]
[System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.None)]
internal sealed class ClipboardReadStream : IStream
{
    private readonly ClipboardFileSession owner;
    private readonly ClipboardFileOffer offer;
    private readonly int index;
    private long position;

    public ClipboardReadStream(ClipboardFileSession session, ClipboardFileOffer offer, int index)
    {
        owner = session;
        this.offer = offer;
        this.index = index;
    }

    public void Read(byte[] buffer, int count, nint read)
    {
        if (count < 0 || count > buffer.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(count));
        }
        // Zero is reported up front so a caller still sees zero bytes if a chunk read throws.
        if (read != nint.Zero)
        {
            System.Runtime.InteropServices.Marshal.WriteInt32(read, 0);
        }
        var total = 0;
        while (total < count && position < offer.Entries[index].Length)
        {
            // Each request is capped at 64 KiB and at the bytes left in the entry, so the int cast
            // cannot overflow. For example, 100 KiB left and count 200 KiB gives 64 KiB.
            var requested = (int)Math.Min(Math.Min(count - total, 64 * 1024),
                offer.Entries[index].Length - position);
            var chunk = owner.ReadBufferedAsync(offer, index, position, requested).GetAwaiter().GetResult();
            chunk.CopyTo(buffer, total);
            total += chunk.Length;
            position += chunk.Length;
        }
        // The offer is checked after reading, so bytes from an offer that was replaced while
        // reading are not reported as a successful read.
        if (owner.RemoteOffer?.Id != offer.Id)
        {
            throw new IOException("Clipboard offer expired.");
        }
        if (read != nint.Zero)
        {
            System.Runtime.InteropServices.Marshal.WriteInt32(read, total);
        }
    }

    public void Seek(long offset, int origin, nint position)
    {
        var start = origin switch
        {
            0 => 0L,
            1 => this.position,
            2 => offer.Entries[index].Length,
            _ => throw new ArgumentOutOfRangeException(nameof(origin))
        };
        // Overflow throws OverflowException instead of wrapping to a bogus position.
        var value = checked(start + offset);
        // The position may equal the entry length (end of stream) but never go past it or below
        // zero.
        if (value < 0 || value > offer.Entries[index].Length)
        {
            throw new IOException("Invalid stream position.");
        }
        this.position = value;
        if (position != nint.Zero)
        {
            System.Runtime.InteropServices.Marshal.WriteInt64(position, value);
        }
    }

    public void Stat(out STATSTG stat, int flags)
    {
        stat = new STATSTG
        {
            type = 2,
            cbSize = offer.Entries[index].Length,
            grfMode = 0,
            pwcsName = (flags & 1) == 0
                ? offer.Entries[index].Name
                : null
        };
    }

    public void Clone(out IStream stream)
    {
        // The clone shares the session and offer but moves its position independently.
        stream = new ClipboardReadStream(owner, offer, index) { position = position };
    }

    public void CopyTo(IStream target, long count, nint read, nint written)
    {
        long copied = 0;
        var buffer = new byte[64 * 1024];
        var countPointer = System.Runtime.InteropServices.Marshal.AllocCoTaskMem(sizeof(int));
        try
        {
            // This stops at the requested count or at the end of the entry, whichever comes first.
            while (copied < count && position < offer.Entries[index].Length)
            {
                Read(buffer, (int)Math.Min(buffer.Length, count - copied), countPointer);
                var actual = System.Runtime.InteropServices.Marshal.ReadInt32(countPointer);
                // The same pointer receives the read count and then the write count. A short write
                // is rejected, so read and written always report the same total.
                target.Write(buffer, actual, countPointer);
                if (System.Runtime.InteropServices.Marshal.ReadInt32(countPointer) != actual)
                {
                    throw new IOException("Incomplete clipboard write.");
                }
                copied += actual;
            }
            if (read != nint.Zero)
            {
                System.Runtime.InteropServices.Marshal.WriteInt64(read, copied);
            }
            if (written != nint.Zero)
            {
                System.Runtime.InteropServices.Marshal.WriteInt64(written, copied);
            }
        }
        finally
        {
            System.Runtime.InteropServices.Marshal.FreeCoTaskMem(countPointer);
        }
    }

    /// <summary>
    /// Clipboard file streams are read-only.
    /// </summary>
    public void Write(byte[] buffer, int count, nint written)
    {
        throw new UnauthorizedAccessException();
    }
    public void SetSize(long size)
    {
        throw new UnauthorizedAccessException();
    }
    /// <summary>
    /// There are never pending writes, so committing has nothing to do.
    /// </summary>
    public void Commit(int flags)
    {
    }
    public void Revert()
    {
        throw new NotSupportedException();
    }
    public void LockRegion(long offset, long count, int type)
    {
        throw new NotSupportedException();
    }
    public void UnlockRegion(long offset, long count, int type)
    {
        throw new NotSupportedException();
    }
}

internal readonly partial record struct NativeVideoRuntimeGate
{
    public static NativeVideoRuntimeGate Evaluate()
    {
        // Quick Support overrides everything, including the evaluation environment variable.
        if (QuickSupportRuntime.Enabled)
        {
            return new NativeVideoRuntimeGate(false, false, BuiltInBackendId);
        }
        // Only the exact, case-sensitive value "jrs5" selects the evaluation backend. Any other
        // value falls through to the runtime mode.
        if (string.Equals(
                Environment.GetEnvironmentVariable(EvaluationEnvironmentVariable),
                "jrs5",
                StringComparison.Ordinal))
        {
            return new NativeVideoRuntimeGate(true, true, EvaluationBackendId);
        }
        if (VideoEvaluationRuntime.Current == VideoEvaluationMode.Jrs4)
        {
            return new NativeVideoRuntimeGate(false, false, BuiltInBackendId);
        }

        return new NativeVideoRuntimeGate(true, true, BuiltInBackendId);
    }
}

internal sealed record PersistentDeviceIdentityMetadata(
    string KeyName,
    string Provider,
    string PublicKeySpki,
    string PublicKeyFingerprint,
    string? ProtectedPrivateKeyFile = null,
    int Version = 1)
{
    /// <summary>
    /// True only for the platform (TPM) crypto provider.
    /// </summary>
    internal bool HardwareBacked
        => Provider == System.Security.Cryptography.CngProvider.MicrosoftPlatformCryptoProvider.Provider;
}

/// <summary>
/// Creates, opens and deletes persisted 3072-bit RSA device keys in one CNG provider.
/// </summary>
internal class WindowsDeviceKeys(
    System.Security.Cryptography.CngProvider provider) : IHardwareDeviceKeys
{
    public System.Security.Cryptography.RSA Create(string name)
    {
        var parameters = new System.Security.Cryptography.CngKeyCreationParameters
        {
            Provider = provider,
            ExportPolicy = System.Security.Cryptography.CngExportPolicies.None,
            KeyCreationOptions = System.Security.Cryptography.CngKeyCreationOptions.None,
            KeyUsage = System.Security.Cryptography.CngKeyUsages.Decryption
                | System.Security.Cryptography.CngKeyUsages.Signing
        };
        // The CNG "Length" property takes the key size in bits as a 4-byte integer.
        parameters.Parameters.Add(new System.Security.Cryptography.CngProperty(
            "Length", BitConverter.GetBytes(3072),
            System.Security.Cryptography.CngPropertyOptions.None));
        using var key = System.Security.Cryptography.CngKey.Create(
            System.Security.Cryptography.CngAlgorithm.Rsa, name, parameters);
        // A key that fails validation is deleted so no unusable persisted key is left behind.
        try { return Validate(key); }
        catch { key.Delete(); throw; }
    }
    public System.Security.Cryptography.RSA Open(string name)
    {
        // Silent open fails rather than showing a provider prompt.
        using var key = System.Security.Cryptography.CngKey.Open(name, provider,
            System.Security.Cryptography.CngKeyOpenOptions.Silent);
        return Validate(key);
    }
    private System.Security.Cryptography.RSA Validate(
        System.Security.Cryptography.CngKey key)
    {
        // Both created and opened keys must match the provider, be non-exportable and be 3072
        // bits. This rejects keys stored under the same name with other settings.
        if (key.Provider != provider
            || key.ExportPolicy != System.Security.Cryptography.CngExportPolicies.None
            || key.KeySize != 3072)
        {
            throw new System.Security.Cryptography.CryptographicException(
                UiLanguage.Text("identity.tpmRequired"));
        }
        return new System.Security.Cryptography.RSACng(key);
    }
    public void Delete(string name)
    {
        using var key = System.Security.Cryptography.CngKey.Open(name, provider,
            System.Security.Cryptography.CngKeyOpenOptions.Silent);
        key.Delete();
    }
}
/// <summary>
/// The TPM-backed store uses the platform crypto provider.
/// </summary>
internal sealed class TpmDeviceKeys()
    : WindowsDeviceKeys(System.Security.Cryptography.CngProvider.MicrosoftPlatformCryptoProvider);
internal sealed class SoftwareDeviceKeys()
    : WindowsDeviceKeys(System.Security.Cryptography.CngProvider.MicrosoftSoftwareKeyStorageProvider);
