using Galvato.Core;

namespace Galvato.App;

/// <summary>
/// Time window and selection shared by every <see cref="GuideRow"/> of one guide; each change
/// raises <see cref="Changed"/>, which re-renders the rows.
/// </summary>
public sealed class GuideContext
{
    public event Action? Changed;
    /// <summary>Raised by a row's double click; the view plays the channel.</summary>
    internal event Action<GuideChannel>? PlaybackRequested;

    public DateTimeOffset Start { get; private set; }
    public int DurationMinutes { get; private set; } = 180;
    public DateTimeOffset Stop => Start.AddMinutes(DurationMinutes);
    public DateTimeOffset Now { get; private set; } = DateTimeOffset.Now;
    public GuideChannel? SelectedRow { get; private set; }
    /// <summary>The selected programme; null when only the channel is selected.</summary>
    public EpgProgramme? Selected { get; private set; }

    public void Select(GuideChannel row, EpgProgramme? programme = null)
    {
        SelectedRow = row;
        Selected = programme;
        Changed?.Invoke();
    }

    public void RequestPlayback(GuideChannel row) => PlaybackRequested?.Invoke(row);

    internal void SetRange(DateTimeOffset start, int duration)
    {
        Start = start;
        DurationMinutes = duration;
        Changed?.Invoke();
    }

    internal void SetNow(DateTimeOffset now)
    {
        Now = now;
        Changed?.Invoke();
    }

    internal void ClearSelection()
    {
        SelectedRow = null;
        Selected = null;
        Changed?.Invoke();
    }
}
