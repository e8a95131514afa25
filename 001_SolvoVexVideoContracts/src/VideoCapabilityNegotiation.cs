/*
 * Validates capability offers, selections and provider health reports, and picks the codec and
 * profile both peers share. Selection validates both offers and indexes the remote codecs by ID.
 * It then scans the local codecs in order, so the local list sets the preference, and returns null
 * when nothing matches.
 */
using System.Linq;

namespace SolvoVex.Video.Contracts;

public sealed record VideoCapabilityOffer(IReadOnlyList<VideoCodecDescriptor> Codecs)
{
    public VideoCapabilityOffer Validate()
    {
        // Rejects a null list, an empty list, one with more than 32 codecs, or one holding a null
        // entry, before any codec is validated.
        if (Codecs is null || Codecs.Count == 0 || Codecs.Count > 32 || Codecs.Any(static c => c is null)) throw new ArgumentException("A capability offer must contain 1-32 codecs.");
        var codecs = Codecs.Select(static c => c.Validate()).ToArray();
        if (codecs.Select(static c => c.CodecId).Distinct().Count() != codecs.Length) throw new ArgumentException("A capability offer must not contain duplicate codec IDs.");
        // Returns a copy that holds the array of per-codec Validate results rather than the
        // caller's list.
        return this with { Codecs = codecs };
    }
}

public sealed record VideoCapabilitySelection(VideoCodecId CodecId, string Profile, VideoStreamEpoch Epoch)
{
    public VideoCapabilitySelection Validate() => string.IsNullOrWhiteSpace(CodecId.Value) || !VideoContractValidation.IsProfile(Profile) || Epoch.Value == 0
        ? throw new ArgumentException("Invalid video capability selection.") : this;
}

public sealed record VideoProviderHealthReport(VideoProviderHealth Health, string ReasonCode)
{
    /// <summary>
    /// Reason codes are 1 to 64 ASCII letters, digits, hyphens or underscores; IsProfile below also
    /// allows dots.
    /// </summary>
    public VideoProviderHealthReport Validate() => !Enum.IsDefined(Health) || string.IsNullOrWhiteSpace(ReasonCode) || ReasonCode.Length > 64 ||
        ReasonCode.Any(static c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_') ? throw new ArgumentException("Invalid provider health report.") : this;
}

internal static class VideoContractValidation
{
    internal static bool IsProfile(string value) => !string.IsNullOrWhiteSpace(value) && value.Length <= 64 &&
        value.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '_');
}

public sealed class DefaultVideoCapabilityNegotiator : IVideoCapabilityNegotiator
{
    public VideoCapabilitySelection? Select(VideoCapabilityOffer local, VideoCapabilityOffer remote, VideoStreamEpoch epoch)
    {
        if (epoch.Value == 0) throw new ArgumentException("Capability negotiation requires an armed video epoch.", nameof(epoch));
        var validatedLocal = local.Validate();
        // ToDictionary cannot meet a duplicate key here because Validate has already rejected
        // repeated codec IDs.
        var remoteCodecs = remote.Validate().Codecs.ToDictionary(static c => c.CodecId);
        foreach (var localCodec in validatedLocal.Codecs)
            if (remoteCodecs.TryGetValue(localCodec.CodecId, out var remoteCodec))
            {
                var profiles = new HashSet<string>(remoteCodec.Capabilities.Profiles, StringComparer.OrdinalIgnoreCase);
                // Tries the local profiles in their own order against the remote set, ignoring
                // case, and returns the local spelling of the first match; for example, local
                // [High, Main] against remote [main] selects Main.
                if (localCodec.Capabilities.Profiles.FirstOrDefault(profiles.Contains) is { } profile)
                    return new(localCodec.CodecId, profile, epoch);
            }
        return null;
    }
}
