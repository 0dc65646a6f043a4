using System.Xml.Linq;

namespace Privobex.Serialization;

/// <summary>
/// Converts a property value for <see cref="Persistence"/>. <see cref="Serialize"/> returns text, an <see cref="XElement"/>
/// or a sequence of them, which become the content of the property's element that <see cref="Deserialize"/> receives.
/// </summary>
public interface ICustomPersistentSerializer
{
    object Serialize(object instance);
    object Deserialize(XElement element);
}
