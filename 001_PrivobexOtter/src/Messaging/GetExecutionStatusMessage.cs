/*
 * A serializable ServiceMessage carrying one execution id, which stays zero when the parameterless
 * constructor is used.
 */
using Privobex.Serialization;

namespace Privobex.Otter.Messaging
{
    [SlimSerializable]
    public sealed class GetExecutionStatusMessage : ServiceMessage
    {
        public GetExecutionStatusMessage() { }
        public GetExecutionStatusMessage(int executionId) => this.ExecutionId = executionId;

        [SlimSerializable]
        public int ExecutionId { get; set; }
    }
}
