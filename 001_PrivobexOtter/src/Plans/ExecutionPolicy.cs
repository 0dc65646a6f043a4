/*
 * Two plan execution policies; ExecuteOnChange is zero, so default(ExecutionPolicy) yields it.
 */
using Privobex.Documentation;

namespace Privobex.Otter.Plans
{
    [Undisclosed]
    public enum ExecutionPolicy
    {
        ExecuteOnChange, // default
        AlwaysExecute
    }
}
