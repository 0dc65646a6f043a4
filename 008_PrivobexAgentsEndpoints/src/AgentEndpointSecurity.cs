using System.IO;
using System.Net.Security;
using System.Threading.Tasks;

namespace Privobex.Agents.Endpoints
{
    /// <summary>
    /// Security for <see cref="AgentEndpoint"/>s
    /// </summary>
    public abstract class AgentEndpointSecurity
    {
        /// <summary>
        /// The constructor is protected, so only derived types can create instances; callers pick a
        /// security mode through None or a public subclass.
        /// </summary>
        protected AgentEndpointSecurity()
        {
        }

        /// <summary>
        /// Creates a new instance of AgentEndpointSecurity
        /// </summary>
        public static AgentEndpointSecurity None
        {
            // Each read of None returns a new instance rather than a shared one.
            get { return new NoAgentEndpointSecurity(); }
        }

        internal abstract Task<Stream> GetSecureStreamAsync(AgentEndpoint endpoint, Stream stream);

        private sealed class NoAgentEndpointSecurity : AgentEndpointSecurity
        {
            internal override Task<Stream> GetSecureStreamAsync(AgentEndpoint endpoint, Stream stream)
            {
                // Hands back the same stream, already completed, so the connection is used
                // unprotected.
                return Task.FromResult(stream);
            }
        }
    }
}
