/*
 * Caches the result of ChannelBundles.Build on disk, keyed by a SHA-256 fingerprint of the alias
 * map, the channel list and the loaded ChannelBundles module. Build hashes the inputs, tries Read
 * on the matching file and, on a miss, groups the channels and passes the result to Write. Files
 * store channels as indices into the current list rather than as copies, so a hit rebuilds bundles
 * from the caller's own Channel objects. Any read or write failure only leads to recomputing.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Galvato.Core;

/// <summary>Speichert berechnete Senderbündel geschützt zwischen, abhängig vom Fingerabdruck der Senderliste.</summary>
public sealed class ChannelBundleCache(string directory)
{
    public Channel[] Build(Channel[] channels, IReadOnlyDictionary<string, string> aliases,
        CancellationToken token)
    {
        // The fingerprint both names the file and is stored inside it, so Read can reject a file
        // whose contents do not belong to these inputs.
        var fingerprint = Fingerprint(channels, aliases, token);
        // The name is 64 hex characters plus ".dat". Write's pruning matches that extension, and
        // its temporary files end in ".tmp", so they are not counted.
        var path = Path.Combine(directory,
            Convert.ToHexString(fingerprint) + ".dat");
        if (Read(path, channels, fingerprint, token) is { } cached) return cached;
        var built = ChannelBundles.Build(channels, token);
        Write(path, channels, built, fingerprint, token);
        return built;
    }

    private static byte[] Fingerprint(Channel[] channels,
        IReadOnlyDictionary<string, string> aliases, CancellationToken token)
    {
        using var hash = SHA256.Create();
        // Everything written goes into the hash transform and is then discarded, so the
        // fingerprint is computed without buffering the serialized inputs.
        using var stream = new CryptoStream(Stream.Null, hash, CryptoStreamMode.Write);
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            // Including the module version id makes files written by another version of the
            // grouping code miss instead of returning stale bundles.
            writer.Write(typeof(ChannelBundles).Module.ModuleVersionId.ToByteArray());
            writer.Write(aliases.Count);
            // Ordinal key order makes the hash independent of the dictionary's enumeration order.
            // BinaryWriter's length prefixes keep "AB","C" distinct from "A","BC".
            foreach (var pair in aliases.OrderBy(pair => pair.Key, StringComparer.Ordinal))
            {
                writer.Write(pair.Key);
                writer.Write(pair.Value);
            }
            // Channels are hashed in list order because the stored indices only mean something for
            // the same order.
            writer.Write(channels.Length);
            foreach (var channel in channels)
            {
                token.ThrowIfCancellationRequested();
                writer.Write(channel.Name);
                writer.Write(channel.Group);
                writer.Write(channel.Url);
            }
        }
        // This call finalizes the SHA-256 computation, and Hash is only set after it.
        stream.FlushFinalBlock();
        return hash.Hash!;
    }

    private static Channel[]? Read(string path, Channel[] channels,
        byte[] fingerprint, CancellationToken token)
    {
        // Stored indices are checked against the current list; an out-of-range index throws
        // InvalidDataException, which the catch below turns into a cache miss.
        Channel At(int index) =>
            (uint)index < (uint)channels.Length
                ? channels[index] : throw new InvalidDataException("Ungültiger Sendercache.");
        byte[]? payload = null;
        try
        {
            payload = ProtectedPayload.Unprotect(File.ReadAllBytes(path));
            using var reader = new BinaryReader(new MemoryStream(payload, false), Encoding.UTF8);
            // The layout is version 1, the 32-byte fingerprint and the bundle count, then for each
            // bundle the representative index and variant count, plus the name and variant indices
            // for real bundles.
            if (reader.ReadInt32() != 1 ||
                !reader.ReadBytes(32).AsSpan().SequenceEqual(fingerprint)) return null;
            int count = reader.ReadInt32();
            // A bundle list can never be longer than the channel list, so a larger count marks a
            // corrupt file before anything is allocated.
            if (count < 0 || count > channels.Length) return null;
            var result = new Channel[count];
            for (int i = 0; i < result.Length; i++)
            {
                token.ThrowIfCancellationRequested();
                var representative = At(reader.ReadInt32());
                int variants = reader.ReadInt32();
                if (variants < 0 || variants > channels.Length) return null;
                // Zero mirrors Write, which stores 0 for a channel whose Variants is null.
                if (variants == 0) result[i] = representative;
                else
                {
                    string name = reader.ReadString();
                    var group = new Channel[variants];
                    for (int v = 0; v < group.Length; v++) group[v] = At(reader.ReadInt32());
                    // Rebuilds exactly what Build produces: a copy of the first member carrying
                    // the bundle name and the ordered members.
                    result[i] = representative with { Name = name, Variants = group };
                }
            }
            // Leftover bytes after the last bundle are treated as corruption.
            return reader.BaseStream.Position == reader.BaseStream.Length ? result : null;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or CryptographicException or ArgumentException or InvalidDataException) { return null; }
        finally { if (payload != null) CryptographicOperations.ZeroMemory(payload); }
    }

    private void Write(string path, Channel[] channels, Channel[] result,
        byte[] fingerprint, CancellationToken token)
    {
        byte[]? payload = null;
        // A unique temporary name followed by a replacing move means a concurrent Read sees either
        // the old file or the complete new one.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            var indices = new Dictionary<Channel, int>(
                ReferenceEqualityComparer.Instance);
            // Reference identity with TryAdd maps each Channel object to its first position, so
            // equal-valued records at different positions stay distinct.
            for (int i = 0; i < channels.Length; i++) indices.TryAdd(channels[i], i);
            using (var buffer = new MemoryStream())
            using (var writer = new BinaryWriter(buffer, Encoding.UTF8, true))
            {
                writer.Write(1);
                writer.Write(fingerprint);
                writer.Write(result.Length);
                foreach (var bundle in result)
                {
                    token.ThrowIfCancellationRequested();
                    var variants = bundle.Variants;
                    // For a bundle, the smallest member index is stored. Build's first member is
                    // the earliest one met in list order, so it has exactly that index.
                    writer.Write(variants == null
                        ? indices[bundle]
                        : variants.Min(member => indices[member]));
                    writer.Write(variants?.Length ?? 0);
                    if (variants != null)
                    {
                        writer.Write(bundle.Name);
                        foreach (var variant in variants) writer.Write(indices[variant]);
                    }
                }
                payload = buffer.ToArray();
            }
            var protectedPayload = ProtectedPayload.Protect(payload, compress: true);
            Directory.CreateDirectory(directory);
            File.WriteAllBytes(temporary, protectedPayload);
            File.Move(temporary, path, overwrite: true);
            // Keeps the 16 most recently written .dat files in the directory and deletes the older
            // ones.
            foreach (var file in new DirectoryInfo(directory).EnumerateFiles("*.dat")
                                      .OrderByDescending(file => file.LastWriteTimeUtc)
                                      .Skip(16)) file.Delete();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or CryptographicException) { }
        finally
        {
            if (payload != null) CryptographicOperations.ZeroMemory(payload);
            // After a successful move the temporary file no longer exists and this does nothing.
            // After a failure it removes the partial file.
            try { File.Delete(temporary); } catch (Exception ex) when (
                ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
