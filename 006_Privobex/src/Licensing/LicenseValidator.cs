#nullable enable
using System;
using System.Buffers.Binary;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Privobex.Licensing;

/// <summary>
/// Checks license keys and activation codes. A key is base64url text of a 9-byte payload (format version, license type, flags,
/// maximum servers, expiry and issue days since 2000-01-01) followed by the issuer's ECDSA P-256 signature of the payload;
/// an activation code is the issuer's signature of the key and the machine's <see cref="MachineUID"/>. Only a signature
/// that one of the issuer's public keys verifies is accepted.
/// </summary>
public static class LicenseValidator
{
    private const byte FormatVersion = 1;
    private const int PayloadLength = 9;
    private const int SignatureLength = 64;
    private static readonly TimeSpan ActivationGracePeriod = TimeSpan.FromDays(30);
    /// <summary>
    /// Key days count from here; 366 days is one year later, since 2000 was a leap year.
    /// </summary>
    private static readonly DateTime Epoch = new(2000, 1, 1, 0, 0, 0, DateTimeKind.Utc);

    /// <summary>
    /// The issuer's public keys (SubjectPublicKeyInfo). None is distributed with this build, so no key or code verifies.
    /// </summary>
    private static readonly byte[][] issuerPublicKeys = [];

    /// <summary>
    /// Computed once per process, so a host rename takes effect only after a restart.
    /// </summary>
    private static readonly Lazy<string> machineUid = new(ComputeMachineUid);

    /// <summary>
    /// Identifies this machine for activation: a hash of the host name and the operating system's machine id.
    /// </summary>
    public static string MachineUID => machineUid.Value;

    public static LicenseDetails<OtterLicenseKey> GetOtterKeyStatus(string? licenseKey, string? activationCode)
    {
        // Trimmed, so pasted whitespace does not change the text the signatures cover.
        licenseKey = licenseKey?.Trim();
        activationCode = activationCode?.Trim();

        if (string.IsNullOrEmpty(licenseKey))
            return new(licenseKey, activationCode, null, "No license key has been entered.", false, false, false, "No license key has been entered.");

        var key = TryReadKey(licenseKey, out var problem);
        if (key == null)
            return new(licenseKey, activationCode, null, problem, false, false, false, "The license key is not valid.");

        var now = DateTime.UtcNow;
        // Expiry dates are UTC midnight, so a key is expired from the start of its expiry day.
        var expired = key.ExpiresDate != null && key.ExpiresDate.Value < now;
        var activated = !string.IsNullOrEmpty(activationCode) && ValidateActivationCode(activationCode, licenseKey);
        // Grace lasts 30 days from the issue date, only while not activated, whether or not a code
        // was entered.
        var inGracePeriod = !activated && now < key.IssuedDate + ActivationGracePeriod;

        return new(
            licenseKey,
            activationCode,
            key,
            expired ? $"The license key expired on {key.ExpiresDate:d}." : "The license key is valid.",
            expired,
            activated,
            inGracePeriod,
            activated ? "The license key is activated." : string.IsNullOrEmpty(activationCode) ? "The license key has not been activated." : "The activation code is not valid for this license key and machine."
        );
    }

    public static bool ValidateActivationCode(string? activationCode, string? licenseKey) => ValidateActivationCode(activationCode, licenseKey, MachineUID);
    public static bool ValidateActivationCode(string? activationCode, string? licenseKey, string machineUid)
    {
        // A code counts only for a key that itself verifies.
        if (string.IsNullOrWhiteSpace(activationCode) || string.IsNullOrWhiteSpace(licenseKey) || TryReadKey(licenseKey.Trim(), out _) == null)
            return false;

        var signature = TryDecode(activationCode.Trim());
        // The code signs UTF-8 of the trimmed key, '|' and the machine UID; 64 bytes is a P-256
        // signature as r followed by s.
        return signature?.Length == SignatureLength && IsSignedByIssuer(Encoding.UTF8.GetBytes(licenseKey.Trim() + "|" + machineUid), signature);
    }

    private static OtterLicenseKey? TryReadKey(string text, out string problem)
    {
        var data = TryDecode(text);
        // 73 bytes: version, license type, flags, then three big-endian 16-bit counts; byte 1 must
        // be a defined OtterLicenseType.
        if (data == null || data.Length != PayloadLength + SignatureLength || data[0] != FormatVersion || !Enum.IsDefined(typeof(OtterLicenseType), (int)data[1]))
        {
            problem = "The license key is not in a recognized format.";
            return null;
        }

        // The signature covers the 9 payload bytes only.
        if (!IsSignedByIssuer(data.AsSpan(0, PayloadLength), data.AsSpan(PayloadLength)))
        {
            problem = "The license key could not be verified.";
            return null;
        }

        // Offsets: servers at 3, expiry days at 5, issue days at 7.
        var maxServers = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(3));
        var expiresDays = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(5));
        var issuedDays = BinaryPrimitives.ReadUInt16BigEndian(data.AsSpan(7));

        problem = string.Empty;
        // Bit 0 of byte 2 marks the basic edition; 0 servers means no limit, 0 expiry days means
        // no expiry.
        return new OtterLicenseKey(
            (OtterLicenseType)data[1],
            (data[2] & 1) != 0,
            maxServers == 0 ? int.MaxValue : maxServers,
            Epoch.AddDays(issuedDays),
            expiresDays == 0 ? null : Epoch.AddDays(expiresDays)
        );
    }

    private static bool IsSignedByIssuer(ReadOnlySpan<byte> data, ReadOnlySpan<byte> signature)
    {
        // One issuer key verifying is enough; each key gets its own ECDsa because importing
        // replaces the key.
        foreach (var publicKey in issuerPublicKeys)
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(publicKey, out _);
            if (ecdsa.VerifyData(data, signature, HashAlgorithmName.SHA256))
                return true;
        }

        return false;
    }

    private static byte[]? TryDecode(string text)
    {
        // base64url to standard base64. A 73-byte key is 98 characters and gets (4 - 98 % 4) % 4 =
        // 2 '='; multiples of 4 get none.
        var s = text.Replace('-', '+').Replace('_', '/');
        s = s.PadRight(s.Length + (4 - s.Length % 4) % 4, '=');
        try
        {
            return Convert.FromBase64String(s);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    private static string ComputeMachineUid()
    {
        var machineId = string.Empty;
        if (OperatingSystem.IsWindows())
        {
            using var key = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            machineId = key?.GetValue("MachineGuid") as string ?? string.Empty;
        }

        // Linux files are read only when no Windows id was found; the first readable one wins,
        // unreadable ones are skipped.
        foreach (var path in (string[])["/etc/machine-id", "/var/lib/dbus/machine-id"])
        {
            try
            {
                if (machineId.Length == 0 && File.Exists(path))
                {
                    machineId = File.ReadAllText(path).Trim();
                    break;
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
        }

        // Upper-casing makes host-name case irrelevant, but renaming the host changes the UID and
        // voids its activation codes. Keeps 16 hash bytes: 32 hex characters.
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(Environment.MachineName.ToUpperInvariant() + "|" + machineId));
        return Convert.ToHexString(hash, 0, 16);
    }
}
