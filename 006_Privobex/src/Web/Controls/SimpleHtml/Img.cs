namespace Privobex.Web.Controls.SimpleHtml
{
    /// <summary>
    /// An img takes no content constructors; src and alt are stored in the attributes of the same
    /// names.
    /// </summary>
    public class Img : Element
    {
        public Img()
            : base("img")
        {
        }
        public Img(string src)
            : base("img")
        {
            this.Src = src;
        }
        public Img(string src, string alt)
            : base("img")
        {
            this.Src = src;
            this.Alt = alt;
        }

        public string Src
        {
            get => this.Attributes["src"];
            set => this.Attributes["src"] = value;
        }
        public string Alt
        {
            get => this.Attributes["alt"];
            set => this.Attributes["alt"] = value;
        }
    }
}
