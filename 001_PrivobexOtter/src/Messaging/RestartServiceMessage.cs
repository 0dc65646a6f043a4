/*
 * A serializable ServiceMessage with no data; its type alone identifies the request.
 */
using Privobex.Serialization;

namespace Privobex.Otter.Messaging
{
    [SlimSerializable]
    public sealed class RestartServiceMessage : ServiceMessage
    {
        public RestartServiceMessage() { }
    }
}
