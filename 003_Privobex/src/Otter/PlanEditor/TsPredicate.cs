/*
 * Converts predicate trees between the engine's Predicate classes and a flat shape that holds a
 * type name string, a list of child nodes and two string values. FromPredicate walks an engine
 * tree by checking each node's runtime type, and builds matching TsPredicate nodes recursively.
 * ToPredicate goes the other way: it picks a builder from the PredicateType string and rebuilds
 * each child recursively. The round trip is not exact, because the reverse direction simplifies
 * And, Or and Not nodes that have zero or one child.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.ExecutionEngine;

namespace Privobex.Otter.PlanEditor
{
    public class TsPredicate
    {
        public string PredicateType { get; set; }
        /// <summary>
        /// Starts empty, so an instance created without children gives And, Or and Not an empty
        /// list rather than null.
        /// </summary>
        public IEnumerable<TsPredicate> Predicates { get; set; } = Enumerable.Empty<TsPredicate>();
        /// <summary>
        /// Equality and Inequality use both values; True uses only Value1 and stores it as its
        /// Value.
        /// </summary>
        public string Value1 { get; set; }
        public string Value2 { get; set; }

        private IEnumerable<Predicate> GetPredicates()
        {
            return (Predicates ?? Enumerable.Empty<TsPredicate>()).Select(t => t.ToPredicate());
        }

        /// <summary>
        /// The projection is lazy, so each child is converted only when the result is enumerated.
        /// </summary>
        private static IEnumerable<TsPredicate> GetValues(IEnumerable<Predicate> predicates)
        {
            return predicates.Select(p => FromPredicate(p));
        }

        #region Object to TypeScript

        /// <summary>
        /// The type checks run in this order, and the first match wins. A null predicate matches
        /// none of the checks, so it also reaches the exception.
        /// </summary>
        public static TsPredicate FromPredicate(Predicate predicate)
        {
            if (predicate is AndPredicate)
            {
                return FromAndPredicate((AndPredicate)predicate);
            }

            if (predicate is EqualityPredicate)
            {
                return FromEqualityPredicate((EqualityPredicate)predicate);
            }

            if (predicate is InequalityPredicate)
            {
                return FromInequalityPredicate((InequalityPredicate)predicate);
            }

            if (predicate is NotPredicate)
            {
                return FromNotPredicate((NotPredicate)predicate);
            }

            if (predicate is OrPredicate)
            {
                return FromOrPredicate((OrPredicate)predicate);
            }

            if (predicate is TruePredicate)
            {
                return FromTruePredicate((TruePredicate)predicate);
            }

            throw new ArgumentOutOfRangeException(nameof(predicate));
        }

        #endregion

        #region TypeScript to Predicate

        /// <summary>
        /// PredicateType is matched exactly and case-sensitively against the six names. A null or
        /// unknown name throws.
        /// </summary>
        public Predicate ToPredicate()
        {
            Predicate predicate = null;
            if (this.PredicateType == "AndPredicate")
            {
                predicate = this.ToAndPredicate();
            }
            else if (this.PredicateType == "EqualityPredicate")
            {
                predicate = this.ToEqualityPredicate();
            }
            else if (this.PredicateType == "InequalityPredicate")
            {
                predicate = this.ToInequalityPredicate();
            }
            else if (this.PredicateType == "NotPredicate")
            {
                predicate = this.ToNotPredicate();
            }
            else if (this.PredicateType == "OrPredicate")
            {
                predicate = this.ToOrPredicate();
            }
            else if (this.PredicateType == "TruePredicate")
            {
                predicate = this.ToTruePredicate();
            }
            else
            {
                throw new InvalidOperationException();
            }

            // The And, Not and Or builders return null when they have no children. For example,
            // {PredicateType:"OrPredicate", Predicates:[]} becomes a TruePredicate with the value
            // "true".
            return predicate ?? new TruePredicate("true");
        }
        #endregion

        #region And Predicate

        private Predicate ToAndPredicate()
        {
            // ToList enumerates the children once, so the count checks and the conversion below
            // see the same list.
            var predicates = this.Predicates.ToList();

            // AndPredicate requires at least 1 items
            if (predicates.Count == 0)
            {
                return null;
            }

            // A single child is returned unwrapped, so an And with one child x rebuilds as plain
            // x, not as an AndPredicate.
            if (predicates.Count == 1)
            {
                return predicates[0].ToPredicate();
            }

            // Each child is converted recursively, so nested And, Or and Not nodes get the same
            // empty and single-child handling.
            return new AndPredicate(predicates.Select(k => k.ToPredicate()));
        }

        private static TsPredicate FromAndPredicate(AndPredicate predicate)
        {
            // The children are taken from predicate.Values through the lazy GetValues, so they are
            // converted only when Predicates is enumerated.
            return new TsPredicate
            {
                PredicateType = "AndPredicate",
                Predicates = GetValues(predicate.Values)
            };
        }

        #endregion

        #region Equality Predicate

        private Predicate ToEqualityPredicate()
        {
            return new EqualityPredicate(this.Value1, this.Value2);
        }

        private static TsPredicate FromEqualityPredicate(EqualityPredicate predicate)
        {
            return new TsPredicate
            {
                PredicateType = "EqualityPredicate",
                Value1 = predicate.Value1,
                Value2 = predicate.Value2
            };
        }

        #endregion

        #region Inequality Predicate

        private Predicate ToInequalityPredicate()
        {
            return new InequalityPredicate(this.Value1, this.Value2);
        }

        private static TsPredicate FromInequalityPredicate(InequalityPredicate predicate)
        {
            return new TsPredicate
            {
                PredicateType = "InequalityPredicate",
                Value1 = predicate.Value1,
                Value2 = predicate.Value2
            };
        }

        #endregion

        #region Not Predicate

        private Predicate ToNotPredicate()
        {
            var predicates = this.Predicates.ToList();

            // NotPredicate requires at least 1 item
            if (predicates.Count == 0)
            {
                return null;
            }

            if (predicates.Count == 1)
            {
                // With one child, the negation wraps that child directly.
                return new NotPredicate(predicates[0].ToPredicate());
            }

            // Several children are first joined with AndPredicate, so a Not with children [a, b]
            // becomes Not(And(a, b)).
            return new NotPredicate(new AndPredicate(predicates.Select(k => k.ToPredicate())));

        }

        private static TsPredicate FromNotPredicate(NotPredicate predicate)
        {

            // The reverse direction always emits exactly one child, so Not(And(a, b)) comes back
            // as a Not whose single child is an And with a and b.
            return new TsPredicate
            {
                PredicateType = "NotPredicate",
                Predicates = new[] { FromPredicate(predicate.Value) }
            };
        }

        #endregion

        #region Or Predicate

        private Predicate ToOrPredicate()
        {
            var predicates = this.Predicates.ToList();

            // OrPredicate requires at least 1 item
            if (predicates.Count == 0)
            {
                return null;
            }

            if (predicates.Count == 1)
            {
                // As with And, a single child is unwrapped, so an Or with one child rebuilds as
                // that child alone.
                return predicates[0].ToPredicate();
            }

            return new OrPredicate(predicates.Select(k => k.ToPredicate()));

        }

        private static TsPredicate FromOrPredicate(OrPredicate predicate)
        {

            return new TsPredicate
            {
                PredicateType = "OrPredicate",
                Predicates = GetValues(predicate.Values)
            };
        }
        #endregion

        #region True Predicate

        private Predicate ToTruePredicate()
        {
            // Value1 carries the TruePredicate's value, which FromTruePredicate writes back into
            // Value1, so this node round trips unchanged.
            return new TruePredicate(this.Value1);
        }

        private static TsPredicate FromTruePredicate(TruePredicate predicate)
        {
            return new TsPredicate
            {
                PredicateType = "TruePredicate",
                Value1 = predicate.Value
            };
        }
        #endregion
    }
}
