using System.Collections.Generic;

namespace Privobex.Serialization;

/// <summary>
/// Implemented by a persisted type that converts values saved under property names it no longer has.
/// </summary>
public interface IMissingPersistentPropertyHandler
{
    /// <summary>
    /// Called after deserialization with the saved values that matched no property: an attribute's text, or an element's outer XML.
    /// </summary>
    void OnDeserializedMissingProperties(IReadOnlyDictionary<string, string> missingProperties);
}
