/*
 * Builds hybrid video orchestrator options: the enabled flag, two quality-role candidates (AV1
 * hardware and the built-in JRS5 codec), a JRS4 compatibility candidate and a three-second
 * TimeSpan.
 */
using System;
using SolvoVex.Video.Contracts;
using SolvoVex.Video.Jrs5Provider;
using SolvoVex.Video.Orchestration;

namespace SolvoVex.Client.Core;

public static class VideoSessionPolicy
{
    /// <summary>
    /// Each call builds a new options object; only the enabled flag varies.
    /// </summary>
    public static HybridVideoOrchestratorOptions Options(bool enabled) =>
        new(enabled,
            [
                new VideoProviderCandidate("solvovex.av1.hardware",
                    HybridVideoProviderRole.Quality, new VideoCodecId("av1")),
                new VideoProviderCandidate("solvovex.jrs5.builtin",
                    HybridVideoProviderRole.QualityCompatible,
                    Jrs5VideoCodecProvider.CodecId)
            ],
            new VideoProviderCandidate("solvovex.jrs4",
                HybridVideoProviderRole.Compatibility,
                new VideoCodecId("jrs4")),
            TimeSpan.FromSeconds(3));
}
