/*
 * Serves a scripting image as a file resource, and collects server configuration values and drift
 * flags before saving them to the database. The shim resolves its resource under a fixed scripting
 * images path and opens it through a lazily built client resource manager. Size and modified time
 * are computed once, on first access. The persistence context turns status and value callbacks
 * into calls on a shared collector. The collector keeps one entry per case-insensitive type and
 * key pair under a lock. StoreAsync then writes every entry in one database call.
 */
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Configurations;
using Privobex.Extensions.Operations.General;
using Privobex.Extensions.Scripting;
using Privobex.IO;
using static Privobex.Otter.Data.DB;
using static Privobex.Otter.Data.TableTypes;
using Privobex.Web;
using Privobex.Web.ClientResources;

#nullable enable

namespace Privobex.Extensions.Scripting
{
    public class AhEmbeddedFileResourceShim : FileResource
    {
        private readonly Lazy<long> size;
        private readonly Lazy<DateTimeOffset> modified;
        private readonly Lazy<ClientResourceManager> clientResourceManager;

        public ClientResource Resource { get; }
        public AhEmbeddedFileResourceShim(string resourceName, string contentType)
        {
            // The resource name is appended directly, so "a.png" resolves to
            // "/resources/images/scripting/a.png" in the Otter.WebApplication resource set.
            this.Resource = new ClientResource("Otter.WebApplication", "/resources/images/scripting/" + resourceName);
            // Size is read by opening a stream and taking its Length, so the Lazy wrapper limits
            // that cost to the first read of Size.
            this.size = new Lazy<long>(this.GetSize);
            this.modified = new Lazy<DateTimeOffset>(this.GetModified);
            // The manager is built on the first OpenRead and maps paths through the current HTTP
            // context; with no current context the mapper returns null.
            this.clientResourceManager = new Lazy<ClientResourceManager>(() => new ClientResourceManager("/resources", path => AhHttpContext.Current?.Server.MapPath(path)));

            this.ContentType = contentType;
        }

        public override string ContentType { get; }
        public override long Size => this.size.Value;
        public override DateTimeOffset? Modified => this.modified.Value;

        public override Stream OpenRead() => this.Resource.Open(this.clientResourceManager.Value);

        private long GetSize()
        {
            using var s = this.OpenRead();
            return s.Length;
        }

        /// <summary>
        /// This reports the last write time of the assembly holding this class, not a time for the
        /// resource itself.
        /// </summary>
        private DateTimeOffset GetModified() => File.GetLastWriteTimeUtc(typeof(AhEmbeddedFileResourceShim).Assembly.Location);
    }
}

namespace Privobex.Extensibility.Configurations
{
    public sealed class OtterConfigurationPersistenceContext : ConfigurationPersistenceContext
    {
        private readonly ServerConfigurationCollector collector;

        public OtterConfigurationPersistenceContext(ServerConfigurationCollector collector, int serverId, int executionId, int serverRoleId, ILogSink logger)
            : base(serverId, executionId, serverRoleId, logger)
        {
            this.collector = collector;
        }

        public override Task SetConfigurationStatusAsync(string typeName, string key, ConfigurationStatus status)
        {
            bool drifted;
            // Only Current and Drift become a drift flag; any other status is logged and ignored.
            if (status == ConfigurationStatus.Current)
            {
                drifted = false;
            }
            else if (status == ConfigurationStatus.Drift)
            {
                drifted = true;
            }
            else
            {
                this.Logger.LogWarning($"Cannot set configuration \"{typeName}::{key}\" to with a status of \"{status}\"; only Current and Drift are supported.");
                return Task.CompletedTask;
            }

            // The collector ignores this when no value has been stored for the key yet, so values
            // must be stored before their status is set.
            this.collector.SetStatus(typeName, key, drifted);
            return Task.CompletedTask;
        }

        public override Task StoreConfigurationValueAsync(string typeName, string key, string value)
        {
            // A value is recorded only for a server role; without one it is dropped with a
            // warning.
            if (this.ServerRoleId.HasValue)
            {
                this.collector.SetValue(typeName, key, value, this.ServerRoleId.Value);
            }
            else
            {
                this.Logger.LogWarning($"Cannot store configuration \"{typeName}::{key}\" because no server role is in context.");
            }

            return Task.CompletedTask;
        }
    }
}

namespace Privobex.Extensibility.Configurations
{
    public sealed class ServerConfigurationCollector
    {
        /// <summary>
        /// Null means no role limit; StoreAsync then passes null to the database instead of a list.
        /// </summary>
        private readonly HashSet<int>? limitCollectionToRoleIds;
        /// <summary>
        /// Keys compare without regard to case, so "Foo::Bar" and "foo::BAR" share one entry.
        /// </summary>
        private readonly Dictionary<FullConfigKey, FullConfigValue> config = [];

        public ServerConfigurationCollector(IEnumerable<int>? limitCollectionToRoleIds)
        {
            if (limitCollectionToRoleIds != null)
            {
                this.limitCollectionToRoleIds = new HashSet<int>(limitCollectionToRoleIds);
            }
        }

        public void SetValue(string typeName, string key, string value, int serverRoleId)
        {
            // The lock lets several persistence contexts write into one collector at once.
            lock (this.config)
            {
                var fkey = new FullConfigKey(typeName, key);
                if (!this.config.TryGetValue(fkey, out var fullValue))
                {
                    fullValue = new FullConfigValue(value, serverRoleId);
                    this.config.Add(fkey, fullValue);
                }

                // An existing entry is overwritten and its drift flag reset. For example,
                // SetValue, then SetStatus(true), then SetValue again leaves Drifted false until
                // the next SetStatus.
                fullValue.Value = value;
                fullValue.ServerRoleId = serverRoleId;
                fullValue.Drifted = false;
            }
        }

        public void SetStatus(string typeName, string key, bool drifted)
        {
            lock (this.config)
            {
                if (this.config.TryGetValue(new FullConfigKey(typeName, key), out var value))
                {
                    value.Drifted = drifted;
                }
            }
        }

        public Task StoreAsync(Context db, int serverId, int executionId)
        {
            // Role ids are joined with commas, so a limit of {3, 7} is sent as "3,7".
            return db.Servers_RecordConfigurationAsync<ServerConfigurationEntry>(
                serverId,
                executionId,
                this.limitCollectionToRoleIds != null ? string.Join(",", this.limitCollectionToRoleIds) : null,
                GetDtes()
            );
        }

        /// <summary>
        /// The iterator is lazy, so entries are read from the dictionary only when the database
        /// call enumerates them.
        /// </summary>
        private IEnumerable<ServerConfigurationEntry> GetDtes()
        {
            foreach (var pair in this.config)
            {
                // The drift flag is converted to its string form through YNIndicator.
                yield return new ServerConfigurationEntry()
                {
                    ServerConfigurationType_Name = pair.Key.TypeName,
                    ServerConfigurationKey_Name = pair.Key.KeyName,
                    DriftDetected_Indicator = (string)(YNIndicator)pair.Value.Drifted,
                    CollectedFor_ServerRole_Id = pair.Value.ServerRoleId,
                    ServerConfiguration_Configuration = pair.Value.Value,
                };
            }
        }

        private readonly struct FullConfigKey : IEquatable<FullConfigKey>
        {
            public FullConfigKey(string typeName, string keyName)
            {
                this.TypeName = typeName;
                this.KeyName = keyName;
            }

            public string TypeName { get; }

            public string KeyName { get; }

            public bool Equals(FullConfigKey other) => string.Equals(this.TypeName, other.TypeName, StringComparison.OrdinalIgnoreCase) && string.Equals(this.KeyName, other.KeyName, StringComparison.OrdinalIgnoreCase);
            public override bool Equals(object? obj) => obj is FullConfigKey other && this.Equals(other);
            /// <summary>
            /// The hash is case-insensitive to match Equals, and a null name hashes as an empty
            /// string.
            /// </summary>
            public override int GetHashCode() => StringComparer.OrdinalIgnoreCase.GetHashCode(this.TypeName ?? string.Empty) ^ StringComparer.OrdinalIgnoreCase.GetHashCode(this.KeyName ?? string.Empty);
        }

        /// <summary>
        /// The value is a mutable class, so SetValue and SetStatus update it in place without
        /// reinserting it into the dictionary.
        /// </summary>
        private sealed class FullConfigValue
        {
            public FullConfigValue(string value, int serverRoleId)
            {
                this.Value = value;
                this.ServerRoleId = serverRoleId;
            }

            public string Value { get; set; }

            public bool Drifted { get; set; }

            public int ServerRoleId { get; set; }
        }
    }
}
