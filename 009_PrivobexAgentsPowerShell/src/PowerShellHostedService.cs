using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Newtonsoft.Json;

namespace Privobex.Agents.PowerShell
{
    /// <summary>
    /// Runs static methods on the remote host: the agent's assemblies (in <c>{TempPath}\Agent\bin</c>) are loaded into a
    /// hosted session, and arguments and results cross as JSON of their declared types.
    /// </summary>
    internal sealed class PowerShellHostedService : IRemoteMethodExecuter
    {
        private readonly PowerShellAgentClient client;

        public PowerShellHostedService(PowerShellAgentClient client) => this.client = client;

        public async Task<object> InvokeMethodAsync(MethodBase method, object instance, object[] parameters)
        {
            if (method == null)
                throw new ArgumentNullException(nameof(method));
            // The instance argument is never used, since only static methods are run.
            if (!method.IsStatic)
                throw new NotSupportedException("Only static methods can be run through PowerShell.");

            var results = await this.client.ExecuteScriptAsync(
                Scripts.InvokeMethod,
                new KeyValuePair<string, object>("bin", System.IO.Path.Combine(this.client.TempPath, "Agent", "bin")),
                new KeyValuePair<string, object>("type", method.DeclaringType.AssemblyQualifiedName),
                new KeyValuePair<string, object>("method", method.Name),
                new KeyValuePair<string, object>("paramTypes", method.GetParameters().Select(p => p.ParameterType.AssemblyQualifiedName).ToArray()),
                new KeyValuePair<string, object>("argJson", (parameters ?? []).Select(p => JsonConvert.SerializeObject(p)).ToArray())
            ).ConfigureAwait(false);

            // A missing or non-string first result gives null.
            var json = results.FirstOrDefault()?.BaseObject as string;
            // A constructor has no return type, so, like a void method, it returns null.
            var returnType = (method as MethodInfo)?.ReturnType;
            return json == null || returnType == null || returnType == typeof(void) ? null : JsonConvert.DeserializeObject(json, returnType);
        }
    }
}
