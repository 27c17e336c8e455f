using System.ComponentModel;
using System.Runtime.InteropServices;

namespace Galvato.App;

/// <summary>
/// Keeps the PC from going to sleep while a recording or export runs. The request belongs to no
/// thread, so it may be made and released on any pool thread. The constructor throws when Windows
/// refuses the request.
/// </summary>
public sealed class RecordingPower : IDisposable
{
    const int PowerRequestSystemRequired = 1;
    nint request;

    public RecordingPower()
    {
        var reason = new ReasonContext { Version = 0, Flags = 1, Text = "Galvato nimmt auf" };
        request = PowerCreateRequest(ref reason);
        if (request == -1) throw new Win32Exception();
        if (!PowerSetRequest(request, PowerRequestSystemRequired))
        {
            var error = new Win32Exception();
            CloseHandle(request);
            request = 0;
            throw error;
        }
    }

    public void Dispose()
    {
        var handle = Interlocked.Exchange(ref request, 0);
        if (handle == 0) return;
        PowerClearRequest(handle, PowerRequestSystemRequired);
        CloseHandle(handle);
    }

    /// <summary>REASON_CONTEXT with POWER_REQUEST_CONTEXT_SIMPLE_STRING (flag 1).</summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct ReasonContext { public uint Version, Flags; [MarshalAs(UnmanagedType.LPWStr)] public string Text; }

    [DllImport("kernel32.dll", SetLastError = true)] static extern nint PowerCreateRequest(ref ReasonContext context);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool PowerSetRequest(nint request, int type);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool PowerClearRequest(nint request, int type);
    [DllImport("kernel32.dll", SetLastError = true)] static extern bool CloseHandle(nint handle);
}
