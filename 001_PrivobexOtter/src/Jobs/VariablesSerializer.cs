/*
 * Persists a string dictionary of variables as child elements, each carrying the key in a Name
 * attribute and the value as text, and reads them back into a dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Privobex.Serialization;

namespace Privobex.Otter.Jobs
{
    internal sealed class VariablesSerializer : ICustomPersistentSerializer
    {
        object ICustomPersistentSerializer.Deserialize(XElement element)
        {
            var dict = new Dictionary<string, string>();
            // A duplicate Name makes Dictionary.Add throw, and a child without a Name attribute
            // fails when reading the missing attribute.
            foreach (var child in element.Elements())
                dict.Add(child.Attribute("Name").Value, child.Value);

            return dict;
        }
        object ICustomPersistentSerializer.Serialize(object instance)
        {
            var dict = (Dictionary<string, string>)instance;
            
            // The result is a lazy sequence of elements. For example, {"Env": "prod"} yields
            // <Variable Name="Env">prod</Variable>.
            return dict.Select(kvp =>
            {
                var element = new XElement("Variable");
                element.SetAttributeValue("Name", kvp.Key);
                element.SetValue(kvp.Value);
                return element;
            });
        }
    }
}
