using System;

namespace Privobex.Web.PageFree;

/// <summary>
/// The page is shown in a modal dialog; sizes are in pixels, and zero leaves one to the dialog.
/// </summary>
[AttributeUsage(AttributeTargets.Class, Inherited = true)]
public sealed class ModalPageAttribute : Attribute
{
    public int Width { get; set; }
    public int Height { get; set; }
    public int MinimumWidth { get; set; }
    public int MinimumHeight { get; set; }
}
