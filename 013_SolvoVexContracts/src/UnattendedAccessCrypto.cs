/*
 * Password verifiers, device registration signatures and encrypted unattended-access
 * authentication requests. Passwords are stored as salted PBKDF2-HMAC-SHA256 verifiers and checked
 * in fixed time. An operator validates a broker challenge with TryValidateChallenge.
 * EncryptAuthentication then wraps a fresh AES-256 key with the host's RSA-OAEP-SHA256 key and
 * seals a JSON payload with AES-GCM, using the challenge context as additional data.
 * TryDecryptAuthentication reverses this on the host, rechecks the bound fields and applies a
 * 120-second clock window. Base64 input is size-checked before decoding, and most temporary byte
 * arrays are zeroed in finally blocks.
 */
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace SolvoVex.Contracts;

/// <summary>Versioned cryptographic protocol for one-use unattended authentication.</summary>
public static partial class UnattendedAccessCrypto
{
    /// <summary>Password verifier algorithm identifier.</summary>
    public const string PasswordAlgorithm = "PBKDF2-HMAC-SHA256";

    /// <summary>PBKDF2 cost for new unattended-access passwords.</summary>
    public const int PasswordIterations = 600_000;

    /// <summary>Minimum accepted unattended-access password length.</summary>
    public const int MinimumPasswordLength = 10;

    /// <summary>Maximum accepted unattended-access password length.</summary>
    public const int MaximumPasswordLength = 128;

    /// <summary>Default generated unattended-access password length.</summary>
    public const int DefaultGeneratedPasswordLength = 18;

    /// <summary>Maximum SubjectPublicKeyInfo bytes accepted from a host.</summary>
    public const int MaximumPublicKeyBytes = 1024;

    /// <summary>Maximum RSA-OAEP or AES-GCM part length accepted on the relay.</summary>
    public const int MaximumEnvelopePartBytes = 4096;

    /// <summary>
    /// Character sets for CreateRandomPassword; the look-alikes I, O, l, 0 and 1 are left out.
    /// </summary>
    private const string PasswordUppercaseCharacters = "ABCDEFGHJKLMNPQRSTUVWXYZ";
    private const string PasswordLowercaseCharacters = "abcdefghijkmnopqrstuvwxyz";
    private const string PasswordDigitCharacters = "23456789";
    private const string PasswordSpecialCharacters = "!#$%&*+-=?@_";
    private const string RegistrationContext = "SolvoVex-Persistent-Device-v1";
    private const string AuthenticationContext = "SolvoVex-Unattended-Authentication-v1";

    /// <summary>Creates a salted password verifier suitable for persistent storage.</summary>
    public static UnattendedPasswordVerifier CreatePasswordVerifier(string password)
    {
        ValidatePassword(password);
        // A fresh 32-byte salt on each call means the same password gives a different verifier
        // every time. VerifyPassword later recomputes the 32-byte PBKDF2 output.
        var salt = RandomNumberGenerator.GetBytes(32);
        var verifier = Rfc2898DeriveBytes.Pbkdf2(password, salt, PasswordIterations,
            HashAlgorithmName.SHA256, 32);
        // Only the Base64 strings leave the method; the raw salt and hash arrays are wiped in the
        // finally block.
        try
        {
            return new UnattendedPasswordVerifier(Convert.ToBase64String(salt),
                Convert.ToBase64String(verifier), PasswordIterations, PasswordAlgorithm);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(salt);
            CryptographicOperations.ZeroMemory(verifier);
        }
    }

    /// <summary>Verifies a password in constant time.</summary>
    public static bool VerifyPassword(string password, UnattendedPasswordVerifier verifier)
    {
        // A wrong algorithm name or bad Base64 in the stored verifier reports a mismatch rather
        // than throwing.
        if (!TryDecodeVerifier(verifier, out var salt, out var expected))
        {
            return false;
        }

        byte[]? actual = null;
        try
        {
            // The stored iteration count and stored hash length are used, so verifiers with
            // another cost still check. FixedTimeEquals returns false for unequal lengths.
            actual = Rfc2898DeriveBytes.Pbkdf2(password, salt, verifier.Iterations,
                HashAlgorithmName.SHA256, expected.Length);
            return CryptographicOperations.FixedTimeEquals(expected, actual);
        }
        catch (ArgumentException)
        {
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(salt);
            CryptographicOperations.ZeroMemory(expected);
            if (actual is not null) CryptographicOperations.ZeroMemory(actual);
        }
    }

    /// <summary>Computes an uppercase hexadecimal SHA-256 SubjectPublicKeyInfo fingerprint.</summary>
    public static string PublicKeyFingerprint(string publicKeySpki)
    {
        // Decoding is capped at 1024 bytes. The result is 64 uppercase hex characters, the form
        // compared against HostKeyFingerprint and against pinned root fingerprints.
        var spki = DecodeBase64Bounded(publicKeySpki, MaximumPublicKeyBytes, "public key");
        try
        {
            var hash = SHA256.HashData(spki);
            return Convert.ToHexString(hash);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(spki);
        }
    }

    /// <summary>
    /// Signs the registration transcript with RSA-PSS over SHA-256 and returns Base64.
    /// VerifyDeviceRegistration rebuilds the same transcript, so both sides must pass identical
    /// locator, key, challenge id and nonce strings.
    /// </summary>
    public static string SignDeviceRegistration(RSA privateKey, string locator,
        string publicKeySpki, string challengeId, string challengeNonce)
    {
        var transcript = RegistrationTranscript(locator, publicKeySpki,
            challengeId, challengeNonce);
        try { return Convert.ToBase64String(privateKey.SignData(transcript,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pss)); }
        finally { CryptographicOperations.ZeroMemory(transcript); }
    }
    /// <summary>
    /// Returns false instead of throwing for a malformed field. Decode and transcript errors
    /// surface as ArgumentException or FormatException, and key and signature errors as
    /// CryptographicException.
    /// </summary>
    public static bool VerifyDeviceRegistration(PersistentDeviceLeaseProof proof)
    {
        try
        {
            if (!HostLocator.TryNormalize(proof.HostLocator, out var normalized)) return false;
            var key = DecodeBase64Bounded(proof.PublicKeySpki, MaximumPublicKeyBytes, "public key");
            var signature = DecodeBase64Bounded(proof.Signature, MaximumPublicKeyBytes, "signature");
            var transcript = RegistrationTranscript(proof.HostLocator, proof.PublicKeySpki,
                proof.ChallengeId, proof.ChallengeNonce);
            try
            {
                using var rsa = RSA.Create();
                // consumed must equal the decoded length, so bytes trailing the
                // SubjectPublicKeyInfo are refused. The key size must lie between 2048 and
                // MaximumEnvelopePartBytes (4096) before the PSS signature is checked.
                rsa.ImportSubjectPublicKeyInfo(key, out var consumed);
                return consumed == key.Length && rsa.KeySize is >= 2048 and <= MaximumEnvelopePartBytes &&
                    rsa.VerifyData(transcript, signature, HashAlgorithmName.SHA256,
                        RSASignaturePadding.Pss);
            }
            finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(signature); CryptographicOperations.ZeroMemory(transcript); }
        }
        catch (CryptographicException) { return false; }
        catch (FormatException) { return false; }
        catch (ArgumentException) { return false; }
    }

    /// <summary>
    /// Encrypts a single authentication request to the host's public key.
    /// </summary>
    public static UnattendedAuthenticationEnvelope EncryptAuthentication(
        UnattendedAuthenticationChallengeResponse challenge, string hostLocator,
        RemoteCapability requestedCapabilities, string password,
        DateTimeOffset? now = null, string? operatorKeyCommitment = null,
        bool sessionContinuity = false)
    {
        // A challenge carrying a service delegation is refused here; only the overload taking a
        // root fingerprint and broker authority handles it.
        ArgumentNullException.ThrowIfNull(challenge);
        if (challenge.HasServiceDelegation)
            throw new CryptographicException(
                "Service authentication requires a trusted broker authority and root fingerprint.");
        // All checks run before any key is generated: password length and characters, commitment
        // shape, locator, capability set, and that the advertised fingerprint is the SHA-256 of
        // the advertised key.
        ValidateAuthenticationPassword(password);
        if (!IsOperatorKeyCommitmentValid(operatorKeyCommitment))
            throw new ArgumentException("Invalid operator key commitment.", nameof(operatorKeyCommitment));
        if (!HostLocator.TryNormalize(hostLocator, out var normalizedLocator))
            throw new ArgumentException("A valid host locator is required.", nameof(hostLocator));
        if (!IsSupportedCapabilities(requestedCapabilities))
            throw new ArgumentException("Unsupported capabilities.", nameof(requestedCapabilities));
        if (!SecretValue.FixedTimeEquals(PublicKeyFingerprint(challenge.HostPublicKeySpki),
            challenge.HostKeyFingerprint))
            throw new CryptographicException("The host public-key fingerprint is invalid.");

        var publicKeyBytes = DecodeBase64Bounded(challenge.HostPublicKeySpki, MaximumPublicKeyBytes, "public key");
        // A fresh 32-byte AES key and 12-byte nonce are made for each envelope; the nonce length
        // matches what TryDecryptAuthentication demands.
        var aesKey = RandomNumberGenerator.GetBytes(32);
        var nonce = RandomNumberGenerator.GetBytes(12);
        // The payload repeats the challenge id, nonce, normalized locator and fingerprint inside
        // the ciphertext, so the host can compare them with the envelope's clear fields. The
        // client nonce is a new random token, and sessionContinuity is stored as true or null,
        // never false.
        var payload = new UnattendedAuthenticationPayload(
            challenge.ChallengeId,
            challenge.ChallengeNonce,
            normalizedLocator,
            challenge.HostKeyFingerprint,
            requestedCapabilities,
            (now ?? DateTimeOffset.UtcNow).ToUnixTimeSeconds(),
            SecretValue.CreateToken(24),
            password,
            operatorKeyCommitment,
            sessionContinuity ? true : null);
        // GCM ciphertext has the same length as the plaintext, hence the same-size buffer plus a
        // separate 16-byte tag.
        var payloadBytes = JsonSerializer.SerializeToUtf8Bytes(payload, Json);
        var encryptedPayload = new byte[payloadBytes.Length];
        var tag = new byte[16];
        // The additional data is not sent. The host rebuilds it from the envelope and its own
        // expected locator, so any change to those fields makes the tag fail.
        var additionalData = AuthenticationAdditionalData(challenge.ChallengeId,
            challenge.ChallengeNonce, normalizedLocator, challenge.HostKeyFingerprint);
        byte[] encryptedKey;
        try
        {
            using var rsa = RSA.Create();
            rsa.ImportSubjectPublicKeyInfo(publicKeyBytes, out var keyConsumed);
            // These are the same key checks as in VerifyDeviceRegistration: no trailing bytes and
            // a key size from 2048 to 4096.
            if (keyConsumed != publicKeyBytes.Length || rsa.KeySize is < 2048 or > MaximumEnvelopePartBytes)
                throw new CryptographicException("Unsupported host public key.");
            // The AES key is wrapped with RSA-OAEP-SHA256, so unwrapping it needs the host's
            // private key.
            encryptedKey = rsa.Encrypt(aesKey, RSAEncryptionPadding.OaepSHA256);
            using var gcm = new AesGcm(aesKey, tag.Length);
            gcm.Encrypt(nonce, payloadBytes, encryptedPayload, tag, additionalData);

            return new UnattendedAuthenticationEnvelope(
                challenge.ChallengeId,
                challenge.ChallengeNonce,
                challenge.HostKeyFingerprint,
                Convert.ToBase64String(encryptedKey),
                Convert.ToBase64String(nonce),
                Convert.ToBase64String(encryptedPayload),
                Convert.ToBase64String(tag));
        }
        finally
        {
            CryptographicOperations.ZeroMemory(publicKeyBytes);
            CryptographicOperations.ZeroMemory(aesKey);
            CryptographicOperations.ZeroMemory(payloadBytes);
            CryptographicOperations.ZeroMemory(additionalData);
        }
    }

    /// <summary>
    /// Clamps a requested service session to technician View/Control.
    /// </summary>
    public static RemoteCapability SelectAuthenticationCapabilities(
        UnattendedAuthenticationChallengeResponse challenge,
        RemoteCapability requestedCapabilities)
    {
        ArgumentNullException.ThrowIfNull(challenge);
        if (!challenge.HasServiceDelegation)
            return requestedCapabilities;
        // A service session must include View and may add only Control, Clipboard and File, and
        // the result keeps just View and Control. For example, View|Control|File (11) returns
        // View|Control (3), while Clipboard|File without View throws.
        if (challenge.ServiceDelegation is null || (requestedCapabilities & RemoteCapability.View) == 0 ||
            (requestedCapabilities & ~(RemoteCapability.View | RemoteCapability.Control |
                RemoteCapability.Clipboard | RemoteCapability.File)) != 0)
            throw new CryptographicException(
                "This service cannot authorize the requested connection.");
        return requestedCapabilities & (RemoteCapability.View | RemoteCapability.Control);
    }

    /// <summary>
    /// Encrypts a service request. A service challenge requires the expected
    /// broker authority and root fingerprint.
    /// </summary>
    public static UnattendedAuthenticationEnvelope EncryptAuthentication(
        UnattendedAuthenticationChallengeResponse challenge, string hostLocator,
        RemoteCapability requestedCapabilities, string password,
        string expectedRootFingerprint, string expectedBrokerAuthority,
        DateTimeOffset? now = null, string? operatorKeyCommitment = null,
        bool sessionContinuity = false)
    {
        ArgumentNullException.ThrowIfNull(challenge);
        // Without a delegation, this falls back to the plain overload and the expected root
        // fingerprint and broker authority go unused.
        if (!challenge.HasServiceDelegation)
            return EncryptAuthentication(challenge, hostLocator, requestedCapabilities, password,
                now, operatorKeyCommitment, sessionContinuity);
        if (challenge.ServiceDelegation is null)
            throw new CryptographicException("Invalid service authentication marker.");
        var result = HostServiceAuthenticationCrypto.EncryptAuthentication(challenge,
            challenge.ServiceDelegation, expectedRootFingerprint, expectedBrokerAuthority,
            hostLocator, requestedCapabilities, password,
            now ?? DateTimeOffset.UtcNow, operatorKeyCommitment);
        // Attaches the binding from the service path to the returned envelope.
        return result.Authentication with { ServiceBinding = result.Binding };
    }

    /// <summary>Decrypts an RSA/AES-GCM authentication envelope and checks its binding.</summary>
    public static bool TryDecryptAuthentication(RSA privateKey,
        UnattendedAuthenticationEnvelope envelope, string expectedHostLocator,
        RemoteCapability expectedCapabilities, DateTimeOffset now,
        out UnattendedAuthenticationPayload? payload)
    {
        payload = null;
        // Envelopes carrying a service binding are refused on this path. A bad expected locator or
        // capability set also fails before any decoding.
        if (envelope is null || envelope.HasServiceBinding) return false;
        if (!HostLocator.TryNormalize(expectedHostLocator, out var normalizedLocator) ||
            !IsSupportedCapabilities(expectedCapabilities))
            return false;

        byte[]? encryptedKey = null;
        byte[]? nonce = null;
        byte[]? encryptedPayload = null;
        byte[]? tag = null;
        byte[]? aesKey = null;
        byte[]? decryptedPayload = null;
        byte[]? additionalData = null;

        try
        {
            // Each part is decoded under a size cap first, and exact lengths are enforced
            // afterwards: a 12-byte nonce, a 16-byte tag and 1 to 4096 ciphertext bytes.
            encryptedKey = DecodeBase64Bounded(envelope.EncryptedKey, MaximumEnvelopePartBytes, "encrypted key");
            nonce = DecodeBase64Bounded(envelope.Nonce, 32, "nonce");
            encryptedPayload = DecodeBase64Bounded(envelope.Ciphertext, MaximumEnvelopePartBytes, "ciphertext");
            tag = DecodeBase64Bounded(envelope.AuthenticationTag, 32, "authentication tag");
            if (nonce.Length != 12 || tag.Length != 16 || encryptedPayload.Length is < 1 or > MaximumEnvelopePartBytes)
                return false;

            // An OAEP unwrap failure throws CryptographicException, which returns false. A
            // successful unwrap must still yield exactly 32 bytes, an AES-256 key.
            aesKey = privateKey.Decrypt(encryptedKey, RSAEncryptionPadding.OaepSHA256);
            if (aesKey.Length != 32)
                return false;

            decryptedPayload = new byte[encryptedPayload.Length];
            // The data is built from the envelope's clear fields plus the locator the host
            // expects. Changed clear fields, or a request made for another locator, therefore fail
            // GCM tag verification, which throws.
            additionalData = AuthenticationAdditionalData(envelope.ChallengeId, envelope.ChallengeNonce,
                normalizedLocator, envelope.HostKeyFingerprint);
            using var gcm = new AesGcm(aesKey, tag.Length);
            gcm.Decrypt(nonce, encryptedPayload, tag, decryptedPayload, additionalData);

            var decoded = JsonSerializer.Deserialize<UnattendedAuthenticationPayload>(decryptedPayload, Json);
            // The inner fields must match the envelope in fixed time, the capabilities must equal
            // the expected set exactly, and the creation time must be within 120 seconds either
            // way. For example, with now at 1,000 the check accepts CreatedUnixSeconds from 880 to
            // 1,120 and rejects 879.
            if (decoded is null ||
                !SecretValue.FixedTimeEquals(decoded.ChallengeId, envelope.ChallengeId) ||
                !SecretValue.FixedTimeEquals(decoded.ChallengeNonce, envelope.ChallengeNonce) ||
                !SecretValue.FixedTimeEquals(decoded.HostKeyFingerprint, envelope.HostKeyFingerprint) ||
                !HostLocator.TryNormalize(decoded.HostLocator, out var payloadLocator) ||
                !string.Equals(payloadLocator, normalizedLocator, StringComparison.Ordinal) ||
                decoded.RequestedCapabilities != expectedCapabilities ||
                string.IsNullOrWhiteSpace(decoded.ChallengeNonce) ||
                string.IsNullOrWhiteSpace(decoded.ClientNonce) ||
                !IsAuthenticationPasswordValid(decoded.Password) ||
                !IsOperatorKeyCommitmentValid(decoded.OperatorKeyCommitment) ||
                Math.Abs(now.ToUnixTimeSeconds() - decoded.CreatedUnixSeconds) > 120)
            {
                return false;
            }

            // The returned payload carries the host's normalized locator rather than the string
            // found inside the payload.
            payload = decoded with { HostLocator = normalizedLocator };
            return true;
        }
        catch (CryptographicException) { return false; }
        catch (JsonException) { return false; }
        catch (FormatException) { return false; }
        catch (ArgumentException) { return false; }
        finally
        {
            // Arrays still null after an early failure are skipped; the others are wiped on every
            // exit path.
            byte[]?[] sensitive = [encryptedKey, nonce, encryptedPayload, tag, aesKey, decryptedPayload, additionalData];
            foreach (var value in sensitive)
                if (value is not null)
                    CryptographicOperations.ZeroMemory(value);
        }
    }

    /// <summary>
    /// Null means no commitment and is accepted. Otherwise it needs exactly 64 uppercase hex
    /// digits, the shape PublicKeyFingerprint produces, so lowercase hex is rejected.
    /// </summary>
    public static bool IsOperatorKeyCommitmentValid(string? commitment)
        => commitment is null || (commitment.Length == 64 && commitment.All(c => c is >= '0' and <= '9' or >= 'A' and <= 'F'));

    /// <summary>Validates the opaque relay copy without decrypting or inspecting its payload.</summary>
    public static bool IsEnvelopeStructurallyValid(UnattendedAuthenticationEnvelope envelope)
    {
        // The challenge id must be 1 to 128 characters (the MaximumPasswordLength value), the
        // nonce at most 256 characters, and the fingerprint 64 hex digits in either case.
        if (envelope is null || string.IsNullOrWhiteSpace(envelope.ChallengeId) ||
            envelope.ChallengeId.Length > MaximumPasswordLength ||
            string.IsNullOrWhiteSpace(envelope.ChallengeNonce) ||
            envelope.ChallengeNonce.Length > 256 || envelope.HostKeyFingerprint.Length != 64 ||
            envelope.HostKeyFingerprint.Any(character => !Uri.IsHexDigit(character)))
        {
            return false;
        }
        // Presence/shape only. This must never decrypt or inspect either credential key.
        byte[]? encryptedKey = null, nonce = null, encryptedPayload = null, tag = null;
        try
        {
            encryptedKey = DecodeBase64Bounded(envelope.EncryptedKey, MaximumEnvelopePartBytes, "encrypted key");
            nonce = DecodeBase64Bounded(envelope.Nonce, 32, "nonce");
            encryptedPayload = DecodeBase64Bounded(envelope.Ciphertext, MaximumEnvelopePartBytes, "ciphertext");
            tag = DecodeBase64Bounded(envelope.AuthenticationTag, 32, "tag");
            // Only lengths are checked here: a nonempty key and ciphertext, a 12-byte nonce and a
            // 16-byte tag, which TryDecryptAuthentication later requires exactly.
            return encryptedKey.Length > 0 && nonce.Length == 12 &&
                encryptedPayload.Length > 0 && tag.Length == 16;
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException)
        {
            return false;
        }
        finally
        {
            foreach (var value in new[] { encryptedKey, nonce, encryptedPayload, tag })
                if (value is not null) CryptographicOperations.ZeroMemory(value);
        }
    }

    /// <summary>
    /// This rule for setting a password is stricter than the authentication rule. It also needs an
    /// uppercase letter, a lowercase letter, and a punctuation or symbol character; digits are not
    /// required.
    /// </summary>
    public static void ValidatePassword(string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        if (!IsPasswordValid(password))
            throw new ArgumentException(
                $"The unattended-access password must contain {MinimumPasswordLength} to {MaximumPasswordLength} non-control characters, including at least one uppercase letter, one lowercase letter, and one special character.",
                nameof(password));
    }

    public static bool IsPasswordValid(string password)
    {
        if (!IsAuthenticationPasswordValid(password))
            return false;
        var value = password.AsSpan();
        var hasUpper = false;
        var hasLower = false;
        var hasSpecial = false;
        // char.IsUpper and char.IsLower follow Unicode categories, so non-ASCII letters count. For
        // example, "Abcdefghi!" has ten characters with all three kinds and passes, while
        // "abcdefghi!" fails for lack of an uppercase letter.
        foreach (var character in value)
        {
            hasUpper |= char.IsUpper(character);
            hasLower |= char.IsLower(character);
            hasSpecial |= char.IsPunctuation(character) ||
                char.IsSymbol(character);
        }
        return hasUpper && hasLower && hasSpecial;
    }

    /// <summary>
    /// A looser rule for sending and receiving a password: 10 to 128 UTF-16 code units with no
    /// control characters and no required character mix.
    /// </summary>
    public static void ValidateAuthenticationPassword(string password)
    {
        ArgumentNullException.ThrowIfNull(password);
        if (!IsAuthenticationPasswordValid(password))
            throw new ArgumentException(
                $"The unattended-access password must contain {MinimumPasswordLength} to {MaximumPasswordLength} non-control characters.",
                nameof(password));
    }

    public static bool IsAuthenticationPasswordValid(string password)
        => password is not null && password.Length is >= MinimumPasswordLength and <= MaximumPasswordLength && password.All(c => !char.IsControl(c));

    /// <summary>
    /// One character from each set, the rest from all of them, in random order, so the result
    /// always passes ValidatePassword.
    /// </summary>
    public static string CreateRandomPassword(int length = DefaultGeneratedPasswordLength)
    {
        // The four fixed positions need a length of at least 4, which the minimum of 10
        // guarantees.
        ArgumentOutOfRangeException.ThrowIfLessThan(length, MinimumPasswordLength);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(length, MaximumPasswordLength);
        // The combined pool has 69 characters: 24 uppercase, 25 lowercase, 8 digits and 12
        // specials. Each special character is either punctuation or a symbol to char.
        const string all = PasswordUppercaseCharacters + PasswordLowercaseCharacters +
            PasswordDigitCharacters + PasswordSpecialCharacters;
        var characters = new char[length];
        characters[0] = RandomCharacter(PasswordUppercaseCharacters);
        characters[1] = RandomCharacter(PasswordLowercaseCharacters);
        characters[2] = RandomCharacter(PasswordDigitCharacters);
        characters[3] = RandomCharacter(PasswordSpecialCharacters);
        for (var index = 4; index < length; index++)
            characters[index] = RandomCharacter(all);
        // Shuffling moves the guaranteed characters out of the first four positions, and the char
        // buffer is cleared once the string is built.
        RandomNumberGenerator.Shuffle(characters.AsSpan());
        try { return new string(characters); }
        finally { Array.Clear(characters); }
    }

    /// <summary>
    /// Checks a broker challenge before anything is encrypted to it: the fingerprint must be the
    /// SHA-256 of the host key, and must equal the pinned root fingerprint when one is given. The
    /// service role also needs a delegation certificate that the root key signed for this locator
    /// and broker.
    /// </summary>
    public static bool TryValidateChallenge(UnattendedAuthenticationChallengeResponse? challenge,
        string hostLocator, string? expectedRootFingerprint, string? brokerAuthority,
        [NotNullWhen(true)] out UnattendedAuthenticationChallengeResponse? validated,
        bool serviceRole = false)
    {
        validated = null;
        try
        {
            // The id is capped at 128 characters and the nonce at 256, as in
            // IsEnvelopeStructurallyValid. The fingerprint check decodes the key, so bad Base64 or
            // an oversized key lands in the catch below as false.
            if (challenge is null || !HostLocator.TryNormalize(hostLocator, out var normalized) ||
                string.IsNullOrWhiteSpace(challenge.ChallengeId) || challenge.ChallengeId.Length > MaximumPasswordLength ||
                string.IsNullOrWhiteSpace(challenge.ChallengeNonce) || challenge.ChallengeNonce.Length > 256 ||
                !SecretValue.FixedTimeEquals(PublicKeyFingerprint(challenge.HostPublicKeySpki), challenge.HostKeyFingerprint))
                return false;
            // An empty expected fingerprint skips pinning, which only the non-service role allows.
            if (!string.IsNullOrEmpty(expectedRootFingerprint) &&
                !SecretValue.FixedTimeEquals(expectedRootFingerprint, challenge.HostKeyFingerprint))
                return false;
            // The certificate is checked against its own generation value and the current UTC
            // time.
            if (serviceRole && (string.IsNullOrEmpty(expectedRootFingerprint) || brokerAuthority is null ||
                challenge.ServiceDelegation is not { } certificate ||
                !HostServiceDelegationCrypto.VerifyCertificate(certificate, challenge.HostPublicKeySpki,
                    normalized, brokerAuthority, certificate.Payload.Generation, DateTimeOffset.UtcNow)))
                return false;
            validated = challenge;
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException or CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Only the current algorithm is accepted; the iteration count is left to Pbkdf2.
    /// </summary>
    private static bool TryDecodeVerifier(UnattendedPasswordVerifier verifier, out byte[] salt, out byte[] expected)
    {
        // The outputs start empty so callers can zero them even after a failure. If the salt
        // decoded but the verifier did not, the salt is wiped.
        salt = [];
        expected = [];
        if (verifier is null || !string.Equals(verifier.Algorithm, PasswordAlgorithm, StringComparison.Ordinal))
            return false;
        try
        {
            salt = DecodeBase64Bounded(verifier.Salt, 64, "salt");
            expected = DecodeBase64Bounded(verifier.Verifier, 64, "verifier");
            return true;
        }
        catch (Exception exception) when (exception is ArgumentException or FormatException)
        {
            CryptographicOperations.ZeroMemory(salt);
            salt = [];
            return false;
        }
    }

    private static char RandomCharacter(string characters)
        => characters[RandomNumberGenerator.GetInt32(characters.Length)];

    /// <summary>
    /// Fields are validated and the locator normalized before joining. The text is
    /// newline-separated and starts with a fixed context string distinct from the one used for
    /// authentication data.
    /// </summary>
    private static byte[] RegistrationTranscript(string locator, string publicKeySpki,
        string challengeId, string challengeNonce)
    {
        if (!HostLocator.TryNormalize(locator, out var normalized) ||
            string.IsNullOrWhiteSpace(challengeId) || challengeId.Length > MaximumPasswordLength ||
            string.IsNullOrWhiteSpace(challengeNonce) || challengeNonce.Length > 256)
            throw new ArgumentException("Invalid persistent-device registration transcript.");
        var separator = '\n';
        return Encoding.UTF8.GetBytes(string.Join(separator, RegistrationContext, normalized,
            publicKeySpki, challengeId, challengeNonce));
    }

    /// <summary>Binds the immutable challenge context without exposing it to the relay.</summary>
    private static byte[] AuthenticationAdditionalData(string challengeId, string challengeNonce,
        string locator, string fingerprint)
    {
        // This uses the same newline-joined layout as the registration transcript but its own
        // context string. Encryptor and decryptor must pass identical strings, or GCM verification
        // fails.
        var separator = '\n';
        return Encoding.UTF8.GetBytes(string.Join(separator,
            AuthenticationContext, challengeId, challengeNonce, locator, fingerprint));
    }

    private static byte[] DecodeBase64Bounded(string value, int maximumBytes, string name)
    {
        // The text length is limited before decoding. For 32 bytes the cap is ((32+2)/3)*4+8 = 52
        // characters, and for 1024 bytes it is 1376. The decoded length is checked again
        // afterwards, and an empty result is rejected.
        if (string.IsNullOrWhiteSpace(value) || value.Length > checked(((maximumBytes + 2) / 3) * 4 + 8))
            throw new ArgumentException($"Invalid {name}.");
        var bytes = Convert.FromBase64String(value);
        if (bytes.Length == 0 || bytes.Length > maximumBytes)
        {
            CryptographicOperations.ZeroMemory(bytes);
            throw new ArgumentException($"Invalid {name}.");
        }
        return bytes;
    }

    /// <summary>
    /// The accepted sets are File alone, Tunnel alone, or View with any of Control, Clipboard and
    /// File. For example, View|Control (3) passes, while Control alone (2), View|Tunnel (17) and
    /// File|Tunnel (24) fail.
    /// </summary>
    private static bool IsSupportedCapabilities(RemoteCapability capabilities)
        => capabilities is RemoteCapability.File or RemoteCapability.Tunnel ||
            ((capabilities & RemoteCapability.View) != 0 &&
            (capabilities & ~(RemoteCapability.View | RemoteCapability.Control |
                RemoteCapability.Clipboard | RemoteCapability.File)) == 0);

    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reading. Encryption and decryption
    /// share this instance, so the JSON shape matches on both sides.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
}
