using System.Collections.Generic;
using System.Linq;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// Picks any number of tags from a list, and, with AllowTagCreation, new ones.
    /// </summary>
    public class TagTextBox2 : Select2, ISimplePostControl
    {
        public TagTextBox2(IEnumerable<string> availableTags)
            : base(availableTags.Select(t => new Option(t, t)))
        {
            // Multiple selection is set once here.
            this.AllowMultiple = true;
        }

        public List<string> SelectedTags { get; } = new();
        public bool AllowTagCreation { get; set; }

        /// <summary>
        /// A post with no values clears the selection rather than keeping the old tags.
        /// </summary>
        void ISimplePostControl.SetValues(string[] values)
        {
            this.SelectedTags.Clear();
            if (values != null)
                this.SelectedTags.AddRange(values);
        }

        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // Copied into the Select2 properties at write time, so changes made after the post
            // still appear in the HTML.
            this.SelectedValues = this.SelectedTags.ToArray();
            this.AllowOptionCreation = this.AllowTagCreation;
            base.WriteHtml(writer);
        }
    }
}
