namespace Privobex.Web;

/// <summary>
/// How the editor of an extension property presents its field.
/// </summary>
public enum FieldEditMode
{
    None,
    Multiline,
    Password,
    File,
    Directory
}
