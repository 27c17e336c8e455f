/*
 * Seals bytes so that only the current Windows user can read them back. Protect optionally
 * Brotli-compresses the data and encrypts it with a fresh random AES-GCM key. It then wraps that
 * key with ProtectedData in CurrentUser scope and writes a header that is authenticated as
 * additional data. The layout is the magic, a version byte, a flags byte, the Int32 little-endian
 * wrapped-key length, the wrapped key, the Int64 little-endian original length, a 12-byte nonce, a
 * 16-byte tag, then the ciphertext. Unprotect reverses this, and input without the magic prefix is
 * handed to ProtectedData whole.
 */
using System.Security.Cryptography;
using System.Buffers.Binary;
using System.IO.Compression;

namespace Galvato.Core;

public static class ProtectedPayload
{
    const int HeaderLength = 6;
    const int NonceLength = 12;
    const int TagLength = 16;
    const byte Version = 1;
    const byte Compressed = 1;
    /// <summary>
    /// Upper bound of 2^30 bytes on the declared plaintext length, checked before any buffer is
    /// sized from it.
    /// </summary>
    const long MaxLength = 1_073_741_824;

    static ReadOnlySpan<byte> Magic => "STV2"u8;

    /// <summary>
    /// Data of HeaderLength bytes or fewer, or without the magic prefix, is treated as a plain
    /// ProtectedData blob.
    /// </summary>
    public static bool IsCompact(ReadOnlySpan<byte> data) => data.Length > HeaderLength && data[..4].SequenceEqual(Magic);

    public static byte[] Protect(ReadOnlySpan<byte> plain, bool compress)
    {
        var payload = compress ? Compress(plain) : plain.ToArray();
        var key = RandomNumberGenerator.GetBytes(32);
        try
        {
            var wrappedKey = ProtectedData.Protect(key, null, DataProtectionScope.CurrentUser);
            // The additional data holds 10 header bytes, the wrapped key and 8 length bytes; a
            // 178-byte wrapped key gives 196 bytes.
            var aad = new byte[10 + wrappedKey.Length + 8];
            Magic.CopyTo(aad);
            aad[4] = Version;
            aad[5] = compress ? Compressed : (byte)0;
            BinaryPrimitives.WriteInt32LittleEndian(aad.AsSpan(6), wrappedKey.Length);
            wrappedKey.CopyTo(aad, 10);
            // Stores the uncompressed length so Unprotect can size its output and check the
            // result.
            BinaryPrimitives.WriteInt64LittleEndian(aad.AsSpan(^8), plain.Length);
            var data = new byte[aad.Length + NonceLength + TagLength + payload.Length];
            aad.CopyTo(data, 0);
            var nonce = data.AsSpan(aad.Length, NonceLength);
            RandomNumberGenerator.Fill(nonce);
            using var gcm = new AesGcm(key, TagLength);
            // Because the header, wrapped key and length are the additional data, changing any of
            // them makes decryption fail. The ciphertext is as long as the payload.
            gcm.Encrypt(nonce, payload, data.AsSpan(aad.Length + NonceLength + TagLength), data.AsSpan(aad.Length + NonceLength, TagLength), aad);
            return data;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
            if (compress) CryptographicOperations.ZeroMemory(payload);
        }
    }

    public static byte[] Unprotect(byte[] data)
    {
        if (!IsCompact(data)) return ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
        if (data[4] != Version) throw new CryptographicException("Unsupported protected payload version.");
        // IsCompact only guarantees more than six bytes, but reading the key length needs ten.
        if (data.Length < 10) throw new CryptographicException("Invalid protected payload.");
        var keyLength = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(6));
        // The key length must be 1 to 4096, and the whole fixed part must fit, so the slices below
        // stay in range.
        if (keyLength is <= 0 or > 4096 || 10 + keyLength + 8 + NonceLength + TagLength > data.Length) throw new CryptographicException("Invalid protected payload.");
        var aadLength = 10 + keyLength + 8;
        var plainLength = BinaryPrimitives.ReadInt64LittleEndian(data.AsSpan(aadLength - 8));
        if (plainLength is < 0 or > MaxLength) throw new CryptographicException("Invalid protected payload length.");
        var key = ProtectedData.Unprotect(data.AsSpan(10, keyLength).ToArray(), null, DataProtectionScope.CurrentUser);
        var payload = data.AsSpan(aadLength + NonceLength + TagLength);
        var compacted = new byte[payload.Length];
        try
        {
            // Decrypt throws on a tag mismatch. The catch below then clears the buffer before
            // rethrowing.
            using (var gcm = new AesGcm(key, TagLength)) gcm.Decrypt(data.AsSpan(aadLength, NonceLength), payload, data.AsSpan(aadLength + NonceLength, TagLength), compacted, data.AsSpan(0, aadLength));
            if (data[5] != Compressed)
            {
                // Without compression, the ciphertext length must equal the stored length exactly.
                if (compacted.Length != plainLength) throw new CryptographicException("Invalid protected payload length.");
                return compacted;
            }
            var plain = new byte[plainLength];
            using var brotli = new BrotliStream(new MemoryStream(compacted), CompressionMode.Decompress);
            var total = 0;
            // Read may return fewer bytes than asked, so the loop runs until the buffer is full or
            // the stream ends.
            while (total < plain.Length)
            {
                var read = brotli.Read(plain, total, plain.Length - total);
                if (read <= 0) break;
                total += read;
            }
            // Both a short stream and leftover bytes after the expected length count as invalid.
            if (total != plain.Length || brotli.ReadByte() != -1)
            {
                CryptographicOperations.ZeroMemory(plain);
                throw new CryptographicException("Invalid protected payload length.");
            }
            CryptographicOperations.ZeroMemory(compacted);
            return plain;
        }
        catch
        {
            CryptographicOperations.ZeroMemory(compacted);
            throw;
        }
        finally { CryptographicOperations.ZeroMemory(key); }
    }

    static byte[] Compress(ReadOnlySpan<byte> plain)
    {
        // The initial capacity guesses one sixth of the input, with a floor of 1024, so 60000
        // bytes starts at 10000.
        using var stream = new MemoryStream(Math.Max(1024, plain.Length / 6));
        // The stream is left open and the Brotli writer is disposed first, which flushes the final
        // block before ToArray.
        using (var brotli = new BrotliStream(stream, CompressionLevel.Fastest, true)) brotli.Write(plain);
        return stream.ToArray();
    }
}
