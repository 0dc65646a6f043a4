using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Extensibility;
using Privobex.Extensibility.Agents;
using Privobex.Extensibility.Credentials;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.UserDirectories;
using Privobex.Otter.Data;
using Privobex.Otter.Extensions.RaftRepositories;
using Privobex.Otter.Rafts;
using Privobex.Serialization;

namespace Privobex.Otter
{
    /// <summary>
    /// Provides access to factory methods to create objects from data.
    /// </summary>
    public static class Factory
    {
        /// <summary>
        /// Tries to create user directory objects from a <see cref="Otter.Data.Tables.UserDirectories"/> object, or returns null on error.
        /// </summary>
        /// <param name="d"><see cref="Otter.Data.Tables.UserDirectories"/> object to create user directory objects from.</param>
        public static UserDirectory TryCreateUserDirectory(Data.Tables.UserDirectories d)
        {
            // Any exception, including a null argument or unreadable configuration, becomes a null
            // result.
            try
            {
                return CreateUserDirectory(d);
            }
            catch
            {
                return null;
            }
        }
        /// <summary>
        /// Creates user directory objects from a <see cref="Otter.Data.Tables.UserDirectories"/> object.
        /// </summary>
        /// <param name="d"><see cref="Otter.Data.Tables.UserDirectories"/> object to create user directory objects from.</param>
        public static UserDirectory CreateUserDirectory(Data.Tables.UserDirectories d)
        {
            if (d == null)
                throw new ArgumentNullException(nameof(d));

            return Persistence.DeserializeFromPersistedObjectXml<UserDirectory>(d.UserDirectory_Configuration, true);
        }
        /// <summary>
        /// Creates user directory objects from the user directory ID.
        /// </summary>
        /// <param name="userDirectoryId">ID of the user directory to create.</param>
        /// <returns>UserDirectory object (or null is not found).</returns>
        public static UserDirectory CreateUserDirectory(int userDirectoryId)
        {
            // All directories are loaded and then filtered in memory. An unknown ID returns null
            // instead of throwing.
            var d = DB.UserDirectories_GetDirectories().FirstOrDefault(d => d.UserDirectory_Id == userDirectoryId);

            if (d != null)
                return CreateUserDirectory(d);

            return null;
        }
        /// <summary>
        /// Creates an agent object from a server object.
        /// </summary>
        /// <param name="s">Server object to create an agent object from.</param>
        public static Agent CreateAgent(Data.Tables.Servers_Extended s)
        {
            if (s == null)
                throw new ArgumentNullException(nameof(s));

            return Persistence.DeserializeFromPersistedObjectXml<Agent>(s.Agent_Configuration, true);
        }
        public static RaftRepository2 CreateDefaultRaft()
        {
            // This throws when no valid default raft is set.
            if (!RaftId.DefaultRaftId.Valid)
                throw new InvalidOperationException("There is no default raft.");

            // The lookup goes through the name overload, which resolves the ID from the name.
            return CreateRaft((string)RaftId.DefaultRaftId);
        }

        public static ResourceCredentials CreateResourceCredentials(Data.Tables.Credentials_Extended c)
        {
            if (c == null)
                throw new ArgumentNullException(nameof(c));

            var credentials = Persistence.DeserializeFromPersistedObjectXml<ResourceCredentials>(c.Configuration_Xml, true);
            credentials.Name = c.Credential_Name;
            return credentials;
        }

        public static RaftRepository2 CreateRaft(Data.Tables.Rafts r)
        {
            if (r == null)
                throw new ArgumentNullException(nameof(r));

            RaftRepository2 raft;
            // A blank configuration means the raft's contents live in the database, so it is built
            // from the row ID alone.
            if (string.IsNullOrWhiteSpace(r.Raft_Configuration))
            {
                raft = new DatabaseRaftRepository(r.Raft_Id);
            }
            else
            {
                raft = Persistence.DeserializeFromPersistedObjectXml<RaftRepository2>(r.Raft_Configuration, true);
            }

            // The ID and name always come from the row and overwrite whatever the deserialized
            // configuration held.
            raft.RaftId = r.Raft_Id;
            raft.RaftName = r.Raft_Name;

            return raft;
        }

        public static RaftRepository2 CreateRaft(int raftId)
        {
            var r = DB.Rafts_GetRaft(raftId);
            // An unknown ID returns null.
            if (r == null)
                return null;

            return CreateRaft(r);
        }

        public static async Task<RaftRepository2> CreateRaftAsync(RaftId raftId)
        {
            var r = await DB.Rafts_GetRaftAsync(raftId.Id).ConfigureAwait(false);
            // Unlike the int overload, a missing row is passed on, and CreateRaft then throws
            // ArgumentNullException.
            return CreateRaft(r);
        }

        public static RaftRepository2 CreateRaft(string raftName)
        {
            var raftId = new RaftId(raftName).Id;
            return CreateRaft(raftId);
        }
    }
}
