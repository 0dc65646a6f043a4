/*
 * Predicate type names for the plan editor, held as six string constants whose values match their
 * own names.
 */
namespace Privobex.Otter.WebApplication.Pages.Plans.Editor
{
    public static class TsPredicateType
    {
        public const string AndPredicate = "AndPredicate";
        public const string EqualityPredicate = "EqualityPredicate";
        public const string InequalityPredicate = "InequalityPredicate";
        public const string NotPredicate = "NotPredicate";
        public const string OrPredicate = "OrPredicate";
        public const string TruePredicate = "TruePredicate";

        /// <summary>
        /// Mirrors the six string constants name for name, in the same order.
        /// </summary>
        private enum TsPredicateTypeEnum
        {
            AndPredicate,
            EqualityPredicate,
            InequalityPredicate,
            NotPredicate,
            OrPredicate,
            TruePredicate,
        }

    }
}
