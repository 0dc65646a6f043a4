/*
 * Converts engine predicate trees into a string-tagged editor form and back, recursing through
 * group nodes. FromPredicate handles And, Or, Not, equality, inequality and true predicates, and
 * ToPredicate rebuilds engine predicates from the tags. A NOT over a TruePredicate becomes
 * ValueIsFalse, and any other NOT becomes a NandGroup.
 */
using Privobex.ExecutionEngine;

namespace Privobex.Otter.WebApplication.Pages.OtterScriptEditor
{
    public sealed class OsvePredicate
    {
        public string? PredicateType { get; set; }
        public string? Value1 { get; set; }
        public string? Value2 { get; set; }
        public IList<OsvePredicate>? Predicates { get; set; }

        public static OsvePredicate FromPredicate(Predicate predicate)
        {
            // Converts each child recursively and materializes the results into a list the editor
            // can hold and modify.
            static IList<OsvePredicate> toTsPredicate2List(IEnumerable<Predicate> predicates)
                => [.. predicates.Select(l => FromPredicate(l))];

            if (predicate is AndPredicate and)
            {
                return new OsvePredicate()
                {
                    PredicateType = "AndGroup",
                    Predicates = toTsPredicate2List(and.Values)
                };
            }

            if (predicate is OrPredicate or)
            {
                return new OsvePredicate()
                {
                    PredicateType = "OrGroup",
                    Predicates = toTsPredicate2List(or.Values)
                };
            }

            if (predicate is NotPredicate not)
            {
                // A negated TruePredicate is shown as ValueIsFalse rather than a one-member
                // NandGroup, and ToPredicate rebuilds the same NotPredicate(TruePredicate) shape.
                if (not.Value is TruePredicate isFalse)
                {
                    return new OsvePredicate()
                    {
                        PredicateType = "ValueIsFalse",
                        Value1 = isFalse.Value
                    };
                }

                // A NOT over an AND unwraps to the AND's members. A NOT over anything else, such
                // as an OrPredicate, becomes a NandGroup with that single child, which ToPredicate
                // turns back into NotPredicate(AndPredicate([child])), a one-member AND wrapper
                // the input did not have.
                return new OsvePredicate()
                {
                    PredicateType = "NandGroup",
                    Predicates = toTsPredicate2List(not.Value is AndPredicate notAnd ? notAnd.Values : [not.Value])
                };
            }

            if (predicate is EqualityPredicate eq)
            {
                return new OsvePredicate()
                {
                    PredicateType = "ValuesEqual",
                    Value1 = eq.Value1,
                    Value2 = eq.Value2
                };
            }

            if (predicate is InequalityPredicate notEq)
            {
                return new OsvePredicate()
                {
                    PredicateType = "ValuesNotEqual",
                    Value1 = notEq.Value1,
                    Value2 = notEq.Value2
                };
            }

            if (predicate is TruePredicate isTrue)
            {
                return new OsvePredicate()
                {
                    PredicateType = "ValueIsTrue",
                    Value1 = isTrue.Value
                };
            }

            // Any predicate type not matched above has no editor form and throws here.
            throw new ArgumentOutOfRangeException(nameof(predicate));
        }

        public Predicate ToPredicate()
        {
            // Group tags need Predicates to be non-null, and leaf tags need Value1, plus Value2
            // for the equality forms. A null or unrecognized PredicateType throws.
            return PredicateType switch
            {
                "AndGroup" => new AndPredicate(Predicates!.Select(t => t.ToPredicate())),
                "OrGroup" => new OrPredicate(Predicates!.Select(t => t.ToPredicate())),
                "NandGroup" => new NotPredicate(new AndPredicate(Predicates!.Select(t => t.ToPredicate()))),
                "ValuesEqual" => new EqualityPredicate(Value1!, Value2!),
                "ValuesNotEqual" => new InequalityPredicate(Value1!, Value2!),
                "ValueIsTrue" => new TruePredicate(Value1!),
                "ValueIsFalse" => new NotPredicate(new TruePredicate(Value1!)),
                _ => throw new InvalidOperationException("Unknown PredicateType: " + PredicateType)
            };

        }
    }
}
