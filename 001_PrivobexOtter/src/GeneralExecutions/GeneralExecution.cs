using System.Threading.Tasks;
using Privobex.Serialization;


namespace Privobex.Otter.GeneralExecutions;

/// <summary>
/// Provides an abstract base class for creating GeneralExecutions.
/// </summary>
[SlimSerializable]
public abstract class GeneralExecution
{
    /// <summary>
    /// Executes the GeneralExecution.
    /// </summary>
    /// <param name="context">Context of the executing GeneralExecution.</param>
    public abstract Task ExecuteAsync(IGeneralExecutionContext context);
}
