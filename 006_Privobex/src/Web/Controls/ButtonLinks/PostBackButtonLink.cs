using System;
using System.Threading.Tasks;

namespace Privobex.Web.Controls.ButtonLinks
{
    /// <summary>
    /// A button that posts the page's form; when the post is valid, the page runs Click and
    /// ClickAsync of the button that was clicked.
    /// </summary>
    public class PostBackButtonLink : ButtonLink, ISimplePostControl
    {
        private bool clicked;

        public PostBackButtonLink()
        {
        }
        public PostBackButtonLink(string text, Action callback)
        {
            this.InnerText = text;
            this.Click = callback;
        }
        public PostBackButtonLink(string text, Func<Task> doAction)
        {
            this.InnerText = text;
            this.ClickAsync = doAction;
        }

        public Action Click { get; set; }
        public Func<Task> ClickAsync { get; set; }

        string ISimplePostControl.Key
        {
            get => this.Attributes["name"];
            set => this.Attributes["name"] = value;
        }

        void ISimplePostControl.SetValue(string value) => this.clicked = value != null;
        void ISimplePostControl.ProcessValidPost()
        {
            if (!this.clicked)
                return;

            this.Click?.Invoke();
            this.ClickAsync?.Invoke().GetAwaiter().GetResult();
        }

        /// <summary>
        /// Written as a submit button, so the form posts its name only when it is the one clicked.
        /// </summary>
        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            if (!this.Visible)
                return;

            this.AddButtonClasses();
            writer.WriteStartTag("button");
            writer.WriteAttribute("type", "submit");
            if (!string.IsNullOrEmpty(this.ID))
                writer.WriteAttribute("id", this.ClientID);
            foreach (var key in this.Attributes.AllKeys)
            {
                if (key != "href")
                    writer.WriteAttribute(key, this.Attributes[key]);
            }
            writer.WriteAttribute("value", "1");
            this.WriteInnerHtml(writer);
            writer.WriteEndTag();
        }
    }
}
