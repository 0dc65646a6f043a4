/*
 * Holds the predicate type names as string constants, each equal to its own member name, so code
 * can compare against shared values instead of repeated literals.
 */
namespace Privobex.Otter.PlanEditor
{
    public static class TsPredicateType
    {
        public const string AndPredicate = "AndPredicate";
        public const string EqualityPredicate = "EqualityPredicate";
        public const string InequalityPredicate = "InequalityPredicate";
        public const string NotPredicate = "NotPredicate";
        public const string OrPredicate = "OrPredicate";
        public const string TruePredicate = "TruePredicate";
    }
}
