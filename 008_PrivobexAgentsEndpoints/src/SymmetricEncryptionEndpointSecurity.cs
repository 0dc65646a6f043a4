using System;
using System.IO;
using System.Threading.Tasks;

namespace Privobex.Agents.Endpoints
{
    /// <summary>
    /// Encrypts the connection with the endpoint's AES key (AES-GCM); both sides run the same exchange, so a listening
    /// agent secures the connections it accepts with this class too.
    /// </summary>
    public sealed class SymmetricEncryptionEndpointSecurity : AgentEndpointSecurity
    {
        internal override async Task<Stream> GetSecureStreamAsync(AgentEndpoint endpoint, Stream stream)
        {
            if (endpoint.EncryptionKey is not { Length: 16 or 24 or 32 })
                throw new InvalidOperationException("AES encryption needs a key of 16, 24 or 32 bytes.");

            return await AesGcmStream.CreateAsync(stream, endpoint.EncryptionKey).ConfigureAwait(false);
        }
    }
}
