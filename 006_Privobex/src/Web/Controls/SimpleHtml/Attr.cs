namespace Privobex.Web.Controls.SimpleHtml
{
    /// <summary>
    /// Attributes to pass as element content.
    /// </summary>
    public static class Attr
    {
        public static ElementAttribute Class(string value) => new ElementAttribute("class", value);
    }
}
