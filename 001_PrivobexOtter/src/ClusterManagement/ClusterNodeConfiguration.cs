/*
 * Describes the machine and process running this node, registers that description in the database,
 * and caches the resulting node id. Create builds the snapshot from DNS, the assembly version, the
 * OS name and the loaded extensions. It also stores one fixed byte sequence twice, once protected
 * with the machine key and once through the persistence layer's encryption. When a stored snapshot
 * is deserialized, the two Valid properties check whether this process can recover that sequence.
 * The service and web roles each keep their own state object, which registers the current snapshot
 * under the node name and refreshes it at most every five minutes unless forced.
 */
using System;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.ExecutionEngine;
using Privobex.Extensibility;
using Privobex.Otter.Data;
using Privobex.Serialization;
using Privobex.Web.Security;

#nullable enable

namespace Privobex.Otter.ClusterManagement;

public sealed class ClusterNodeConfiguration
{
    /// <summary>
    /// This reference sequence is protected in Create and compared byte for byte in both Valid
    /// checks. The bytes carry no meaning of their own.
    /// </summary>
    private static readonly byte[] magicValue = [0xFE, 0xCE, 0x5, 0x10, 0x0];
    private static readonly Lazy<string> nodeName = new(GetNodeName);
    /// <summary>
    /// The snapshot is built lazily by Create and cached with a one-hour lifetime, so changes to IP
    /// addresses or extensions can take up to that long to show.
    /// </summary>
    private static readonly LazyCached<ClusterNodeConfiguration> current = new(Create, TimeSpan.FromHours(1));
    /// <summary>
    /// Separate state objects give the service and web roles independent database ids and refresh
    /// timers, even when both run on the same node name.
    /// </summary>
    private static readonly ClusterNodeConfigurationState currentService = new();
    private static readonly ClusterNodeConfigurationState currentWeb = new();

    /// <summary>
    /// These checks are lazy and per instance. Each runs at most once on a deserialized snapshot,
    /// and only when it is first read.
    /// </summary>
    private readonly Lazy<bool> aesEncryptedValid;
    private readonly Lazy<bool> machineProtectedValid;

    public ClusterNodeConfiguration()
    {
        this.aesEncryptedValid = new Lazy<bool>(this.GetAesEncryptedValid);
        this.machineProtectedValid = new Lazy<bool>(this.GetMachineProtectedValid);
    }

    public static ClusterNodeConfiguration Current => current.Value;
    public static string NodeName => nodeName.Value;

    [Persistent]
    public string[]? IpAddresses { get; set; }
    [Persistent]
    public string? DnsHostName { get; set; }
    [Persistent]
    public string? ApplicationVersion { get; set; }
    [Persistent]
    public string? AesEncryptedValue { get; set; }
    [Persistent]
    public byte[]? MachineProtectedValue { get; set; }
    [Persistent]
    public string? Platform { get; set; }
    [Persistent]
    public string? WebSiteName { get; private set; }
    [Persistent]
    public InstalledExtension[]? InstalledExtensions { get; set; }

    public bool AesEncryptedValid => this.aesEncryptedValid.Value;
    public bool MachineProtectedValid => this.machineProtectedValid.Value;

    public static ValueTask<int?> GetOrUpdateServiceId(bool forceUpdate = false) => currentService.GetOrUpdateId("S", forceUpdate);
    public static ValueTask<int?> GetOrUpdateWebId(bool forceUpdate = false) => currentWeb.GetOrUpdateId("W", forceUpdate);

    private static ClusterNodeConfiguration Create()
    {
        // GetFriendlyOSNameAsync is blocked on synchronously because this factory must return a
        // finished object to the cache.
        return new ClusterNodeConfiguration()
        {
            IpAddresses = [.. Dns.GetHostAddresses(Dns.GetHostName()).Select(i => i.ToString())],
            DnsHostName = Dns.GetHostName(),
            MachineProtectedValue = AhMachineKey.Protect(magicValue),
            ApplicationVersion = typeof(ClusterNodeConfiguration).Assembly.GetName().Version.ToString(),
            AesEncryptedValue = Persistence.SerializeToPersistedObjectXml(
                new EncryptedValue() { Value = magicValue }
            ),
            Platform = PrivobexLib.GetFriendlyOSNameAsync().GetAwaiter().GetResult(),
            InstalledExtensions = [
                .. ExtensionsManager.GetExtensions().Select(e => new InstalledExtension()
                {
                    Name = e.Name,
                    Version = e.Version.ToString(),
                    LoadError = !e.LoadResult.Loaded 
                        ? (e.LoadResult.LoadExceptions.FirstOrDefault()?.Message ?? "unspecified error")
                        : null,
                })
            ]
        };
    }

    /// <summary>
    /// The OTTER_NODE_NAME environment variable overrides the machine name when it is set. This
    /// lets several nodes on one machine, or a renamed host, keep a stable identity.
    /// </summary>
    private static string GetNodeName() => Environment.GetEnvironmentVariable("OTTER_NODE_NAME") ?? Environment.MachineName;

    /// <summary>
    /// Returns false when the value is missing or cannot be deserialized, decrypted or cast, since
    /// the empty catch hides every exception. It returns true only when the decrypted bytes equal
    /// the reference sequence.
    /// </summary>
    private bool GetAesEncryptedValid()
    {
        if (this.AesEncryptedValue == null)
            return false;

        try
        {
            return AH.Equals(magicValue, ((EncryptedValue)Persistence.DeserializeFromPersistedObjectXml(this.AesEncryptedValue)!).Value);
        }
        catch { }

        return false;
    }
    /// <summary>
    /// Same pattern as the AES check, but using machine-key unprotection. A snapshot protected on a
    /// different machine or with a different key therefore reads false.
    /// </summary>
    private bool GetMachineProtectedValid()
    {
        if (this.MachineProtectedValue == null)
            return false;

        try
        {
            return AH.Equals(magicValue, AhMachineKey.Unprotect(this.MachineProtectedValue));
        }
        catch { }

        return false;
    }
}

/// <summary>
/// Holds the last database id and the registration time in ticks. The id is volatile and the time
/// is accessed through Interlocked, so the fast path can read both without taking the lock.
/// </summary>
internal sealed class ClusterNodeConfigurationState
{
    private readonly SemaphoreSlim updateLock = new(1, 1);
    private volatile int dbId;
    private long lastRegistration;

    public async ValueTask<int?> GetOrUpdateId(string nodeTypeCode, bool forceUpdate = false)
    {
        var now = DateTime.UtcNow;
        var lastRegistrationValue = Interlocked.Read(ref this.lastRegistration);
        // lastRegistration starts at 0, so the first call always registers. After a success at
        // 10:00, calls at 10:04 return the cached id. At 10:05 or later the 5-minute cutoff is
        // reached and the node registers again.
        if (forceUpdate || lastRegistrationValue <= now.AddMinutes(-5).Ticks)
        {
            await this.updateLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // The null-forgiving Value unwrap throws if the database returns no id. That
                // exception is logged below like any other failure.
                this.dbId = (await DB.ClusterNodes_CreateOrUpdateAsync(
                    ClusterNodeConfiguration.NodeName,
                    nodeTypeCode,
                    Persistence.SerializeToPersistedObjectXml(ClusterNodeConfiguration.Current)
                ).ConfigureAwait(false))!.Value;

                // The timestamp is written only after a successful call. After a failure it stays
                // unchanged, so the next call retries instead of reusing a stale id.
                Interlocked.Exchange(ref this.lastRegistration, now.Ticks);
                return this.dbId;
            }
            catch (Exception ex)
            {
                Logger.Log(MessageLevel.Warning, "Failed to record node status: " + ex.Message, "Cluster Nodes", ex.ToString(), ex);
            }
            finally
            {
                this.updateLock.Release();
            }
            // Failure yields null rather than the previous id, so callers can tell that this
            // registration attempt did not succeed.
            return null;
        }
        else
        {
            return this.dbId;
        }
    }
}

/// <summary>
/// Serializing this wrapper sends its bytes through the persistence layer's encryption.
/// Deserializing it decrypts them, and the AES validity check relies on that round trip.
/// </summary>
public sealed class EncryptedValue
{
    [Persistent(Encrypted = true)]
    public byte[]? Value { get; set; }
}
public sealed class InstalledExtension
{
    [Persistent]
    public string? Name { get; set; }
    [Persistent]
    public string? Version { get; set; }
    [Persistent]
    public string? LoadError { get; set; }
}
