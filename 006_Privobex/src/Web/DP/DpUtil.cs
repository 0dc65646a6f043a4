/*
 * Turns a property's type and its validator settings into the dictionary, or JSON string, of
 * validation options used by the DP client script. Entries appear only when they carry
 * information, so an unvalidated string property yields an empty dictionary.
 */
using System;
using System.Collections.Generic;
using System.Web;
using static Privobex.PrivobexLib.Util;

namespace Privobex.Web.DP
{
    public static class DpUtil
    {
        public static Dictionary<string, object> GetJsonDpValidatorProps(IDpValidator validator = null, Type propertyType = null)
        {
            var properties = new Dictionary<string, object>();

            if (propertyType != null)
            {
                // Only these types get a Type entry: int and int? give 1, float, decimal and their
                // nullables give 2, DateTime and DateTime? give 3, and bool gives 4.
                if (propertyType == typeof(int) || propertyType == typeof(int?))
                {
                    properties["Type"] = 1;
                }
                else if (propertyType == typeof(float) || propertyType == typeof(float?) || propertyType == typeof(decimal) || propertyType == typeof(decimal?))
                {
                    properties["Type"] = 2;
                }
                else if (propertyType == typeof(DateTime) || propertyType == typeof(DateTime?))
                {
                    properties["Type"] = 3;
                }
                else if (propertyType == typeof(bool))
                {
                    properties["Type"] = 4;
                }
            }

            if (validator != null)
            {
                // Each setting is added only when set: Required only if true, MaximumLength only
                // if positive, and Pattern and DefaultText only if not blank. For example,
                // Required=true and MaximumLength=50 on a string property give {Required: true,
                // MaximumLength: 50}.
                if (validator.Required)
                {
                    properties["Required"] = validator.Required;
                }

                if (validator.MaximumLength > 0)
                {
                    properties["MaximumLength"] = validator.MaximumLength;
                }

                if (validator.ServerValidatorType != null)
                {
                    // The client learns only that a server check exists; the validator type itself
                    // is not written out.
                    properties["ServerValidate"] = true;
                }

                if (!string.IsNullOrWhiteSpace(validator.Pattern))
                {
                    properties["Pattern"] = validator.Pattern;
                }

                if (!string.IsNullOrWhiteSpace(validator.DefaultText))
                {
                    properties["DefaultText"] = validator.DefaultText;
                }
            }

            return properties;
        }
        public static string GetJsonDpValidator(IDpValidator validator = null, Type propertyType = null)
        {
            return JavaScript.ToJson(GetJsonDpValidatorProps(validator, propertyType));
        }
    }
}
