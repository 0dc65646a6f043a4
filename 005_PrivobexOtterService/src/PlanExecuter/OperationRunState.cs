namespace Privobex.Otter.Service.PlanExecuter;

/// <summary>
/// Counts how often a comparing operation was found drifted (expected) and how often it was then run
/// (actual) within one execution.
/// </summary>
internal sealed class OperationRunState(bool isEnsure)
{
    private int expectedRunCount;
    private int actualRunCount;

    public bool IsEnsure { get; } = isEnsure;
    public int ExpectedRunCount => Volatile.Read(ref this.expectedRunCount);
    public int ActualRunCount => Volatile.Read(ref this.actualRunCount);

    public void IncrementExpectedRunCount() => Interlocked.Increment(ref this.expectedRunCount);
    public void IncrementActualRunCount() => Interlocked.Increment(ref this.actualRunCount);
}
