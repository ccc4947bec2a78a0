using System.Security.Cryptography;
using System.Text;
using Microsoft.Data.Sqlite;
using SharedLib.DataTables.Diag;
using SharedLib.Helpers;

namespace SharedLib.Security;

/// <summary>
/// MetadataTable values that are protected at rest: licence keys, e-mail addresses and tokens.
/// Windows protects them with DPAPI for the machine. Where DPAPI is absent, they are encrypted
/// with AES-256 and authenticated with HMAC-SHA256 under a random key kept in the data folder.
/// An empty value is stored as it is, so that clearing a value needs no key.
/// </summary>
public static class SecureMetadata
{
    private const string DpapiPrefix = "dpapi:";
    private const string AesPrefix = "aes:";
    private const string KeyFileName = "metadata.key";
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("BrateTia.SecureMetadata");
    private static readonly object KeyGate = new();
    private static (string Path, byte[] EncryptionKey, byte[] MacKey)? _keys; // read once per key file

    public static (long? IntValue, string? TextValue) GetValueSecure(string key, SqliteConnection? connection = null)
    {
        var (intValue, textValue) = MetaData.GetValue(key, connection);
        return (intValue, Unprotect(textValue));
    }

    public static void UpdateValueSecure(string key, SqliteConnection? connection, string? value) =>
        UpdateValueSecure(key, connection, value, null);

    public static void UpdateValueSecure(string key, SqliteConnection? connection, string? value, long? intValue) =>
        MetaData.UpdateValue(key, connection, intValue, Protect(value ?? string.Empty));

    private static string Protect(string plain)
    {
        if (plain.Length == 0)
        {
            return plain;
        }

        var bytes = Encoding.UTF8.GetBytes(plain);
        if (OperatingSystem.IsWindows())
        {
            return DpapiPrefix + Convert.ToBase64String(ProtectedData.Protect(bytes, Entropy, DataProtectionScope.LocalMachine));
        }

        var (encryptionKey, macKey) = LoadKeys();
        using var aes = Aes.Create();
        aes.Key = encryptionKey;
        aes.GenerateIV();
        using var encryptor = aes.CreateEncryptor();
        var cipher = encryptor.TransformFinalBlock(bytes, 0, bytes.Length);
        var body = aes.IV.Concat(cipher).ToArray();
        using var hmac = new HMACSHA256(macKey);
        return AesPrefix + Convert.ToBase64String(hmac.ComputeHash(body).Concat(body).ToArray());
    }

    private static string? Unprotect(string? stored)
    {
        if (string.IsNullOrEmpty(stored))
        {
            return stored;
        }

        if (stored!.StartsWith(DpapiPrefix, StringComparison.Ordinal))
        {
            var protectedBytes = Convert.FromBase64String(stored.Substring(DpapiPrefix.Length));
            return Encoding.UTF8.GetString(ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.LocalMachine));
        }

        if (!stored.StartsWith(AesPrefix, StringComparison.Ordinal))
        {
            return stored; // written before values were protected
        }

        var all = Convert.FromBase64String(stored.Substring(AesPrefix.Length));
        var (encryptionKey, macKey) = LoadKeys();
        var body = all.Skip(32).ToArray();
        using var hmac = new HMACSHA256(macKey);
        if (!CryptographicOperations.FixedTimeEquals(hmac.ComputeHash(body), all.Take(32).ToArray()))
        {
            throw new CryptographicException("Protected metadata value failed its integrity check.");
        }

        using var aes = Aes.Create();
        aes.Key = encryptionKey;
        aes.IV = body.Take(16).ToArray();
        using var decryptor = aes.CreateDecryptor();
        return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(body, 16, body.Length - 16));
    }

    private static (byte[] EncryptionKey, byte[] MacKey) LoadKeys()
    {
        lock (KeyGate)
        {
            var path = Path.Combine(AppDataUtils.GetDataDirectory(), KeyFileName);
            if (_keys is { } cached && cached.Path == path)
            {
                return (cached.EncryptionKey, cached.MacKey);
            }

            if (!File.Exists(path))
            {
                var fresh = new byte[64];
                using (var rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(fresh);
                }
                File.WriteAllBytes(path, fresh);
            }

            var key = File.ReadAllBytes(path);
            _keys = (path, key.Take(32).ToArray(), key.Skip(32).Take(32).ToArray());
            return (_keys.Value.EncryptionKey, _keys.Value.MacKey);
        }
    }
}
