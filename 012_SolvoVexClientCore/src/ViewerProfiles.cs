/*
 * Keeps saved viewer connection profiles (id, name and target) as one JSON array in a protected
 * record store. Each public operation runs a whole load, change and save inside the store's
 * Acquire scope. Load checks every stored profile against the same normalization used for input,
 * and it rejects oversized, malformed or duplicate data with InvalidDataException. Byte buffers
 * that are read or written are zeroed afterwards.
 */
using SolvoVex.Localization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace SolvoVex.Client.Core;

public class ViewerProfiles
{
	/// <summary>
	/// Web defaults give camelCase property names. Disallow makes any JSON property the profile
	/// type doesn't map fail deserialization with a JsonException, which Load turns into an
	/// invalid-store error.
	/// </summary>
	private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = false, UnmappedMemberHandling = JsonUnmappedMemberHandling.Disallow };
	internal const int MaximumNameLength = 80;
	private const int MaximumProfiles = 500;
	private const int MaximumProtectedBytes = 1024 * 1024;
	private readonly IProtectedRecordStore _store;
	public ViewerProfiles(IProtectedRecordStore store) => _store = store;

	public IReadOnlyList<ViewerConnectionProfile> List()
	{
		// Sorts by name, ignoring case in the current culture, and breaks ties by ordinal target
		// so profiles sharing a name keep a stable order.
		using (_store.Acquire())
			return Load().OrderBy(profile => profile.Name, StringComparer.CurrentCultureIgnoreCase).ThenBy(profile => profile.Target, StringComparer.Ordinal).ToArray();
	}
	public ViewerConnectionProfile Upsert(string? profileId, string name, string target)
	{
		using (_store.Acquire())
		{
			var normalizedName = NormalizeName(name);
			if (!ViewerConnectionTarget.TryNormalize(target, out var normalizedTarget))
				throw new InvalidDataException(LanguageCatalog.Text("savedConnections.invalidTarget"));
			var profiles = Load();
			int index;
			string normalizedId;
			// Without an id, a profile that already has the same normalized target is overwritten
			// and keeps its id, so saving one target twice updates a single entry. Otherwise a new
			// 32-hex-digit id is created.
			if (string.IsNullOrWhiteSpace(profileId))
			{
				index = profiles.FindIndex(profile => string.Equals(profile.Target, normalizedTarget, StringComparison.Ordinal));
				normalizedId = index >= 0 ? profiles[index].ProfileId : Guid.NewGuid().ToString("N");
			}
			else
			{
				normalizedId = NormalizeProfileId(profileId);
				index = profiles.FindIndex(profile => string.Equals(profile.ProfileId, normalizedId, StringComparison.Ordinal));
				if (index < 0)
					throw new InvalidDataException(LanguageCatalog.Text("savedConnections.missingProfile"));
				// The edited profile may keep its own target, but no other profile may already
				// hold it, which keeps targets unique as Load requires.
				if (profiles.Where((_, otherIndex) => otherIndex != index).Any(profile => string.Equals(profile.Target, normalizedTarget, StringComparison.Ordinal)))
					throw new InvalidDataException(LanguageCatalog.Text("savedConnections.duplicateTarget"));
			}
			var saved = new ViewerConnectionProfile(normalizedId, normalizedName, normalizedTarget);
			if (index >= 0)
				profiles[index] = saved;
			else
			{
				// The limit applies only to additions, because replacing an entry never grows the
				// list.
				if (profiles.Count >= MaximumProfiles)
					throw new InvalidDataException(LanguageCatalog.Text("savedConnections.tooMany"));
				profiles.Add(saved);
			}
			Save(profiles);
			return saved;
		}
	}
	public void Remove(string? profileId)
	{
		// A blank id does nothing, while a non-blank malformed id throws from NormalizeProfileId.
		if (string.IsNullOrWhiteSpace(profileId))
			return;
		using (_store.Acquire())
		{
			var normalizedId = NormalizeProfileId(profileId);
			var profiles = Load();
			// Saves only when at least one entry was removed.
			if (profiles.RemoveAll(profile => string.Equals(profile.ProfileId, normalizedId, StringComparison.Ordinal)) > 0)
				Save(profiles);
		}
	}
	internal static string NormalizeName(string? name)
	{
		var normalized = (name ?? string.Empty).Trim();
		// The length is counted after trimming, so "  Office  " becomes "Office" (6 chars), while
		// an all-space name becomes empty and throws.
		if (normalized.Length is <= 0 or > MaximumNameLength || normalized.Any(char.IsControl))
			throw new InvalidDataException(LanguageCatalog.Text("savedConnections.invalidName"));
		return normalized;
	}
	private List<ViewerConnectionProfile> Load()
	{
		// Null means no record exists yet, which yields an empty list.
		var buffer = _store.Read(MaximumProtectedBytes);
		if (buffer is null)
			return [];
		try
		{
			// Checked again here in case the store returns more than the requested limit.
			if (buffer.Length > MaximumProtectedBytes)
				throw new InvalidDataException("Invalid record size.");
			var profiles = JsonSerializer.Deserialize<List<ViewerConnectionProfile>>(buffer, Json) ?? [];
			if (profiles.Count > MaximumProfiles)
				throw new InvalidDataException(LanguageCatalog.Text("savedConnections.invalidStore"));
			var ids = new HashSet<string>(StringComparer.Ordinal);
			var targets = new HashSet<string>(StringComparer.Ordinal);
			foreach (var profile in profiles)
			{
				var normalizedId = NormalizeProfileId(profile.ProfileId);
				var normalizedName = NormalizeName(profile.Name);
				// Each stored value must already equal its normalized form. For example, an id
				// written in upper-case hex or a name with surrounding spaces makes the whole
				// store invalid.
				if (!ViewerConnectionTarget.TryNormalize(profile.Target, out var normalizedTarget) || !string.Equals(profile.ProfileId, normalizedId, StringComparison.Ordinal)
					|| !string.Equals(profile.Name, normalizedName, StringComparison.Ordinal) || !string.Equals(profile.Target, normalizedTarget, StringComparison.Ordinal)
					|| !ids.Add(normalizedId) || !targets.Add(normalizedTarget))
					throw new InvalidDataException(LanguageCatalog.Text("savedConnections.invalidStore"));
			}
			return profiles;
		}
		catch (JsonException exception) { throw new InvalidDataException(LanguageCatalog.Text("savedConnections.invalidStore"), exception); }
		finally { if (buffer is not null) CryptographicOperations.ZeroMemory(buffer); }
	}
	private void Save(IReadOnlyList<ViewerConnectionProfile> profiles)
	{
		var buffer = JsonSerializer.SerializeToUtf8Bytes(profiles, Json);
		try
		{
			_store.Write(buffer);
		}
		finally
		{
			// Zeroed whether or not the write succeeds.
			System.Security.Cryptography.CryptographicOperations.ZeroMemory(buffer);
		}
	}
	private static string NormalizeProfileId(string? profileId)
	{
		// Accepts only the 32-digit form without hyphens, and re-formatting gives lower case so
		// ids compare ordinally.
		if (!Guid.TryParseExact(profileId, "N", out var parsed))
			throw new InvalidDataException(LanguageCatalog.Text("savedConnections.invalidStore"));
		return parsed.ToString("N");
	}
}
