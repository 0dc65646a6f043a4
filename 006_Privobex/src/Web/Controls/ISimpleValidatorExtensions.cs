/*
 * Shared validation for ISimpleValidatorEx controls: the same settings are serialized for
 * client-side checks and applied on the server. AddValidatorAttribute writes only the settings in
 * use into a JSON data-ahvalidator attribute. DoValidate runs the checks in order (required,
 * length, type, pattern, custom) and returns at the first failure.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using static Privobex.PrivobexLib.Util;

namespace Privobex.Web.Controls
{
    internal static class ISimpleValidatorExtensions
    {
        public static void AddValidatorAttribute(this ISimpleValidatorEx validator)
        {
            var vals = new Dictionary<string, object>();

            if (!string.IsNullOrEmpty(validator.FieldName))
                vals.Add("FieldName", validator.FieldName);

            if (validator.Required)
                vals.Add("Required", true);

            if (validator.MaxLength.GetValueOrDefault() > 0)
                vals.Add("MaxLength", validator.MaxLength);

            // The type is serialized as its numeric enum value.
            if (validator.Type != ValidationType.None)
                vals.Add("Type", (int)validator.Type);

            if (!string.IsNullOrEmpty(validator.Pattern))
                vals.Add("Pattern", validator.Pattern);

            // No attribute is set when no option is in use.
            if (vals.Count > 0)
                validator.SetAttribute("data-ahvalidator", JavaScript.ToJson(vals));
        }

        public static ValidationResults DoValidate(this ISimpleValidatorEx validator)
        {
            // Messages use "Field" when no FieldName is set.
            var fieldName = validator.FieldName ?? "Field";
            var value = validator.Value;

            if (validator.Required && string.IsNullOrEmpty(value))
                return new ValidationResults(false, $"{fieldName} is required.");

            // An empty value that is not required skips every other check, including
            // ServerValidate.
            if (!string.IsNullOrEmpty(value))
            {
                // MaxLength counts chars and applies only when positive: with 5, "abcdef" (6
                // chars) fails.
                if (validator.MaxLength.GetValueOrDefault() > 0 && value.Length > validator.MaxLength.GetValueOrDefault())
                    return new ValidationResults(false, $"{fieldName} exceeds Maximum Length of {validator.MaxLength}.");

                switch (validator.Type)
                {
                    case ValidationType.Integer:
                        int intVal;
                        // TryParse uses the current culture; "12.5" and "99999999999" both fail as
                        // Integer.
                        if (!int.TryParse(value, out intVal))
                            return new ValidationResults(false, $"{fieldName} must be an Integer.");
                        break;

                    case ValidationType.PositiveInteger:
                        // "0" fails here but passes NonNegativeInteger below.
                        if (!int.TryParse(value, out intVal) || intVal <= 0)
                            return new ValidationResults(false, $"{fieldName} must be a positive Integer.");
                        break;

                    case ValidationType.NonNegativeInteger:
                        if (!int.TryParse(value, out intVal) || intVal < 0)
                            return new ValidationResults(false, $"{fieldName} must be a non-negative Integer.");
                        break;

                    case ValidationType.Double:
                        double dblVal;
                        if (!double.TryParse(value, out dblVal))
                            return new ValidationResults(false, $"{fieldName} must be a Double.");
                        break;
                }

                // The pattern is wrapped in a non-capturing group and anchored, so it must match
                // the whole value: a|b accepts "a" or "b" but not "ab".
                if (!string.IsNullOrEmpty(validator.Pattern) && !Regex.IsMatch(value, $"^(?:{validator.Pattern})$"))
                    return new ValidationResults(false, $"{fieldName} has an invalid format.");

                // ServerValidate runs only after the built-in checks pass, and its result is
                // returned as is.
                if (validator.ServerValidate != null)
                    return validator.ServerValidate(value);
            }

            // Reached when every check passed, or when the value is empty and not required.
            return default(ValidationResults);
        }
    }
}
