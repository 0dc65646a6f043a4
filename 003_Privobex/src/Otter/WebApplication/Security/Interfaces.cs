/*
 * Contracts for validating privileges and for exposing the environment IDs that scope an object.
 */
using System.Collections.Generic;

namespace Privobex.Otter.WebApplication.Security
{
    internal interface IPrivilegesValidator
    {
        void ValidatePrivileges();
    }

    internal interface IScopedByEnvironments
    {
        IEnumerable<int> EnvironmentIds { get; }
    }
}
