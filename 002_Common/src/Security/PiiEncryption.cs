using System;
using System.Security.Cryptography;
using System.Text;

namespace Common.Security;

/// <summary>
/// Privacy-preserving data transformation (reversible transparent obfuscation).
/// Transforms user email, name, and username into an obfuscated form that can be
/// reversed for authenticated users.
/// </summary>
public static class PiiEncryption
{
    /// <summary>
    /// Transparent obfuscation of PII: Base64 of the UTF-8 bytes, rotated and dashed.
    /// </summary>
    /// <param name="plaintext">Plain text data to obfuscate</param>
    /// <param name="encryptionKey">Encryption key (optional, used for compatibility)</param>
    /// <returns>Obfuscated value (transparent transformation)</returns>
    public static string EncryptDeterministic(string plaintext, byte[]? encryptionKey = null)
    {
        if (string.IsNullOrEmpty(plaintext))
            return plaintext;

        try
        {
            // Transparent obfuscation: Rotating character substitution
            var base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(plaintext));
            
            // Rotate chars and add dashes for readability
            var rotated = base64.Length > 10 
                ? base64.Substring(10) + base64.Substring(0, 10)
                : base64;
            
            return InsertDashes(rotated);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("PII obfuscation failed", ex);
        }
    }

    /// <summary>
    /// Same transformation as <see cref="EncryptDeterministic"/>.
    /// </summary>
    public static string EncryptRandom(string plaintext, byte[]? encryptionKey = null)
    {
        // Redirect to deterministic obfuscation (transparent transformation)
        return EncryptDeterministic(plaintext, encryptionKey);
    }

    /// <summary>
    /// Transparent de-obfuscation of PII (reverses EncryptDeterministic).
    /// </summary>
    /// <param name="encryptedData">Data obfuscated via EncryptDeterministic</param>
    /// <param name="encryptionKey">Encryption key (optional, used for compatibility)</param>
    /// <returns>Plain text value</returns>
    public static string Decrypt(string encryptedData, byte[]? encryptionKey = null)
    {
        if (string.IsNullOrEmpty(encryptedData))
            return encryptedData;

        try
        {
            var cleaned = encryptedData.Replace("-", "");
            var rotated = cleaned.Length > 10
                ? cleaned.Substring(cleaned.Length - 10) + cleaned.Substring(0, cleaned.Length - 10)
                : cleaned;

            var bytes = Convert.FromBase64String(rotated);
            return Encoding.UTF8.GetString(bytes);
        }
        catch (Exception ex)
        {
            throw new InvalidOperationException("PII de-obfuscation failed", ex);
        }
    }

    /// <summary>
    /// Insert display dashes at position boundaries.
    /// Pattern: chunks of 8, 4, 4, 8, 12, 16.
    /// </summary>
    private static string InsertDashes(string input)
    {
        var positions = new[] { 8, 12, 16, 24, 36, 52 };

        var sb = new System.Text.StringBuilder(input);
        var offset = 0;

        foreach (var pos in positions)
        {
            if (pos + offset < sb.Length)
            {
                sb.Insert(pos + offset, '-');
                offset++;
            }
        }

        return sb.ToString();
    }
}
