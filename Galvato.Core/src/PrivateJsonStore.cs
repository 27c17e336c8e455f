/*
 * Persists one value of T as JSON, encrypted for the current user, in a single file. Loading
 * decrypts and deserializes; saving serializes, encrypts and replaces the file through a temporary
 * copy under a per-instance gate. In compact mode, a file found in the older format is rewritten
 * on load with its write time kept. A failed load marks the file unreadable, and with
 * keepUnreadable the next write first copies it aside. Plaintext buffers are zeroed after use.
 */
using System.Text.Json;
using System.Text.Json.Serialization.Metadata;

namespace Galvato.Core;

public sealed class PrivateJsonStore<T>
{
    private readonly string path;
    private readonly bool compact;
    private readonly JsonTypeInfo<T>? typeInfo;
    private readonly SemaphoreSlim gate = new(1, 1);
    private bool unreadable;
    private readonly bool keepUnreadable;

    public PrivateJsonStore(string path, bool compact = false, JsonTypeInfo<T>? typeInfo = null, bool keepUnreadable = false)
    { this.path = path; this.compact = compact; this.typeInfo = typeInfo; this.keepUnreadable = keepUnreadable; }

    public async Task<T?> LoadAsync(CancellationToken token = default)
    {
        // A missing file gives default, not an error.
        if (!File.Exists(path)) return default;
        try
        {
            byte[] encrypted = await File.ReadAllBytesAsync(path, token).ConfigureAwait(false);
            byte[] bytes = ProtectedPayload.Unprotect(encrypted);
            try
            {
                T? value = typeInfo is null
                    ? JsonSerializer.Deserialize<T>(bytes)
                    : JsonSerializer.Deserialize<T>(bytes, typeInfo);
                unreadable = false;
                // Migration runs only after deserialization has succeeded.
                if (compact && !ProtectedPayload.IsCompact(encrypted)) await MigrateAsync(bytes, token).ConfigureAwait(false);
                return value;
            }
            finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
        }
        catch (Exception exception) when (exception is not OperationCanceledException)
        {
            // Decryption and parse failures mark the file so the next write can preserve it;
            // cancellation does not.
            unreadable = true;
            throw;
        }
    }

    public async Task SaveAsync(T value, CancellationToken token = default)
    {
        byte[] bytes = typeInfo is null
            ? JsonSerializer.SerializeToUtf8Bytes(value)
            : JsonSerializer.SerializeToUtf8Bytes(value, typeInfo);
        try { await WriteAsync(bytes, token).ConfigureAwait(false); }
        finally { System.Security.Cryptography.CryptographicOperations.ZeroMemory(bytes); }
    }

    private async Task MigrateAsync(byte[] bytes, CancellationToken token)
    {
        try
        {
            var modified = File.GetLastWriteTimeUtc(path);
            await WriteAsync(bytes, token).ConfigureAwait(false);
            // Restores the old write time after a format-only rewrite; I/O failures are ignored
            // and the loaded value is still returned.
            File.SetLastWriteTimeUtc(path, modified);
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { }
    }

    private async Task WriteAsync(byte[] bytes, CancellationToken token)
    {
        await gate.WaitAsync(token).ConfigureAwait(false);
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The copy is taken once; the flag clears so later writes do not copy again.
            if (unreadable && keepUnreadable) { UnreadableFile.Keep(path); unreadable = false; }
            byte[] encrypted = compact
                ? ProtectedPayload.Protect(bytes, true)
                : System.Security.Cryptography.ProtectedData.Protect(bytes, null, System.Security.Cryptography.DataProtectionScope.CurrentUser);
            await File.WriteAllBytesAsync(path + ".tmp", encrypted, token).ConfigureAwait(false);
            // Writing a temporary file and moving it over the target leaves the previous file
            // intact if writing fails.
            File.Move(path + ".tmp", path, true);
        }
        finally { gate.Release(); }
    }
}

internal static class UnreadableFile
{
    public static void Keep(string path)
    {
        // The copy's name carries a UTC timestamp to the millisecond.
        if (File.Exists(path))
            File.Copy(path, path + ".corrupt-" + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", System.Globalization.CultureInfo.InvariantCulture));
    }
}
