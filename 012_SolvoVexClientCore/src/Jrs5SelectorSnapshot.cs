namespace SolvoVex.Client.Core;

/// <summary>Host-local, content-free visual-selector telemetry.</summary>
public sealed record Jrs5SelectorSnapshot(
    long AdaptiveInputFrames,
    long PacingSuppressedFrames,
    long CandidateStarts,
    long CandidateHeldFrames,
    long CandidateSettledSharp,
    long CandidateRejectedActivity,
    long MotionEntries,
    long SmallChangeSharpDecisions,
    long LowActivityStarts,
    long LowActivityFrames,
    long LowActivityResets,
    long LowActivityMotionEntries,
    long ObservedSamples,
    long ObservedChangedSamples,
    int AverageChangedPartsPerMillion,
    int PeakChangedPartsPerMillion);
