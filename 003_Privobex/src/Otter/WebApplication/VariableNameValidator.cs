/*
 * Validates a variable name and, when rejecting it, picks a message that explains why.
 */
using System;
using Privobex.ExecutionEngine;
using Privobex.Otter.WebApplication.Controls.DP;
using Privobex.Web;
using ValidationResults = Privobex.Web.Controls.ValidationResults;

namespace Privobex.Otter.WebApplication
{
    internal sealed class VariableNameValidator : IDpServerValidator
    {
        public ValidationResults Validate(string propertyName, object propertyValue, object data)
        {
            var name = propertyValue.ToString();

            // An empty name is rejected before name[0] is read.
            if (name.Length == 0)
                return new ValidationResults(false, "Variable names must be at least 1 character in length.");

            if (!char.IsLetter(name[0]))
                return new ValidationResults(false, "Variable names must start with a letter.");

            // Legality decides acceptance; the checks after this only choose the message for a
            // failing name. A failing 60-character name gets the length message, and a shorter one
            // with a trailing space gets the spaces message.
            if (RuntimeVariableName.IsLegalVariableName(name))
                return new ValidationResults(true);

            if (name.Length > 50)
                return new ValidationResults(false, "Variable names must be 50 characters or fewer in length.");

            if (name.Trim() != name)
                return new ValidationResults(false, "Variable names must not contain leading or trailing spaces.");

            return new ValidationResults(false, "Variable names may only contain alphanumeric characters, spaces, periods, underscores, or dashes.");
        }
    }
}
