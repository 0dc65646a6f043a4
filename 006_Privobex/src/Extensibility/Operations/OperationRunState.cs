using System.Threading;

namespace Privobex.Extensibility.Operations;

/// <summary>
/// Counts, for a statement with given inputs, the drifted collections and the remediations that followed them.
/// </summary>
public sealed class OperationRunState
{
    private int expectedRunCount;
    private int actualRunCount;

    public OperationRunState(bool isEnsure) => this.IsEnsure = isEnsure;

    public bool IsEnsure { get; }
    public int ExpectedRunCount => Volatile.Read(ref this.expectedRunCount);
    public int ActualRunCount => Volatile.Read(ref this.actualRunCount);

    public void IncrementExpectedRunCount() => Interlocked.Increment(ref this.expectedRunCount);
    public void IncrementActualRunCount() => Interlocked.Increment(ref this.actualRunCount);
}
