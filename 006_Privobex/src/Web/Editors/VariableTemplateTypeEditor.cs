using System;

namespace Privobex.Web.Editors;

public static class VariableTemplateTypeEditor
{
    public static ExtensionEditor GetEditor(Type type) => new(type);
}
