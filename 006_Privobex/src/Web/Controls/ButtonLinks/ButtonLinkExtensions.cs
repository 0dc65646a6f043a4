#nullable enable

namespace Privobex.Web.Controls.ButtonLinks;

/// <summary>
/// Fluent styling of a button link: each call sets one of its classes and returns the link.
/// </summary>
public static class ButtonLinkExtensions
{
    public static T Button<T>(this T link) where T : ButtonLink
    {
        if (!link.Classes.Contains("button"))
            link.Classes.Insert(0, "button");
        return link;
    }

    public static T Small<T>(this T link) where T : ButtonLink
    {
        link.Classes.Add("small");
        return link;
    }

    public static T Solid<T>(this T link) where T : ButtonLink
    {
        link.Solid = true;
        return link;
    }

    public static T Blue<T>(this T link) where T : ButtonLink
    {
        link.Color = ButtonColor.Blue;
        return link;
    }

    public static T Primary<T>(this T link) where T : ButtonLink
    {
        link.Color = ButtonColor.Primary;
        return link;
    }
}
