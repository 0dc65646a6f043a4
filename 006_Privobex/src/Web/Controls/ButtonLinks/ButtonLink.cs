using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls.ButtonLinks
{
    /// <summary>
    /// A link styled as a button: the classes "button", the color's name, and "solid" or "hollow".
    /// </summary>
    public class ButtonLink : A
    {
        public ButtonLink()
        {
        }
        public ButtonLink(string href, string text)
            : base(href, text)
        {
        }

        public ButtonColor Color { get; set; }
        public bool Solid { get; set; }
        public bool Hollow { get; set; }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            this.AddButtonClasses();
            base.WriteHtml(writer);
        }

        private protected void AddButtonClasses()
        {
            var classes = this.Classes;
            // When "button" is already a class, nothing is added, so Color, Solid and Hollow are
            // then ignored; it also keeps a second write from adding them twice.
            if (!classes.Contains("button"))
            {
                // "button" always comes first.
                classes.Insert(0, "button");
                if (this.Color != ButtonColor.Unspecified)
                    classes.Add(this.Color.ToString().ToLowerInvariant());
                if (this.Solid)
                    classes.Add("solid");
                if (this.Hollow)
                    classes.Add("hollow");
            }
        }
    }
}
