/*
 * A pre element for console commands that adds the console-instructions class at render time.
 */
using System.Web;

namespace Privobex.Web.Controls;

public sealed class ConsoleInstructions : Element
{
    public ConsoleInstructions()
        : base("pre")
    {
    }
    public ConsoleInstructions(object? content)
        : base("pre", content)
    {
    }
    public ConsoleInstructions(params object?[] content)
        : base("pre", content)
    {
    }

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        // Inserted at index 0 at write time, so it comes before any classes the caller set.
        this.Classes.Insert(0, "console-instructions");
        base.WriteHtml(writer);
    }
}
