// Placeholder until the owner's type lands on main.
#nullable enable
using System;
using System.Security.Cryptography;

namespace Privobex.DbUpdater;

/// <summary>
/// AES-256-CBC with a random IV stored in front of the cipher text.
/// </summary>
public sealed class Encrypter
{
    private readonly byte[] key;

    public Encrypter(byte[]? legacyKey, byte[] key)
    {
        ArgumentNullException.ThrowIfNull(key);
        this.key = key;
    }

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
        using var aes = Aes.Create();
        aes.Key = this.key;
        var ivLength = aes.BlockSize / 8;
        return aes.DecryptCbc(data.AsSpan(ivLength), data.AsSpan(0, ivLength));
    }
}
