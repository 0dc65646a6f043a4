// Placeholder until the owner's type lands on main.
namespace Privobex.Web.Controls.ButtonLinks;

/// <summary>
/// Chained styling of a button link, e.g. link.Button().Small().Solid().Blue().
/// </summary>
public static class ButtonLinkStyles
{
    /// <summary>
    /// Starts the chain; a ButtonLink already renders with the "button" class.
    /// </summary>
    public static TButton Button<TButton>(this TButton button) where TButton : ButtonLink => button;

    public static TButton Small<TButton>(this TButton button) where TButton : ButtonLink
    {
        button.Classes.Add("small");
        return button;
    }

    public static TButton Solid<TButton>(this TButton button) where TButton : ButtonLink
    {
        button.Solid = true;
        return button;
    }

    public static TButton Blue<TButton>(this TButton button) where TButton : ButtonLink
    {
        button.Color = ButtonColor.Blue;
        return button;
    }

    public static TButton Primary<TButton>(this TButton button) where TButton : ButtonLink
    {
        button.Color = ButtonColor.Primary;
        return button;
    }
}
