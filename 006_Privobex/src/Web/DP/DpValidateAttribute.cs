/*
 * Property attribute holding validation rules: required, maximum length, pattern, default text,
 * and an optional server validator type used by validate posts.
 */
using System;

namespace Privobex.Web.DP
{
    [AttributeUsage(AttributeTargets.Property, AllowMultiple = false, Inherited = false)]
    public sealed class DpValidateAttribute : Attribute, IDpValidator
    {
        public Type ServerValidatorType { get; set; }

        public bool Required { get; set; }
        public int MaximumLength { get; set; }
        public string Pattern { get; set; }
        public string DefaultText { get; set; }
    }
}
