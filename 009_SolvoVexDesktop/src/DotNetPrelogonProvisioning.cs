/*
 * Runs both ends of a named-pipe exchange between an elevated desktop client and a system service
 * holding prelogon delegation state. ServeAsync takes one connection at a time, checks the caller
 * through Caller and rechecks it after each wait, then serves a takeover or disable command or a
 * two-round prepare/commit. In prepare/commit, the service makes a fresh delegate key and sends
 * its public key with a ticket, the client returns a certificate signed by its root identity key,
 * and the service enrolls it with the broker before saving state.
 */
using System.Security.Cryptography;
using System.Security.Principal;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using Microsoft.Win32.SafeHandles;
using System.IO.Pipes;

namespace SolvoVex.Desktop;

internal static class DotNetPrelogonProvisioning
{
    /// <summary>
    /// True only when locator, root SPKI, authority and verifier all match with ==; generation,
    /// ticket and certificate are not compared.
    /// </summary>
    internal static bool Same(DotNetPrelogonState state, DotNetPrelogonMessage request) =>
        state.Locator == request.Locator && state.RootSpki == request.RootSpki &&
        state.Authority == request.Authority && state.Verifier == request.Verifier;
    /// <summary>
    /// The pipe's caller (its process, which the caller disposes, and session), permitted and its
    /// pipe authenticated. Client() is re-run after every wait on the pipe because the client can
    /// exit in between; the creation time captured here ties each check to one process instance,
    /// not just the pid.
    /// </summary>
    internal static (SafeProcessHandle Process, uint Session, Func<bool> Client) Caller(NamedPipeServerStream pipe,
        DotNetDesktopBridgeImage image, DotNetDesktopBridgeTrust trust)
    {
        var pid = DotNetDesktopBridgeWindows.ClientPid(pipe);
        var process = DotNetDesktopBridgeWindows.Process(pid);
        try
        {
            var session = DotNetDesktopBridgeWindows.Session(process);
            var created = DotNetDesktopBridgeWindows.Created(process);
            bool Client() => DotNetDesktopBridgeWindows.UserPermitted(process, pid, created, image.Path, trust.OwnerSid, session);
            DotNetDesktopBridgeWindows.Require(Client());
            DotNetDesktopBridgeWindows.AuthenticatePipe(pipe, process, trust.OwnerSid);
            return (process, session, Client);
        }
        catch { process.Dispose(); throw; }
    }
    /// <summary>
    /// While an operation quiesces the service, the bridge policy is in maintenance: open bridges
    /// end and none is admitted until the operation is done.
    /// </summary>
    internal static async Task ServeAsync(DotNetDesktopBridgeTrust trust, DotNetPrelogonCoordinator host,
        DotNetDesktopBridgePolicy bridges, CancellationToken ct)
    {
        DotNetDesktopBridgeWindows.EnsureSystem();
        using var image = new DotNetDesktopBridgeImage(trust.Authorize);
        // One pipe instance serves every connection in turn, so it must be disconnected after each
        // exchange before the next wait can accept a client.
        using var pipe = DotNetDesktopBridgeWindows.Pipe(DotNetPrelogonProtocol.PipeName, trust.OwnerSid);
        var store = new DotNetPrelogonStore(trust.Image, trust.OwnerSid);
        while (!ct.IsCancellationRequested)
        {
            await pipe.WaitForConnectionAsync(ct).ConfigureAwait(false);
            // Set only through the Maintenance calls below, so the finally lifts maintenance only
            // when this connection turned it on.
            var quiescing = false;
            try
            {
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // One 30-second budget covers the whole exchange, including quiescing and both
                // broker calls.
                timeout.CancelAfter(TimeSpan.FromSeconds(30));
                var (process, _, Client) = Caller(pipe, image, trust);
                using var handle = process;
                var request = await DotNetPrelogonProtocol.Read(pipe, timeout.Token).ConfigureAwait(false);
                // The client may have exited while the request was being read, so it is checked
                // again before anything is acted on.
                DotNetDesktopBridgeWindows.Require(Client());
                if (request.Operation is "takeover" or "disable")
                {
                    // Disable first invalidates the disk record; inbound listeners and
                    // outbound registrations must then be quiesced before success.
                    if (request.Operation == "disable")
                    {
                        // With no stored state nothing is written; otherwise the record is saved
                        // disabled with its revision raised by one, such as 4 to 5.
                        if (store.Load() is { } current)
                            store.Save(current with { Enabled = false, Revision = checked(current.Revision + 1) });
                    }
                    bridges.Maintenance(quiescing = true);
                    await host.QuiesceAsync(timeout.Token).ConfigureAwait(false);
                    DotNetDesktopBridgeWindows.Require(Client());
                    await DotNetPrelogonProtocol.Write(pipe, new("ok"), timeout.Token).ConfigureAwait(false);
                }
                else
                {
                    DotNetDesktopBridgeWindows.Require(
                        request.Operation == "prepare" && request.Locator is not null && request.RootSpki is not null &&
                        request.Authority is not null && request.Verifier is not null);
                    bridges.Maintenance(quiescing = true);
                    await host.QuiesceAsync(timeout.Token).ConfigureAwait(false);
                    var previous = store.Load();
                    // With reuse false, each prepare makes a new key name, raises the generation
                    // (none stored gives 1, 3 gives 4) and sends no certificate.
                    var reuse = false;
                    var name = reuse ? previous!.KeyName : DotNetPrelogonState.KeyPrefix + Guid.NewGuid().ToString("N");
                    var generation = reuse ? previous!.Generation : checked((previous?.Generation ?? 0) + 1);
                    var issued = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
                    var committed = false;
                    using var key = DotNetPrelogonStore.OpenKey(name, !reuse);
                    try
                    {
                        // The ticket ties the later commit to this prepare on this connection and
                        // is compared in fixed time.
                        var ticket = SecretValue.CreateToken(24);
                        var spki = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
                        await DotNetPrelogonProtocol.Write(pipe, new(
                            "prepared",
                            Ticket: ticket,
                            DelegateSpki: spki,
                            Generation: generation,
                            Issued: issued,
                            Certificate: reuse ? previous!.Certificate : null), timeout.Token).ConfigureAwait(false);
                        var commit = await DotNetPrelogonProtocol.Read(pipe, timeout.Token).ConfigureAwait(false);
                        DotNetDesktopBridgeWindows.Require(Client());
                        // A missing ticket is compared as an empty string rather than throwing,
                        // and a commit without a certificate is refused.
                        DotNetDesktopBridgeWindows.Require(
                            commit.Operation == "commit" && SecretValue.FixedTimeEquals(commit.Ticket ?? "", ticket) &&
                            commit.Certificate is not null);
                        var certificate = commit.Certificate!;
                        // The new state combines the request's fields, the fresh key name and
                        // generation, and the previous revision plus one (1 when nothing was
                        // stored).
                        var next = new DotNetPrelogonState(
                            1,
                            trust.OwnerSid,
                            request.Locator,
                            request.RootSpki,
                            request.Authority,
                            name,
                            generation,
                            checked((previous?.Revision ?? 0) + 1),
                            Enabled: true,
                            request.Verifier,
                            certificate);
                        // Validated against the owner SID and the current time before any broker
                        // call, so an unusable certificate never reaches the broker.
                        next.Validate(trust.OwnerSid, DateTimeOffset.UtcNow);
                        // The certificate must bind the delegate key generated above; in the reuse
                        // branch it must also equal the stored certificate.
                        DotNetDesktopBridgeWindows.Require(
                            certificate.Payload.DelegatePublicKeySpki == spki && (!reuse || certificate == previous!.Certificate));
                        using var broker = new BrokerApiClient(next.Authority, false);
                        // The challenge is scoped to this locator, the registration purpose and
                        // the new generation, and the proof is signed with the new delegate key
                        // over its id and nonce.
                        var challengeResponse = await broker.CreateServiceDelegationChallengeAsync(
                            next.Locator,
                            (int)HostServiceDelegationPurpose.Registration,
                            generation,
                            timeout.Token).ConfigureAwait(false);
                        var proof = HostServiceDelegationCrypto.SignChallenge(
                            key,
                            certificate,
                            challengeResponse.ChallengeId,
                            challengeResponse.ChallengeNonce,
                            HostServiceDelegationPurpose.Registration);
                        // Publish the verifier only after the broker accepted
                        // the leaf. A broker or network failure leaves the old
                        // secret/revision intact.
                        await broker.EnrollServiceDelegationAsync(
                            new HostServiceLeaseRegistration(certificate, proof),
                            timeout.Token).ConfigureAwait(false);
                        DotNetDesktopBridgeWindows.Require(Client());
                        store.Save(next);
                        // Set only after Save returns, so a failing Save still deletes the new
                        // key; a failure sending the ok reply keeps the saved state and removes
                        // the old key.
                        committed = true;
                        await DotNetPrelogonProtocol.Write(pipe, new("ok"), timeout.Token).ConfigureAwait(false);
                    }
                    finally
                    {
                        // Any failure before commit deletes the freshly created key, leaving the
                        // stored state and its key as they were.
                        if (!committed && !reuse) DotNetPrelogonStore.DeleteKey(name);
                        if (committed && previous is not null && previous.KeyName != name)
                        {
                            // A stale CNG handle may briefly pin an obsolete key;
                            // the committed revision is authoritative.
                            try { DotNetPrelogonStore.DeleteKey(previous.KeyName); }
                            catch (System.Security.Cryptography.CryptographicException) { }
                        }
                    }
                }
                // Both branches end by requiring the client's received acknowledgement and a final
                // caller check, so the client has seen ok before the connection is released.
                DotNetDesktopBridgeWindows.Require(
                    (await DotNetPrelogonProtocol.Read(pipe, timeout.Token).ConfigureAwait(false)).Operation == "received" &&
                    Client());
            }
            catch (Exception ex) when (!ct.IsCancellationRequested)
            {
                DotNetDesktopBridgeDiagnostics.Failure(80, ex);
            }
            finally
            {
                if (quiescing) bridges.Maintenance(false);
                if (pipe.IsConnected) pipe.Disconnect();
            }
        }
    }
}

internal static class DotNetPrelogonClient
{
    /// <summary>
    /// False when not elevated, UI access is off or quick-support mode is on; otherwise true only
    /// if the trust record loads, with the four listed exception types mapped to false.
    /// </summary>
    internal static bool Installed()
    {
        if (!HostElevation.IsElevated || !PortableUiAccessBootstrap.IsUiAccessEnabled ||
            QuickSupportRuntime.Enabled)
            return false;
        try { DotNetDesktopBridgeTrust.Load(); return true; }
        catch (Exception ex) when (
            ex is IOException or UnauthorizedAccessException or CryptographicException or InvalidOperationException)
        {
            return false;
        }
    }
    internal static async Task<NamedPipeClientStream> Connect(CancellationToken ct, string name = DotNetPrelogonProtocol.PipeName)
    {
        // The service process is checked, with its pid and creation time, before connecting so the
        // same instance can be confirmed afterwards.
        var image = DotNetDesktopBridgeWindows.Image;
        DotNetDesktopBridgeWindows.Require(SecureAttentionService.ProtectedImage(image));
        var pid = DotNetDesktopBridgeWindows.ServicePid();
        using var process = DotNetDesktopBridgeWindows.Process(pid);
        var created = DotNetDesktopBridgeWindows.Created(process);
        DotNetDesktopBridgeWindows.Require(
            DotNetDesktopBridgeWindows.SystemPermitted(process, pid, created, image));
        var pipe = new NamedPipeClientStream(
            ".",
            name,
            PipeDirection.InOut,
            PipeOptions.Asynchronous,
            TokenImpersonationLevel.Impersonation);
        try
        {
            await pipe.ConnectAsync(ct).ConfigureAwait(false);
            // After connecting, the pipe's server pid must equal the pid checked above, the
            // service pid must be unchanged and that process instance still permitted.
            DotNetDesktopBridgeWindows.Require(
                DotNetDesktopBridgeWindows.ServerPid(pipe) == pid &&
                DotNetDesktopBridgeWindows.ServicePid() == pid &&
                DotNetDesktopBridgeWindows.SystemPermitted(process, pid, created, image));
            return pipe;
        }
        catch { pipe.Dispose(); throw; }
    }
    internal static async Task CommandAsync(string operation, CancellationToken ct)
    {
        // Only the two commands the service answers with a bare ok are accepted; prepare goes
        // through ProvisionAsync.
        if (operation is not ("takeover" or "disable"))
            throw new ArgumentException();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        deadline.CancelAfter(TimeSpan.FromSeconds(10));
        await using var pipe = await Connect(deadline.Token).ConfigureAwait(false);
        await DotNetPrelogonProtocol.Write(pipe, new(operation), deadline.Token).ConfigureAwait(false);
        DotNetDesktopBridgeWindows.Require((await DotNetPrelogonProtocol.Read(pipe, deadline.Token).ConfigureAwait(false)).Operation == "ok");
        await DotNetPrelogonProtocol.Write(pipe, new("received"), deadline.Token).ConfigureAwait(false);
    }
    internal static async Task<HostServiceDelegationCertificate> ProvisionAsync(
        UnattendedAccessProfile profile,
        PersistentDeviceIdentityMetadata identity,
        PersistentDeviceIdentityStore keys,
        string authority,
        CancellationToken ct)
    {
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(ct);
        // The client's 25 seconds include connecting; the service applies its own 30-second limit
        // from when it accepts the connection.
        deadline.CancelAfter(TimeSpan.FromSeconds(25));
        await using var pipe = await Connect(deadline.Token).ConfigureAwait(false);
        var request = new DotNetPrelogonMessage(
            "prepare",
            profile.FixedHostLocator,
            identity.PublicKeySpki,
            authority,
            profile.PasswordVerifier);
        await DotNetPrelogonProtocol.Write(pipe, request, deadline.Token).ConfigureAwait(false);
        var prepared = await DotNetPrelogonProtocol.Read(pipe, deadline.Token).ConfigureAwait(false);
        DotNetDesktopBridgeWindows.Require(
            prepared.Operation == "prepared" && prepared.Generation > 0 &&
            prepared.DelegateSpki is not null && prepared.Ticket is not null);
        using var root = keys.OpenPrivateKey(identity);
        // A certificate returned by the service is used as is; otherwise one is issued with the
        // root key for the delegate key, generation and Issued value the service sent.
        var certificate = prepared.Certificate ?? HostServiceDelegationCrypto.Issue(root, new(
            1,
            profile.FixedHostLocator,
            identity.PublicKeyFingerprint,
            prepared.DelegateSpki!,
            HostServiceDelegationCrypto.PublicKeyFingerprint(prepared.DelegateSpki!),
            authority,
            prepared.Generation,
            prepared.Issued,
            prepared.Issued,
            0,
            HostServiceDelegationCrypto.AllowedCapabilities));
        // Either way the certificate is verified against the root SPKI, locator, authority,
        // generation and current time, and must name the service's delegate key, before the commit
        // is sent.
        DotNetDesktopBridgeWindows.Require(
            HostServiceDelegationCrypto.VerifyCertificate(
                certificate,
                identity.PublicKeySpki,
                profile.FixedHostLocator,
                authority,
                prepared.Generation,
                DateTimeOffset.UtcNow) &&
            certificate.Payload.DelegatePublicKeySpki == prepared.DelegateSpki);
        await DotNetPrelogonProtocol.Write(pipe, new(
            "commit", Ticket: prepared.Ticket, Certificate: certificate), deadline.Token).ConfigureAwait(false);
        DotNetDesktopBridgeWindows.Require((await DotNetPrelogonProtocol.Read(pipe, deadline.Token).ConfigureAwait(false)).Operation == "ok");
        await DotNetPrelogonProtocol.Write(pipe, new("received"), deadline.Token).ConfigureAwait(false);
        // Returned only after the service replied ok, which it sends only after broker enrollment
        // and saving state.
        return certificate;
    }
}
