using System;
using System.Security.Cryptography;

#nullable enable

namespace Privobex.DbUpdater;

/// <summary>
/// AES-CBC with a random IV stored in front of the cipher text. Values encrypted with a previous
/// (legacy) key can still be decrypted when that key is given.
/// </summary>
public sealed class Encrypter
{
    private readonly byte[]? legacyKey;
    private readonly byte[] key;

    public Encrypter(byte[]? legacyKey, byte[] key)
    {
        ArgumentNullException.ThrowIfNull(key);
        this.legacyKey = legacyKey;
        this.key = key;
    }

    /// <summary>
    /// The product's encrypter; null when no encryption key is configured.
    /// </summary>
    public static Encrypter? Default { get; set; }

    public byte[] Encrypt(byte[] data)
    {
        using var aes = Aes.Create();
        aes.Key = this.key;
        aes.GenerateIV();
        var cipher = aes.EncryptCbc(data, aes.IV);
        var result = new byte[aes.IV.Length + cipher.Length];
        aes.IV.CopyTo(result, 0);
        cipher.CopyTo(result, aes.IV.Length);
        return result;
    }

    public byte[] Decrypt(byte[] data)
    {
        try
        {
            return Decrypt(data, this.key);
        }
        catch (CryptographicException) when (this.legacyKey is not null)
        {
            return Decrypt(data, this.legacyKey);
        }
    }

    private static byte[] Decrypt(byte[] data, byte[] key)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        var ivLength = aes.BlockSize / 8;
        return aes.DecryptCbc(data.AsSpan(ivLength), data.AsSpan(0, ivLength));
    }
}
