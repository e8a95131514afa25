/*
 * Defines immutable records for the results of reliability runs. Each iteration record holds an
 * outcome, its first-frame and stop times in milliseconds, and detail text. A motion result adds a
 * sample count and the time-stamped performance and status samples it was built from.
 */
using SolvoVex.Client.Core;
using System.Security.Cryptography;
using System.Text.Json;
using ZenvaNix.Realtime.Video.Windows;
using ZenvaNix.Realtime.Video;
using SolvoVex.Client.Core;
using SolvoVex.Contracts;
using SolvoVex.Desktop.Wpf;
using WinForms = System.Windows.Forms;
using System.Windows.Interop;

namespace SolvoVex.Desktop;

public sealed partial class Form1
{
    private sealed record ReliabilityIteration(
        int Iteration, string Result, long FirstFrameMs, long StopMs, string Detail);

    private sealed record MotionSample(
        long ElapsedMs, string Performance, string Status);

    private sealed record MotionResult(
        string Result,
        long FirstFrameMs,
        long StopMs,
        int SampleCount,
        string Detail,
        IReadOnlyList<MotionSample> Samples);
}
