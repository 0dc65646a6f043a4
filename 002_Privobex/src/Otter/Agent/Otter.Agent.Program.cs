/*
 * Process entry point that passes its command-line arguments to HostedAgentProcess.Run and returns
 * that result as the exit code.
 */
using Privobex.Agents.Hosting;

namespace Otter.Agent
{
    public static class Program
    {
        public static int Main(string[] args) => HostedAgentProcess.Run(args);
    }
}
