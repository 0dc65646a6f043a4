using System;
using System.IO;
using System.Threading.Tasks;

namespace Privobex.Agents.Endpoints
{
    public sealed class SymmetricEncryptionEndpointSecurity : AgentEndpointSecurity
    {
        internal override Task<Stream> GetSecureStreamAsync(AgentEndpoint endpoint, Stream stream)
        {
            // Always throws, so choosing this option fails as soon as a secure stream is
            // requested.
            throw new NotSupportedException();
        }
    }
}
