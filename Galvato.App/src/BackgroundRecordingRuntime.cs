/*
 * Holds process-wide background recording settings, with test mode read from an environment
 * variable.
 */
using System;

namespace Galvato.App;
/// <summary>Process-wide settings for background recording.</summary>
public static class BackgroundRecordingRuntime
{
    public static string? ExecutablePath { get; set; } = Environment.ProcessPath;
    public static bool Enabled { get; set; }
    public static bool TestMode => Environment.GetEnvironmentVariable("GALVATO_RECORDER_TEST") == "1";
}
