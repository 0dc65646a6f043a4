namespace Privobex.Web.Controls.ButtonLinks
{
    public enum ButtonColor
    {
        /// <summary>
        /// Unspecified adds no color class; the others add their name in lower case, so LightGray
        /// gives "lightgray".
        /// </summary>
        Unspecified,
        Primary,
        Blue,
        Gray,
        LightGray,
        Navy,
        Green,
        Orange,
        Red,
        Teal,
        Yellow
    }
}
