/*
 * A serializable ServiceMessage with no data; its type alone identifies the request.
 */
using Privobex.Serialization;

namespace Privobex.Otter.Messaging
{
    [SlimSerializable]
    public sealed class GetTaskRunnerStatusMessage : ServiceMessage
    {
        public GetTaskRunnerStatusMessage() { }
    }

}
