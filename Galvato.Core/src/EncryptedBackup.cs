/*
 * Stores any JSON-serializable value as one password-encrypted file and reads it back. WriteAsync
 * derives a 32-byte key from the password and a random 16-byte salt with 600,000 PBKDF2 iterations
 * and encrypts with AES-GCM. It then writes the magic bytes, salt, 12-byte nonce, 16-byte tag and
 * ciphertext in that order. ReadAsync depends on exactly that layout at offsets 0, 16, 32, 44 and
 * 60. The magic bytes are also the associated data, so any change to them makes decryption fail.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Galvato.Core;

/// Versionierter, passwortgeschützter Sammelbehälter für vollständige Backups.
/// Schlüsselableitung per PBKDF2-SHA256, Verschlüsselung per AES-GCM.
public static class EncryptedBackup
{
    /// <summary>
    /// Caps the serialized payload; ReadAsync accepts this plus the 60-byte header.
    /// </summary>
    private const int MaximumBytes = 256 * 1024 * 1024;
    private static readonly byte[] Magic = "SimpleTVBackup1\n"u8.ToArray();

    public static async Task WriteAsync<T>(string path, T value, string password, CancellationToken token = default)
    {
        if (password.Length == 0) throw new InvalidDataException("Bitte ein Sicherungspasswort eingeben.");
        var plain = JsonSerializer.SerializeToUtf8Bytes(value);
        // Writing to a uniquely named sibling and then moving it over the target keeps an existing
        // backup intact if writing fails or is cancelled.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            if (plain.Length > MaximumBytes) throw new InvalidDataException("Die Sicherung überschreitet 256 MB.");
            var salt = RandomNumberGenerator.GetBytes(16);
            var nonce = RandomNumberGenerator.GetBytes(AesGcm.NonceByteSizes.MaxSize);
            var tag = new byte[AesGcm.TagByteSizes.MaxSize];
            var encrypted = new byte[plain.Length];
            var key = Rfc2898DeriveBytes.Pbkdf2(password, salt, 600_000, HashAlgorithmName.SHA256, 32);
            try { using var aes = new AesGcm(key, 16); aes.Encrypt(nonce, plain, encrypted, tag, Magic); }
            finally { CryptographicOperations.ZeroMemory(key); }
            // CreateNew fails rather than overwrite if the temporary name already exists.
            await using (var file = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true))
                foreach (var part in (byte[][])[Magic, salt, nonce, tag, encrypted])
                    await file.WriteAsync(part, token);
            // A cancellation after the last write still stops before the move, and the finally
            // block then removes the temporary file.
            token.ThrowIfCancellationRequested();
            File.Move(temporary, path, true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(plain);
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    public static async Task<T> ReadAsync<T>(string path, string password, CancellationToken token = default)
    {
        const int prefix = 16 + 44;
        await using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, true);
        // Rejects files without at least one ciphertext byte after the 60-byte header, and
        // oversized ones, before allocating the buffer.
        if (file.Length <= prefix || file.Length > MaximumBytes + prefix) throw new InvalidDataException("Ungültige Größe der Sicherung.");
        var data = new byte[(int)file.Length];
        await file.ReadExactlyAsync(data, token);
        if (!data.AsSpan(0, Magic.Length).SequenceEqual(Magic)) throw new InvalidDataException("Keine unterstützte Simple-TV-Sicherung.");
        var plain = new byte[data.Length - prefix];
        var key = Rfc2898DeriveBytes.Pbkdf2(password.AsSpan(), data.AsSpan(16, 16), 600_000, HashAlgorithmName.SHA256, 32);
        try
        {
            using var aes = new AesGcm(key, 16);
            // A wrong password or any altered byte fails the tag check as a
            // CryptographicException, which is translated below.
            aes.Decrypt(data.AsSpan(32, 12), data.AsSpan(prefix), data.AsSpan(44, 16), plain, Magic);
            return JsonSerializer.Deserialize<T>(plain) ?? throw new InvalidDataException("Die Sicherung enthält keine Daten.");
        }
        catch (CryptographicException) { throw new InvalidDataException("Falsches Passwort oder beschädigte Sicherung."); }
        catch (JsonException) { throw new InvalidDataException("Ungültiger Inhalt der Sicherung."); }
        finally { CryptographicOperations.ZeroMemory(key); CryptographicOperations.ZeroMemory(plain); }
    }
}
