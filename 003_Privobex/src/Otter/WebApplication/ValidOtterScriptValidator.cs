/*
 * Validates a property as OtterScript by compiling its text. It passes when the compiler returns a
 * script; otherwise the compiler errors are joined into one message.
 */
using System.Linq;
using Privobex.ExecutionEngine.Parser;
using Privobex.Otter.WebApplication.Controls.DP;
using Privobex.Web;
using ValidationResults = Privobex.Web.Controls.ValidationResults;

namespace Privobex.Otter.WebApplication
{
    internal sealed class ValidOtterScriptValidator : IDpServerValidator
    {
        public ValidationResults Validate(string propertyName, object propertyValue, object data)
        {
            var result = Compiler.CompileText(propertyValue.ToString());
            // For example, two errors A and B produce the message "A, B".
            if (result.Script != null)
                return new ValidationResults(true);
            else
                return new ValidationResults(false, string.Join(", ", result.Errors.Select(e => e.ToString())));
        }
    }
}
