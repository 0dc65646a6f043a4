namespace Privobex.Web.Controls.ButtonLinks
{
    public enum ButtonColor
    {
        Unspecified,
        Primary,
        Blue,
        Gray,
        LightGray,
        Green,
        Orange,
        Red,
        Teal,
        Yellow
    }
}
