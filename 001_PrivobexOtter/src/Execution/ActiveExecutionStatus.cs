/*
 * Holds a slim-serializable snapshot of an execution in progress: the operation it is currently
 * running and an overall completion percentage, which may be null.
 */
using Privobex.Serialization;

namespace Privobex.Otter.Execution
{
    [SlimSerializable]
    public sealed class ActiveExecutionStatus
    {
        public ActiveExecutionStatus()
        {
        }
        public ActiveExecutionStatus(OperationStatus currentOperation, int? percentComplete)
        {
            this.CurrentOperation = currentOperation;
            this.OverallPercentComplete = percentComplete;
        }

        [SlimSerializable]
        public OperationStatus CurrentOperation { get; set; }
        [SlimSerializable]
        public int? OverallPercentComplete { get; set; }
    }
}
