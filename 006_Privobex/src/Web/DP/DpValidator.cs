/*
 * Declares the validation settings a property can carry and the contract for a server-side
 * validator, which gets the property's name and value together with the whole data object.
 */
using System;
using System.Web.UI;
using Privobex.Web.Controls;

namespace Privobex.Web.DP
{
    public interface IDpValidator
    {
        Type ServerValidatorType { get; set; }

        bool Required { get; set; }
        int MaximumLength { get; set; }
        string Pattern { get; set; }
        string DefaultText { get; set; }
    }

    public interface IDpServerValidator
    {
        DpServerValidationResults Validate(string propertyName, object propertyValue, object data);
    }
}
