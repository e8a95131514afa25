/*
 * Declares the release record that ReleaseSecurity validates and signs, and its envelope of base64
 * payload and signature.
 */
namespace JetUpdater;

/// <summary>A complete signed release.</summary>
public sealed record Release(string Product, string Channel, string Platform, long Sequence, string Version, DateTimeOffset Published, DateTimeOffset Expires, int MinimumUpdater, string Notes, ReleaseFile[] Files, string? NextSource = null);

public sealed record SignedRelease(string Payload, string Signature);
