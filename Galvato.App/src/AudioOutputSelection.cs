using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using System.Runtime.InteropServices;

namespace Galvato.App;

/// <summary>Currently selected audio output device; <c>null</c> always means the default endpoint.</summary>
public static class AudioOutputSelection
{
    static string? deviceId;
    public static event Action? Changed;
    public static string? DeviceId => Volatile.Read(ref deviceId);
    /// <summary>
    /// Blank or whitespace ids are stored as null, the default endpoint; Changed fires only when
    /// the stored id differs in value.
    /// </summary>
    public static void Select(string? id)
    {
        id = string.IsNullOrWhiteSpace(id) ? null : id;
        if (Interlocked.Exchange(ref deviceId, id) != id) Changed?.Invoke();
    }
    public static (string Id, string Name)[] Devices()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            var result = new List<(string, string)>();
            // Each device is disposed after its id and name are read; only active render endpoints
            // are listed.
            foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)) using (device) result.Add((device.ID, device.FriendlyName));
            return [.. result.OrderBy(device => device.Item2, StringComparer.CurrentCultureIgnoreCase)];
        }
        catch (COMException) { return []; }
    }
    static readonly PropertyKey DirectSoundGuid = new(new Guid("1da5d803-d492-4edd-8c23-e0c0ffee7f0e"), 4);
    public static string? DirectSoundId(MMDevice device)
    {
        // This property is optional metadata; adapters may omit it or briefly
        // become unavailable while being enumerated.
        try
        {
            // Returns the GUID in upper-case braced form, or null when the property is absent, not
            // a string or not a GUID.
            return device.Properties.Contains(DirectSoundGuid) && device.Properties[DirectSoundGuid].Value is string guid && Guid.TryParse(guid, out var id) ? id.ToString("B").ToUpperInvariant() : null;
        }
        catch (COMException) { return null; }
    }
}
