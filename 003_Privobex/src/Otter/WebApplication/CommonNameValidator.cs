/*
 * Checks user-entered names for several kinds of objects and returns the first rule they break.
 * Each public method passes a display label to one of three character-set checks, and that label
 * begins every error message. Each character-set check first runs BaseValidate's shared rules
 * (non-empty, starts with a letter, no surrounding whitespace, at most MaxLength characters), and
 * checks characters only if those rules pass.
 */
using System.Linq;
using Privobex.Web;
using ValidationResults = Privobex.Web.Controls.ValidationResults;

namespace Privobex.Otter.WebApplication
{
    internal static class CommonNameValidator
    {
        public const int MaxLength = 50;

        /// <summary>
        /// The first argument appears in messages as written, e.g. Server role gives "Server role
        /// names must start with a letter."
        /// </summary>
        public static ValidationResults Folder(string value) => Validate("Folder", value);
        public static ValidationResults Server(string value) => Validate("Server", value);
        public static ValidationResults ServerRole(string value) => Validate("Server role", value);
        public static ValidationResults Environment(string value) => Validate("Environment", value);
        public static ValidationResults Raft(string value) => Validate("Raft", value);
        public static ValidationResults Script(string value) => Validate("Script", value);
        public static ValidationResults Module(string value) => ValidateNoSpaces("Module", value);
        public static ValidationResults JobTemplate(string value) => Validate("Job Template", value);
        public static ValidationResults TextFile(string value) => Validate("Text Template", value);
        public static ValidationResults ValidateCredential(string value) => Validate("Credential", value);
        public static ValidationResults ValidateSecureResource(string value) => Validate("Secure Resource", value);
        public static ValidationResults Variable(string value) => ValidateVariable("Variable", value);

        /// <summary>
        /// The value must be non-null, because value.Length is read at once; the checks run in
        /// order and stop at the first failure.
        /// </summary>
        private static ValidationResults BaseValidate(string nameType, string value)
        {
            if (value.Length == 0)
                return new ValidationResults(false, nameType + " names must be at least 1 character in length.");

            // char.IsLetter accepts any Unicode letter, so "é1" passes while "1a", "_a" or " a"
            // fail here.
            if (!char.IsLetter(value[0]))
                return new ValidationResults(false, nameType + " names must start with a letter.");

            // Trim strips any whitespace, including tabs. Leading whitespace is already caught by
            // the letter check, so this effectively rejects trailing whitespace, e.g. "Web ".
            if (value.Trim() != value)
                return new ValidationResults(false, nameType + " names must not contain leading or trailing spaces.");

            // Length counts UTF-16 code units, so a 51-character name that passes the earlier
            // checks fails here.
            if (value.Length > MaxLength)
                return new ValidationResults(false, nameType + " names must be " + MaxLength + " characters or fewer in length.");

            return new ValidationResults(true);
        }
        private static ValidationResults Validate(string nameType, string value)
        {
            var baseResult = BaseValidate(nameType, value);
            if (!baseResult.IsValid)
                return baseResult;

            // Allows letters, digits, spaces, periods, underscores and dashes, e.g. "Web-01.prod"
            // passes and "a/b" fails.
            if (!value.All(c => char.IsLetterOrDigit(c) || c == ' ' || c == '.' || c == '_' || c == '-'))
                return new ValidationResults(false, nameType + " names may only contain alphanumeric characters, spaces, periods, underscores, or dashes.");
            return new ValidationResults(true);
        }
        private static ValidationResults ValidateNoSpaces(string nameType, string value)
        {
            var baseResult = BaseValidate(nameType, value);
            if (!baseResult.IsValid)
                return baseResult;

            // Unlike Validate, spaces and periods are rejected, so "My.Module" and "My Module"
            // fail.
            if (!value.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '-'))
                return new ValidationResults(false, nameType + " names may only contain alphanumeric characters, underscores, or dashes.");
            return new ValidationResults(true);
        }
        private static ValidationResults ValidateVariable(string nameType, string value)
        {
            var baseResult = BaseValidate(nameType, value);
            if (!baseResult.IsValid)
                return baseResult;

            // Allows spaces and underscores but no periods or dashes, so "my var_1" passes and
            // "my-var" fails.
            if (!value.All(c => char.IsLetterOrDigit(c) || c == '_' || c == ' '))
                return new ValidationResults(false, nameType + " names may only contain alphanumeric characters, underscores, or spaces.");
            return new ValidationResults(true);
        }
    }
}
