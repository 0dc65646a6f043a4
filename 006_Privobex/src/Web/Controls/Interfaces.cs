/*
 * Declares the validator, container and posted-control contracts, several of them with default
 * interface members that implementers may leave out.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web.UI;

namespace Privobex.Web.Controls
{
    internal interface ISimpleValidationExpression
    {
        string FieldName { get; set; }
        string DefaultText { get; set; }
        bool Required { get; set; }
        ValidationType Type { get; set; }
        string Pattern { get; set; }
        int? MaxLength { get; set; }
    }

    internal interface ISimpleValidatorEx : ISimpleValidator, IAttributeAccessor
    {
        string FieldName { get; set; }
        string DefaultText { get; set; }
        bool Required { get; set; }
        ValidationType Type { get; set; }
        string Pattern { get; set; }
        int? MaxLength { get; set; }
        Func<string, ValidationResults> ServerValidate { get; set; }
        string Value { get; set; }
    }

    public interface ISimpleValidator
    {
        ValidationResults Validate();
        /// <summary>
        /// The default runs Validate synchronously and wraps its result in an already completed
        /// task.
        /// </summary>
        Task<ValidationResults> ValidateAsync() => Task.FromResult(this.Validate());
    }

    public interface ISimplePostControl : ISimpleControl
    {
        string Key { get; set; }
        /// <summary>
        /// Defaults to taking part in every post unless an implementer overrides it.
        /// </summary>
        bool IsParticipatingInPost => true;
        void SetValue(string value)
        {
        }
        /// <summary>
        /// Only the first value reaches SetValue. A null or empty array passes null, and the
        /// default SetValue ignores it.
        /// </summary>
        void SetValues(string[] values) => this.SetValue(values?.FirstOrDefault());
        void ProcessValidPost()
        {
        }
    }

    public interface ISimpleControlContainer
    {
        IEnumerable<ISimpleControl> GetChildControls();
    }
}
