namespace Privobex.Otter.WebApplication.Pages.OtterScriptEditor
{
    /// <summary>
    /// Contains string constants that describe how the Otter Script Visual Editor (OSVE) processes predicates.
    /// </summary>
    /// <remarks>
    /// <para>The underlying string values form part of the public API contract and must remain stable.</para>
    /// </remarks>
    public static class OsvePredicateType
    {
        /// <summary>
        /// Each value equals its own name, so renaming a constant changes the stored string.
        /// </summary>
        public const string AndGroup = nameof(AndGroup);
        public const string NandGroup = nameof(NandGroup);
        public const string OrGroup = nameof(OrGroup);
        public const string ValuesEqual = nameof(ValuesEqual);
        public const string ValuesNotEqual = nameof(ValuesNotEqual);
        public const string ValueIsTrue = nameof(ValueIsTrue);
        public const string ValueIsFalse = nameof(ValueIsFalse);
    }
}
