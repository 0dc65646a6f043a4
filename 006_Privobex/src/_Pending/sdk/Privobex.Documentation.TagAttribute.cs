// Placeholder until the owner's type lands on main.
namespace Privobex.Documentation;

[System.AttributeUsage(System.AttributeTargets.Class, AllowMultiple = true)]
public sealed class TagAttribute(string tag) : System.Attribute
{
    public string Tag { get; } = tag;
}
