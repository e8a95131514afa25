namespace SolvoVex.Desktop;

/// <summary>
/// The screen-video evaluation this process runs, read once from SOLVOVEX_VIDEO_EVALUATION:
/// "jrs4" or "jrs5" (exact, lower case); anything else, or no value, runs none.
/// </summary>
internal static class VideoEvaluationRuntime
{
    public static VideoEvaluationMode Current { get; } =
        Environment.GetEnvironmentVariable(NativeVideoRuntimeGate.EvaluationEnvironmentVariable) switch
        {
            "jrs4" => VideoEvaluationMode.Jrs4,
            "jrs5" => VideoEvaluationMode.Jrs5,
            _ => VideoEvaluationMode.None
        };

    public static bool Enabled => Current != VideoEvaluationMode.None;

    /// <summary>The status prefix the windows show during an evaluation, e.g. "JRS5".</summary>
    public static string Label => Current.ToString().ToUpperInvariant();
}
