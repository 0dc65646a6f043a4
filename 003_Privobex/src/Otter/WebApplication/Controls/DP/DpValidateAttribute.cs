/*
 * Holds per-property validation settings that ApplyToJsonValidator copies into a dictionary for
 * the client; ServerValidatorType also names the class that validate posts create.
 */
using Privobex.Web.Controls;
using System;
using System.Collections.Generic;
using Privobex.Web;
using Privobex.Web.Controls;

namespace Privobex.Otter.WebApplication.Controls.DP
{
    [AttributeUsage(AttributeTargets.Property, Inherited = false, AllowMultiple = false)]
    public sealed class DpValidateAttribute : Attribute
    {
        public Type ServerValidatorType { get; set; }

        public string FieldName { get; set; }

        public bool Required { get; set; }
        public ValidationType Type { get; set; }
        public string Pattern { get; set; }
        public int? MaxLength { get; set; }

        /// <summary>
        /// Only non-default settings are added. For example, Required true with a null or zero
        /// MaxLength adds only Required, and Type is stored as its number in string form.
        /// </summary>
        public void ApplyToJsonValidator(Dictionary<string, object> jsonProps)
        {
            if (this.Type != ValidationType.None)
                jsonProps["Type"] = ((int)this.Type).ToString();
            if (this.Required)
                jsonProps["Required"] = this.Required;
            if (this.MaxLength > 0)
                jsonProps["MaxLength"] = this.MaxLength;
            if (this.ServerValidatorType != null)
                jsonProps["ServerValidate"] = true;
            if (!string.IsNullOrWhiteSpace(this.Pattern))
                jsonProps["Pattern"] = this.Pattern;
        }
    }
}
