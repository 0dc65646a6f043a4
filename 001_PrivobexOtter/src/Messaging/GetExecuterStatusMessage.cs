/*
 * A ServiceMessage subclass with no data; its type alone identifies the request.
 */
using Privobex.Serialization;

namespace Privobex.Otter.Messaging
{
    public sealed class GetExecuterStatusMessage : ServiceMessage
    {
        public GetExecuterStatusMessage() { }
    }

}
