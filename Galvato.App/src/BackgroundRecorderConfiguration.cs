using Galvato.Core;

namespace Galvato.App;

/// <summary>Configuration handed to the background recorder.</summary>
public sealed record BackgroundRecorderConfiguration(string Directory, RecordingPreferences Recording,
    MultiViewPreferences Connections, Dictionary<string, int> UsedConnections, int ProcessId, long ProcessStartedUtcTicks);
