namespace SolvoVex.Jrs5;

/// <summary>
/// Counters of the adaptive motion selector, taken from Jrs5Encoder.MotionSelectorSnapshot.
/// </summary>
public readonly record struct Jrs5MotionSelectorSnapshot(
    long AdaptiveInputFrames,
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
    int PeakChangedPartsPerMillion);
