using System;
using System.IO;
using System.Net.Security;
using System.Threading.Tasks;

namespace Privobex.Agents.Endpoints
{
    /// <summary>
    /// Uses SSL encryption
    /// </summary>
    public sealed class SslAgentEndpointSecurity : AgentEndpointSecurity
    {
        internal override async Task<Stream> GetSecureStreamAsync(AgentEndpoint endpoint, Stream stream)
        {
            var ssl = new SslStream(stream);
            // The handshake validates the agent's certificate against HostName; if authentication
            // fails, the awaited task faults and no stream is returned.
            await ssl.AuthenticateAsClientAsync(endpoint.HostName);
            return ssl;
        }
    }
}
