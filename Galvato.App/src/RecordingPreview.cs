/*
 * Builds a preview of a video file: duration, frame size, codec and, optionally, a still frame. It
 * uses the ffprobe and ffmpeg executables from the app's tools folder and caches the results on
 * disk under a key made from the path, length and write time. LoadAsync lets one load run at a
 * time. It reads or probes metadata into a JSON cache file, extracts a missing thumbnail into a
 * JPEG cache file, then decodes that JPEG into a frozen bitmap. RunAsync starts a tool, drains its
 * output and kills it on timeout or cancellation.
 */
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows.Media.Imaging;

namespace Galvato.App;

public sealed record RecordingPreview(BitmapSource? Image, double Seconds, long Bytes, int Width = 0, int Height = 0, string Codec = "")
{
    /// <summary>
    /// One slot shared by every caller, so at most one probe or frame extraction runs at any
    /// moment.
    /// </summary>
    static readonly SemaphoreSlim Gate = new(1, 1);
    sealed record PreviewMetadata(double Seconds = 0, int Width = 0, int Height = 0, string Codec = "");

    public static async Task<RecordingPreview> LoadAsync(string path, string cache, CancellationToken token, bool loadImage = true, int imageWidth = 960)
    {
        await Gate.WaitAsync(token);
        try
        {
        return await Task.Run(async () =>
        {
            var info = new FileInfo(path);
            // A missing file yields an empty preview with zero seconds and zero bytes, and nothing
            // is written to the cache.
            if (!info.Exists) return new RecordingPreview(null, 0, 0);
            var bytes = info.Length;
            // Editing the file changes its length or write time and so its key, which means stale
            // cache entries are never read.
            var key = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(path + "|" + bytes + "|" + info.LastWriteTimeUtc.Ticks + "|focus-v1")));
            Directory.CreateDirectory(cache);
            var imagePath = System.IO.Path.Combine(cache, key + ".jpg");
            var metadataPath = System.IO.Path.Combine(cache, key + ".json");
            var metadata = new PreviewMetadata();
            if (File.Exists(metadataPath))
            {
                // Unparsable or null JSON keeps the defaults, which forces a fresh probe below.
                try { metadata = JsonSerializer.Deserialize<PreviewMetadata>(await File.ReadAllTextAsync(metadataPath, token)) ?? metadata; }
                catch (JsonException) { }
            }
            // Cached metadata counts only when its duration is positive, so a file whose probe
            // found no duration is probed again on every call.
            if (metadata.Seconds <= 0)
            {
            // RunAsync returns an empty string on a nonzero exit code; parsing that throws
            // JsonException, which is caught, leaving the defaults and writing no cache file.
            var json = await RunAsync("ffprobe", ["-v", "error", "-select_streams", "v:0", "-show_entries", "format=duration:stream=width,height,codec_name", "-of", "json", path], token);
            try
            {
                using var document = JsonDocument.Parse(json);
                var root = document.RootElement;
                double duration = 0;
                if (root.TryGetProperty("format", out var format) && format.TryGetProperty("duration", out var durationElement))
                {
                    // The duration arrives as a string and is parsed with the invariant culture so
                    // "12.5" reads the same in every locale; a failed parse leaves 0.
                    double.TryParse(durationElement.GetString(), CultureInfo.InvariantCulture, out duration);
                }
                int videoWidth = 0, videoHeight = 0;
                string codec = "";
                if (root.TryGetProperty("streams", out var streams) && streams.GetArrayLength() > 0)
                {
                    var stream = streams[0];
                    if (stream.TryGetProperty("width", out var width)) width.TryGetInt32(out videoWidth);
                    if (stream.TryGetProperty("height", out var height)) height.TryGetInt32(out videoHeight);
                    if (stream.TryGetProperty("codec_name", out var codecElement)) codec = codecElement.GetString() ?? "";
                }
                metadata = new PreviewMetadata(duration, videoWidth, videoHeight, codec);
                await File.WriteAllTextAsync(metadataPath, JsonSerializer.Serialize(metadata), token);
            }
            catch (JsonException) { }
            }
            var seconds = metadata.Seconds;
            if (loadImage && !File.Exists(imagePath))
            {
                var temporary = imagePath + ".tmp.jpg";
                try
                {
                    // The frame is taken a quarter into the video, capped at 5 s: an 8 s file
                    // seeks to 2, a 60 s file to 5, and an unknown duration to 0. The frame is
                    // letterboxed into 960x540.
                    await RunAsync("ffmpeg", [
                    "-hide_banner", "-loglevel", "error", "-nostdin", "-y", "-ss", Math.Min(5, Math.Max(0, seconds / 4)).ToString(CultureInfo.InvariantCulture),
                    "-i", path, "-frames:v", "1", "-vf", "scale=960:540:force_original_aspect_ratio=decrease,pad=960:540:(ow-iw)/2:(oh-ih)/2",
                    "-threads", "1",
                    temporary], token);
                    // Writing to a temporary name and then moving means a partial JPEG never sits
                    // under the cache name; the finally block removes any leftover file.
                    if (File.Exists(temporary)) File.Move(temporary, imagePath, true);
                }
                finally { if (File.Exists(temporary)) File.Delete(temporary); }
            }
            BitmapImage? image = null;
            if (loadImage && File.Exists(imagePath))
            {
                await using var stream = File.OpenRead(imagePath);
                image = new BitmapImage();
                image.BeginInit();
                // OnLoad reads the whole stream during EndInit, so disposing the stream afterwards
                // is fine, and Freeze lets the UI thread use a bitmap built on a pool thread.
                image.CacheOption = BitmapCacheOption.OnLoad;
                // A requested width of 2000 decodes at 960; a width of 100 decodes at 160.
                image.DecodePixelWidth = Math.Clamp(imageWidth, 160, 960);
                image.StreamSource = stream;
                image.EndInit();
                image.Freeze();
            }
            return new RecordingPreview(image, seconds, bytes, metadata.Width, metadata.Height, metadata.Codec);
        }, token);
        }
        finally { Gate.Release(); }
    }

    internal static async Task<string> RunAsync(string name, string[] arguments, CancellationToken token, TimeSpan? limit = null)
    {
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The default limit is 20 seconds, and because the source is linked, caller cancellation
        // also stops the tool.
        timeout.CancelAfter(limit ?? TimeSpan.FromSeconds(20));
        var psi = new ProcessStartInfo(System.IO.Path.Combine(AppContext.BaseDirectory, "tools", name + ".exe")) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in arguments) psi.ArgumentList.Add(argument);
        using var process = Process.Start(psi) ?? throw new IOException("Vorschau konnte nicht erstellt werden.");
        try
        {
            // Lowering the priority fails if the process has already exited, so it is best effort.
            try { process.PriorityClass = ProcessPriorityClass.BelowNormal; }
            catch (InvalidOperationException) { }
            catch (System.ComponentModel.Win32Exception) { }
            // Both pipes are drained concurrently with the wait; if the tool fills an unread pipe
            // buffer it blocks and the wait only ends at the timeout.
            var output = process.StandardOutput.ReadToEndAsync(timeout.Token);
            var error = process.StandardError.ReadToEndAsync(timeout.Token);
            await process.WaitForExitAsync(timeout.Token);
            await error;
            // Error output is read only to keep its pipe drained; standard output is returned only
            // for exit code 0.
            return process.ExitCode == 0 ? await output : "";
        }
        finally
        {
            // On timeout or cancellation, the whole process tree is killed and awaited before the
            // process object is disposed.
            if (!process.HasExited) { process.Kill(true); await process.WaitForExitAsync(); }
        }
    }
}
