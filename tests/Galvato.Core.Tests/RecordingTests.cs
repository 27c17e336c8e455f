/*
 * Tests for planned reminders and recordings: adding and running items in `ProgrammeSchedule`,
 * recovering state after a restart, and sharing a plan file between a UI process and a recorder
 * process through `ProgrammePlanStore`. They also cover Berlin-time file naming and reserved
 * output paths in `RecordingFiles`. The last tests build MPEG transport stream packets by hand to
 * check the rolling prebuffer, the 33-bit timestamp wrap and reading the programme clock
 * reference. Every schedule test measures programme times in minutes from one shared `Now`.
 */
namespace Galvato.Core.Tests;

public class RecordingTests
{
    private static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;
    /// <summary>
    /// The channel carries a variant so the test can check that variants are removed when the
    /// channel is stored in a plan.
    /// </summary>
    private static readonly Channel Zdf = new("ZDF", "DE | Vollprogramm", "http://127.0.0.1:9/zdf") { Variants = [new("ZDF HD", "x", "http://127.0.0.1:9/zdfhd")] };

    private static EpgProgramme Show(double fromMinutes, double toMinutes, string title = "Krimi")
        => new("zdf.de", Now.AddMinutes(fromMinutes), Now.AddMinutes(toMinutes), title, null!);

    [Fact]
    public void ScheduleAddsOncePerProgrammeAndStartsItemsWhenDue()
    {
        var schedule = new ProgrammeSchedule();
        // Times are minutes from `Now`. The reminder starts at +1, the recording at +4, and
        // "Short" runs from +5 to +6.
        var reminder = schedule.Add("p", Zdf, Show(1, 60), ProgrammeAction.Reminder, Now);
        var recording = schedule.Add("p", Zdf, Show(4, 60), ProgrammeAction.Recording, Now);
        var missed = schedule.Add("p", Zdf, Show(5, 6, "Short"), ProgrammeAction.Recording, Now);

        // Adding the same programme with the same action again returns the existing item and
        // leaves `Revision` at 3.
        Assert.Same(reminder, schedule.Add("p", Zdf, Show(1, 60), ProgrammeAction.Reminder, Now));
        Assert.Null(recording.Channel.Variants);
        Assert.Equal(3, schedule.Revision);
        // Programmes that have already ended are refused, and so are recordings longer than 24
        // hours, such as this 25-hour one.
        Assert.Throws<InvalidDataException>(() => schedule.Add("p", Zdf, Show(-60, -1), ProgrammeAction.Reminder, Now));
        Assert.Throws<InvalidDataException>(() => schedule.Add("p", Zdf, Show(10, 10 + 25 * 60), ProgrammeAction.Recording, Now));

        // Reminders fall due two minutes early; recordings start early only by the padding asked for.
        Assert.Equal([reminder.Id], schedule.Due(Now, TimeSpan.FromMinutes(3)).Select(item => item.Id));
        // At +2 with 2 minutes of padding, the recording (+4 - 2) is due but held by the callback,
        // and nothing starts.
        Assert.Empty(schedule.Due(Now.AddMinutes(2), TimeSpan.FromMinutes(2), holdEarlyStart: _ => true));
        var started = Assert.Single(schedule.Due(Now.AddMinutes(2), TimeSpan.FromMinutes(2), include: item => item.Id == recording.Id));
        // The recording starts at the time passed to `Due`, not at the programme start.
        Assert.Equal((ProgrammeState.Active, Now.AddMinutes(2)), (started.State, started.StartedAtUtc));
        // By +7, "Short" has ended (+6) without starting and is therefore marked Failed instead of
        // started.
        Assert.Empty(schedule.Due(Now.AddMinutes(7)));
        var states = schedule.Snapshot().ToDictionary(item => item.Id, item => item.State);
        Assert.Equal([ProgrammeState.Completed, ProgrammeState.Active, ProgrammeState.Failed], new[] { reminder.Id, recording.Id, missed.Id }.Select(id => states[id]));
        // A finished reminder no longer blocks planning the same programme again.
        Assert.NotEqual(reminder.Id, schedule.Add("p", Zdf, Show(1, 60), ProgrammeAction.Reminder, Now).Id);
    }

    [Fact]
    public void ScheduleRecoversInterruptedRecordingsAndKeepsIdsStable()
    {
        // A recording that was active when the process stopped.
        var active = new ScheduledProgramme("a", "p", Zdf, Show(-10, 50), ProgrammeAction.Recording, ProgrammeState.Active);
        var owned = active with { Id = "b", ExecutionOwner = "recorder" };
        // The input has two items with id "a" and one owned by "recorder". Recovery fails the
        // unowned active item and leaves the owned one running.
        var schedule = new ProgrammeSchedule([active with { State = ProgrammeState.Scheduled }, active, owned]);

        Assert.Equal(ProgrammeState.Failed, schedule.Snapshot().Single(item => item.Id == "a").State);
        Assert.Equal(ProgrammeState.Active, schedule.Snapshot().Single(item => item.Id == "b").State);
        // With `false` as the second constructor argument, recovery is skipped and the active
        // state is kept.
        Assert.Equal(ProgrammeState.Active, new ProgrammeSchedule([active], false).Snapshot()[0].State);

        schedule.Update(active with { Id = "gone" });
        schedule.Restore(owned with { State = ProgrammeState.Canceled });
        // Updating an unknown id and restoring the existing id "b" both leave `Revision` at 0.
        Assert.Equal(0, schedule.Revision);
        Assert.True(schedule.Remove("a"));
        Assert.False(schedule.Remove("a"));
        schedule.Restore(active);
        schedule.Update(owned with { FilePath = "/tmp/x.mp4" });
        // Three changes counted: removing "a", restoring it, and updating "b".
        Assert.Equal(3, schedule.Revision);
        Assert.Equal(["/tmp/x.mp4", null], schedule.Snapshot().OrderBy(item => item.Id).Reverse().Select(item => item.FilePath));
    }

    [Fact]
    public async Task PlanStoresMergeChangesFromTwoProcesses()
    {
        using var dir = new TempDir();
        // Two stores share one directory and so one plan file, standing in for the UI and the
        // recorder processes.
        var ui = new ProgrammePlanStore(dir.Path);
        var recorder = new ProgrammePlanStore(dir.Path);
        Assert.Empty(await ui.LoadAsync());
        Assert.Empty(await recorder.LoadAsync());
        var first = new ScheduledProgramme("a", "p", Zdf with { Variants = null }, Show(10, 60), ProgrammeAction.Recording);
        var second = first with { Id = "b", Action = ProgrammeAction.Reminder };

        await ui.SaveAsync([first]);
        // Each save combines the caller's changes with what is already on disk, so after both
        // saves the file holds "a" and "b".
        await recorder.SaveAsync([second]);
        await recorder.UpdateAsync(items => items.Select(item => item.Id == "a" ? item with { State = ProgrammeState.Active, ExecutionOwner = "recorder" } : item).ToArray());

        // The UI's own edit of a plan the recorder changed meanwhile is refused, but a cancellation wins.
        await Assert.ThrowsAsync<IOException>(() => ui.SaveAsync([first with { Error = "edited" }]));
        await ui.SaveAsync([first with { State = ProgrammeState.Canceled }]);
        var saved = (await new ProgrammePlanStore(dir.Path).LoadAsync()).OrderBy(item => item.Id).ToArray();

        Assert.Equal(["a", "b"], saved.Select(item => item.Id));
        Assert.Equal((ProgrammeState.Canceled, "recorder"), (saved[0].State, saved[0].ExecutionOwner));
        // The stored channel and programme come back equal after the round trip through the file.
        Assert.Equal(first.Channel.Url, saved[0].Channel.Url);
        Assert.Equal(first.Programme, saved[0].Programme);
        // Removing a plan is a change like any other.
        var reloaded = await ui.LoadAsync();
        await ui.SaveAsync([.. reloaded.Where(item => item.Id != "a")]);
        Assert.Equal(["b"], (await ui.LoadAsync()).Select(item => item.Id));
        // An unreadable plan file is kept aside, and the next save or update replaces it.
        var file = Path.Combine(dir.Path, "programme-plans.dat");
        await File.WriteAllBytesAsync(file, [1, 2, 3]);
        // The unreadable file makes loading throw, but it does not block the next save.
        await Assert.ThrowsAnyAsync<Exception>(() => ui.LoadAsync());
        await ui.SaveAsync([first]);
        Assert.Equal(["a"], (await ui.LoadAsync()).Select(item => item.Id));
        // The replaced file was moved aside under a `.corrupt-*` name. It is deleted so the next
        // count starts from zero.
        File.Delete(Assert.Single(Directory.GetFiles(dir.Path, "programme-plans.dat.corrupt-*")));
        await File.WriteAllBytesAsync(file, [1, 2, 3]);
        // When the update meets an unreadable file, it starts from an empty list and adds "b". It
        // sets aside exactly one new copy.
        Assert.Equal(["b"], (await recorder.UpdateAsync(items => [.. items, second])).Select(item => item.Id));
        Assert.Single(Directory.GetFiles(dir.Path, "programme-plans.dat.corrupt-*"));
    }

    [Fact]
    public void FileNamesUseBerlinTimeAndSafeCharacters()
    {
        // 20:15 UTC on 1 July is 22:15 in Berlin summer time, as the expected name shows.
        var summer = new DateTimeOffset(2024, 7, 1, 20, 15, 0, TimeSpan.Zero);

        Assert.Equal("Das_ Erste_2024-07-01_22-15-00.mp4", RecordingFiles.FileName(RecordingFiles.DefaultPattern, "Das: Erste", "x", summer));
        // 23:30 UTC on 31 December is already 1 January in Berlin. The slash and the trailing tab
        // each become "_".
        Assert.Equal("Tatort 1_2_ - 2024-01-01.mp4", RecordingFiles.FileName("{sendung} - {datum}", "x", "Tatort 1/2\t", new DateTimeOffset(2023, 12, 31, 23, 30, 0, TimeSpan.Zero)));
        // Windows device names such as CON and nul are prefixed with "_", even when they carry an
        // extension.
        Assert.Equal("_CON.mp4", RecordingFiles.FileName("{sendung}", "x", "CON", summer));
        Assert.Equal("_nul.x.mp4", RecordingFiles.FileName("{sendung}", "x", "nul.x", summer));
        // A title of only spaces and dots falls back to "Aufnahme".
        Assert.Equal("Aufnahme.mp4", RecordingFiles.FileName("{sendung}", "x", " ... ", summer));
        var cut = RecordingFiles.FileName("{sendung}", "x", new string('a', 139) + "😀", summer);
        // The expected name keeps the 139 letters and drops the emoji entirely, so no half of its
        // surrogate pair remains.
        Assert.Equal(new string('a', 139) + ".mp4", cut);
        // The day folder uses the Berlin date as well.
        Assert.Equal(Path.Combine("/rec", "2024-01-01"), RecordingFiles.DayDirectory("/rec", new DateTimeOffset(2023, 12, 31, 23, 30, 0, TimeSpan.Zero)));
    }

    [Theory]
    [InlineData("")]
    [InlineData("{sender}/{datum}")]
    [InlineData("{titel}")]
    [InlineData("a:b")]
    public void FileNamePatternsRejectPathCharactersAndUnknownTokens(string pattern)
    {
        // The cases are an empty pattern, a slash, the unknown token `{titel}` and a colon.
        Assert.Throws<InvalidDataException>(() => RecordingFiles.ValidatePattern(pattern));
    }

    [Fact]
    public void ReservedPathsNeverCollide()
    {
        using var dir = new TempDir();
        var day = Path.Combine(dir.Path, "2024-07-01");

        var first = RecordingFiles.ReservePath(day, "ZDF.mp4");
        var second = RecordingFiles.ReservePath(day, "ZDF.mp4");

        // The second reservation gets a `_2` suffix. The file is created at once, so a later
        // reservation would see it as taken.
        Assert.Equal([Path.Combine(day, "ZDF.mp4"), Path.Combine(day, "ZDF_2.mp4")], new[] { first, second });
        Assert.True(File.Exists(second));
        // A relative directory and a name that climbs out of the day folder are both refused.
        Assert.Throws<InvalidDataException>(() => RecordingFiles.ReservePath("relative", "ZDF.mp4"));
        Assert.Throws<InvalidDataException>(() => RecordingFiles.ReservePath(day, "../ZDF.mp4"));
    }

    /// <summary>
    /// The PID used for video packets. The PMT table bytes refer to it.
    /// </summary>
    private const int Video = 0x101;

    /// <summary>
    /// Builds one 188-byte transport packet filled with 0xFF. It writes the 0x47 sync byte, sets
    /// the payload-unit-start flag and the 13-bit PID, and marks payload only (0x10) or adaptation
    /// field plus payload (0x30). An adaptation field is preceded by its length byte.
    /// </summary>
    private static byte[] Packet(int pid, bool start, byte[] payload, byte[]? adaptation = null)
    {
        var packet = Enumerable.Repeat((byte)0xFF, 188).ToArray();
        packet[0] = 0x47;
        packet[1] = (byte)((start ? 0x40 : 0) | (pid >> 8));
        packet[2] = (byte)pid;
        packet[3] = (byte)(adaptation is null ? 0x10 : 0x30);
        var offset = 4;
        if (adaptation is not null)
        {
            packet[4] = (byte)adaptation.Length;
            adaptation.CopyTo(packet, 5);
            offset = 5 + adaptation.Length;
        }
        payload.CopyTo(packet, offset);
        return packet;
    }

    /// <summary>
    /// A fixed PAT table on PID 0.
    /// </summary>
    private static byte[] Pat() => Packet(0, true, [0, 0, 0xB0, 13, 0, 1, 0xC1, 0, 0, 0, 1, 0xE1, 0x00, 0, 0, 0, 0]);

    /// <summary>
    /// A fixed PMT table on PID 0x100.
    /// </summary>
    private static byte[] Pmt() => Packet(0x100, true, [0, 2, 0xB0, 18, 0, 1, 0xC1, 0, 0, 0xE1, 0x01, 0xF0, 0, 27, 0xE1, 0x01, 0xF0, 0, 0, 0, 0, 0]);

    /// <summary>
    /// A PES header carrying a 33-bit PTS in the five-byte form with marker bits, followed by a
    /// start code. The byte after the start code depends on `keyframe`.
    /// </summary>
    private static byte[] Pes(long pts, bool keyframe) => Packet(Video, true,
    [
        0, 0, 1, 0xE0, 0, 0, 0x80, 0x80, 5,
        (byte)(0x21 | ((pts >> 29) & 0x0E)), (byte)(pts >> 22), (byte)(((pts >> 14) & 0xFE) | 1), (byte)(pts >> 7), (byte)(((pts << 1) & 0xFE) | 1),
        0, 0, 0, 1, (byte)(keyframe ? 0x65 : 0x41),
    ]);

    private static byte[] Join(params byte[][] packets) => packets.SelectMany(packet => packet).ToArray();

    [Fact]
    public void PrebufferKeepsTenSecondsFromAKeyframe()
    {
        var buffer = new TransportStreamPrebuffer();
        Assert.Null(buffer.Snapshot());

        // The second argument to `Append` is arrival time in milliseconds. PTS values are at 90
        // kHz, so 90_000 is one second. Data before the first keyframe is dropped.
        buffer.Append(Join(Pat(), Pmt(), Pes(1_000, false)), 0);
        Assert.False(buffer.Ready);
        buffer.Append(Join(Pat(), Pes(90_000, true)), 1_000);
        buffer.Append(Join(Pat(), Pes(180_000, false)), 5_000);
        buffer.Append(Join(Pat(), Pes(1_350_000, true)), 15_000);
        Assert.True(buffer.Ready);
        var clip = buffer.Snapshot()!;
        Assert.Equal((1_000L, 90_000L, 1_350_000L), (clip.StartedAt, clip.FirstTimestamp, clip.LatestTimestamp));
        // Three appends of two packets each remain, from the keyframe at 1_000 ms onward.
        Assert.Equal(3 * 2 * 188, clip.Chunks.Sum(chunk => chunk.Length));

        // Once a newer keyframe is ten seconds old, everything before it is dropped ...
        buffer.Append(Join(Pat(), Pes(1_800_000, false)), 26_000);
        Assert.Equal(15_000, buffer.Snapshot()!.StartedAt);
        // ... but never past what playback still needs.
        var held = new TransportStreamPrebuffer();
        held.Append(Join(Pat(), Pmt(), Pes(90_000, true)), 0);
        held.Append(Join(Pat(), Pes(900_000, true)), 11_000);
        // A playback position of 500_000, before the keyframe at 900_000, keeps the older data
        // from 0.
        held.Append(Join(Pat(), Pes(990_000, false)), 22_000, playbackTimestamp: 500_000);
        Assert.Equal(0, held.Snapshot()!.StartedAt);

        buffer.Clear();
        Assert.False(buffer.Ready);
        Assert.Null(buffer.Snapshot());
        Assert.Null(buffer.LatestTimestamp);
    }

    [Fact]
    public void PrebufferTimestampsStayMonotonicAcrossTheWrap()
    {
        var buffer = new TransportStreamPrebuffer();
        // PTS values are 33 bits wide, so they wrap at 2^33.
        const long wrap = 1L << 33;

        buffer.Append(Join(Pat(), Pmt(), Pes(wrap - 9_000, true)), 0);
        buffer.Append(Join(Pat(), Pes(500, false)), 100);

        // A PTS of 500 after one just below the wrap is read as 2^33 + 500, so timestamps keep
        // rising.
        Assert.Equal(wrap + 500, buffer.LatestTimestamp);
    }

    [Fact]
    public void OriginReadsTheFirstClockReferenceOfTheProgramme()
    {
        var origin = new TransportStreamOrigin();
        long pcr = 123_456_789;
        // An adaptation field with the PCR flag (0x10) set and the 33-bit PCR base split across
        // the next five bytes.
        byte[] clock = [0x10, (byte)(pcr >> 25), (byte)(pcr >> 17), (byte)(pcr >> 9), (byte)(pcr >> 1), (byte)((pcr & 1) << 7 | 0x7E), 0];

        origin.Append(Join(Packet(Video, false, [], clock), Pat(), Pmt()));
        // The clock reference is ignored until a PAT and PMT have named the programme's PID.
        Assert.Null(origin.Timestamp);
        // The next PCR on the video PID is taken. The one in the second packet, all zeros, does
        // not replace it.
        origin.Append(Join(Packet(Video, false, [], clock), Packet(Video, false, [], [0x10, 0, 0, 0, 0, 0, 0])));

        Assert.Equal(pcr, origin.Timestamp);
    }
}
