/*
 * Scans a model type's public properties to collect the computed-property and validation metadata
 * handed to the DP client script. DpModelInfo.Get turns each DpComputedAttribute into a JavaScript
 * function literal and each property's validator settings into a dictionary. Only properties that
 * produce something are kept.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using static Privobex.PrivobexLib.Util;

namespace Privobex.Web.DP
{
    public class DpValidatedProperty
    {
        public string Name { get; set; }
        public object Validator { get; set; }
    }
    public class DpComputedProperty
    {
        public string Name { get; set; }
        public object Computed { get; set; }
    }

    internal struct DpModelInfo
    {
        public IEnumerable<DpComputedProperty> Computeds;
        public IEnumerable<DpValidatedProperty> Validators;

        public static DpModelInfo Get(Type modelType)
        {
            // A Nullable<T> is unwrapped so that the properties of T are scanned.
            var newType = Nullable.GetUnderlyingType(modelType) ?? modelType;
            var computeds = new List<DpComputedProperty>();
            var valids = new List<DpValidatedProperty>();
            foreach (var prop in newType.GetProperties())
            {
                var computedAttr = prop.GetCustomAttribute<DpComputedAttribute>();
                if (computedAttr != null)
                {
                    // The attribute's Expression becomes the body of an anonymous function:
                    // "return 1;" yields function(){return 1;}.
                    computeds.Add(new DpComputedProperty
                    {
                        Name = prop.Name,
                        Computed = JavaScript.Literal("function(){" + computedAttr.Expression + "}")
                    });
                }
                var validatorJson = DpUtil.GetJsonDpValidatorProps(prop.GetCustomAttribute<DpValidateAttribute>(), prop.PropertyType);
                // A property is listed even without DpValidateAttribute when its type alone yields
                // an entry; an int property, for instance, gives {Type: 1}.
                if (validatorJson.Count > 0)
                {
                    valids.Add(new DpValidatedProperty
                    {
                        Name = prop.Name,
                        Validator = validatorJson
                    });
                }
            }
            return new DpModelInfo
            {
                Computeds = computeds,
                Validators = valids
            };
        }
    }
}
