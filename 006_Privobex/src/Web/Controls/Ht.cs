namespace Privobex.Web.Controls
{
    /// <summary>
    /// Shorthands for HTML content.
    /// </summary>
    public static class Ht
    {
        /// <summary>
        /// Text written encoded.
        /// </summary>
        public static LiteralHtml Literal(string text) => new(text, true);
    }
}
