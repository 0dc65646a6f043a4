using System;

namespace Privobex.Web;

[AttributeUsage(AttributeTargets.Property)]
public sealed class FieldEditModeAttribute : Attribute
{
    public FieldEditModeAttribute(FieldEditMode editMode) => this.EditMode = editMode;

    public FieldEditMode EditMode { get; }
}
