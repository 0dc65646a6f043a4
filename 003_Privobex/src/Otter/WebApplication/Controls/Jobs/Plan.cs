/*
 * Represents a plan reference made of a raft name, an optional raft environment and a plan name,
 * written as "raft|env::plan". TryParse reads that form, FullName writes it, and ToString can
 * shorten it to the bare name.
 */
using System;
using Privobex.Extensibility.RaftRepositories;

#nullable enable

namespace Privobex.Otter.WebApplication.Controls.Jobs
{
    internal sealed class Plan
    {
        private readonly bool preferQualified;

        public Plan(string? raft, string? raftEnvironment, string plan, bool preferQualified)
        {
            this.RaftName = AH.CoalesceString(raft, RaftRepository.DefaultName);
            this.RaftEnvironment = raftEnvironment;
            this.Name = plan ?? throw new ArgumentNullException(nameof(plan));
            this.preferQualified = preferQualified;
        }

        public static Plan? TryParse(string input, bool preferQualified)
        {
            if (string.IsNullOrEmpty(input))
                return null;

            // Splits at most once on each separator: "Pipe|Prod::Deploy" gives raft Pipe, env Prod
            // and plan Deploy, while "Deploy" alone gives the default raft with no environment.
            // Any later "::" stays in the plan name.
            var parts = input.Split(new[] { "::" }, 2, StringSplitOptions.None);
            string plan = parts.Length > 1 ? parts[1] : parts[0];
            string raftRepo = parts.Length > 1 ? parts[0] : RaftRepository.DefaultName;

            var repoParts = raftRepo.Split(new string[] { "|" }, 2, StringSplitOptions.None);
            var raft = repoParts[0];
            var raftEnv = repoParts.Length > 1 ? repoParts[1] : null;
            return new Plan(raft, raftEnv, plan, preferQualified);
        }

        public string Name { get; }
        public string RaftName { get; }
        public string? RaftEnvironment { get; }

        public string FullName => (string.IsNullOrEmpty(this.RaftEnvironment) ? this.RaftName : this.RaftName + "|" + this.RaftEnvironment) + "::" + this.Name;

        public override string ToString()
        {
            // The bare Name is returned only when preferQualified is false and the raft is the
            // default one, compared case-insensitively; the environment is not checked here.
            if (!this.preferQualified && string.Equals(this.RaftName, RaftRepository.DefaultName, StringComparison.OrdinalIgnoreCase))
                return this.Name;

            return this.FullName;
        }
    }
}
