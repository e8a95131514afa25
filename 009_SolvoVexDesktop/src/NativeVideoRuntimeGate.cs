namespace SolvoVex.Desktop;

/// <summary>
/// Central video policy for the normal screen-sharing product.
/// <para>
/// The explicit evaluation backend is selected only when the environment variable
/// SOLVOVEX_VIDEO_EVALUATION=jrs5 is explicitly set.
/// </para>
/// </summary>
internal readonly partial record struct NativeVideoRuntimeGate(
    bool Requested,
    bool RuntimeReady,
    string BackendId)
{
    internal const string EvaluationEnvironmentVariable = "SOLVOVEX_VIDEO_EVALUATION";
    internal const string EvaluationBackendId = "jrs5-explicit-evaluation-v1";
    internal const string BuiltInBackendId = "jrs5-builtin-v1";

    /// <summary>
    /// Both the request and runtime readiness are required.
    /// </summary>
    public bool Enabled => Requested && RuntimeReady;

    /// <summary>
    /// True only when the explicit evaluation switch selected the backend.
    /// </summary>
    public bool IsExplicitEvaluation => Enabled && string.Equals(
        BackendId,
        EvaluationBackendId,
        StringComparison.Ordinal);

    /// <summary>
    /// The evaluation backend also counts as built-in JRS5.
    /// </summary>
    public bool UsesBuiltInJrs5 => Enabled && (IsExplicitEvaluation
        || string.Equals(BackendId, BuiltInBackendId, StringComparison.Ordinal));

    /// <summary>
    /// JRS5 offers require peer confirmation, except the explicit evaluation.
    /// </summary>
    public bool CanOfferToPeer(bool negotiated)
        => UsesBuiltInJrs5 && (negotiated || IsExplicitEvaluation);
}
