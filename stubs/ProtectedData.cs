// Stand-in for System.Security.Cryptography.ProtectedData (Windows DPAPI), which throws on
// other systems. Compiled into Galvato.Core only when the build does not run on Windows
// (see Galvato.Core.csproj). It keeps the CurrentUser promise with real protection: data is
// sealed with AES-GCM under a random per-user key kept in a file only the user can read.
namespace System.Security.Cryptography;

internal enum DataProtectionScope
{
    CurrentUser
}

internal static class ProtectedData
{
    const int NonceLength = 12;
    const int TagLength = 16;
    static readonly Lazy<byte[]> UserKey = new(LoadKey);

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var data = new byte[NonceLength + TagLength + userData.Length];
        RandomNumberGenerator.Fill(data.AsSpan(0, NonceLength));
        using var gcm = new AesGcm(UserKey.Value, TagLength);
        gcm.Encrypt(data.AsSpan(0, NonceLength), userData, data.AsSpan(NonceLength + TagLength), data.AsSpan(NonceLength, TagLength), optionalEntropy);
        return data;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceLength + TagLength) throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - NonceLength - TagLength];
        using var gcm = new AesGcm(UserKey.Value, TagLength);
        try
        {
            gcm.Decrypt(encryptedData.AsSpan(0, NonceLength), encryptedData.AsSpan(NonceLength + TagLength), encryptedData.AsSpan(NonceLength, TagLength), plain, optionalEntropy);
        }
        catch (AuthenticationTagMismatchException exception)
        {
            throw new CryptographicException("The data is invalid.", exception);
        }
        return plain;
    }

    static byte[] LoadKey()
    {
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), "protected-data");
        var path = Path.Combine(directory, "user.key");
        if (File.Exists(path))
        {
            var existing = File.ReadAllBytes(path);
            if (existing.Length == 32) return existing;
        }
        Directory.CreateDirectory(directory);
        var key = RandomNumberGenerator.GetBytes(32);
        var temporary = path + "." + Guid.NewGuid().ToString("N");
        using (var stream = new FileStream(temporary, new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite }))
            stream.Write(key);
        try
        {
            // A key written meanwhile by another process wins, so both use the same one.
            File.Move(temporary, path, overwrite: false);
            return key;
        }
        catch (IOException)
        {
            File.Delete(temporary);
            return File.ReadAllBytes(path);
        }
    }
}
