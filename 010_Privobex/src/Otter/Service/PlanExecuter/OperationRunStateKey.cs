/*
 * Identifies one action statement instance together with an optional hash, for use as an
 * equality-based key.
 */
using System;
using Privobex.ExecutionEngine;

namespace Privobex.Otter.Service.PlanExecuter
{
    internal sealed class OperationRunStateKey : IEquatable<OperationRunStateKey>
    {
        public OperationRunStateKey(ActionStatement statement, byte[] hash)
        {
            this.Statement = statement;
            // A null or empty hash both leave Hash null, so these two inputs make equal keys.
            if (hash != null && hash.Length > 0)
                this.Hash = hash;
        }

        public ActionStatement Statement { get; }
        public byte[] Hash { get; }

        public static bool Equals(OperationRunStateKey s1, OperationRunStateKey s2)
        {
            if (ReferenceEquals(s1, s2)) return true;
            if (s1 is null || s2 is null) return false;
            // Statements must be the same instance; an equal-looking copy does not match.
            return ReferenceEquals(s1.Statement, s2.Statement) && AH.Equals(s1.Hash, s2.Hash);
        }

        public bool Equals(OperationRunStateKey other) => Equals(this, other);
        public override bool Equals(object obj) => this.Equals(obj as OperationRunStateKey);

        public override int GetHashCode()
        {
            // The hash is left out, so keys with the same statement share a hash code and only
            // Equals tells them apart.
            return this.Statement.GetHashCode();
        }
    }
}
