/*
 * A tag picker built on an inner ValidatingTextBox that holds the selected tags as one
 * comma-separated string. A select2 call on that box adds the tag interface on the client.
 * SelectedTagCollection is a live view over the string: reads split and filter it and writes
 * rebuild it, so the text box is the only selection state. When AllowTagCreation is off, reads
 * keep only entries found in Tags. All comparisons ignore case. Posted values pass through the
 * inner box's key and SetValue.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web;
using System.Collections;
using Privobex.Web.ClientResources;

namespace Privobex.Web.Controls
{
    public class TagTextBox : CompositeControl, ISimplePostControl, ISimpleControl
    {
        private SelectedTagCollection selectedTags;
        /// <summary>
        /// Created with the field, so the constructors and the collection can write its Text before
        /// CreateChildControls adds it to Controls.
        /// </summary>
        private ValidatingTextBox txtTags = new ValidatingTextBox() { ID = "txtTags" };

        public TagTextBox()
        {
            this.selectedTags = new SelectedTagCollection(this);
        }
        public TagTextBox(IEnumerable<string> tags)
            : this()
        {
            this.Tags = tags;
        }
        public TagTextBox(IEnumerable<string> tags, IEnumerable<string> selectedTags)
            : this(tags)
        {
            // Case-duplicates are dropped, keeping the first, so {"Red","red","Blue"} gives
            // "Red,Blue". A null list gives empty text, and no filtering against Tags happens
            // here.
            this.txtTags.Text = string.Join(",", (selectedTags ?? Enumerable.Empty<string>()).Distinct(StringComparer.OrdinalIgnoreCase));
        }

        public bool AllowTagCreation { get; set; }
        public IEnumerable<string> Tags { get; set; }

        public override Unit Width
        {
            get { return this.txtTags.Width; }
            set { this.txtTags.Width = value; }
        }

        public string DefaultText { get; set; }

        public SelectedTagCollection SelectedTags
        {
            get { return this.selectedTags; }
        }

        string ISimplePostControl.Key
        {
            get { return ((ISimplePostControl)this.txtTags).Key; }
            set { ((ISimplePostControl)this.txtTags).Key = value; }
        }

        public sealed class SelectedTagCollection : ICollection<string>
        {
            private TagTextBox owner;

            internal SelectedTagCollection(TagTextBox owner)
            {
                this.owner = owner;
            }

            public int Count
            {
                // The text is re-split and re-filtered on each call, so the count always reflects
                // the current Text.
                get { return this.Tags.Count(); }
            }

            /// <summary>
            /// Returns false when the tag is already present ignoring case. Otherwise it appends
            /// the tag to the filtered view and writes the result. With creation off and the tag
            /// not in Tags, the text holds it but reads filter it out.
            /// </summary>
            public bool Add(string tag)
            {
                if (string.IsNullOrEmpty(tag))
                    throw new ArgumentNullException("tag");

                if (this.Contains(tag))
                    return false;

                // Rebuilding from the filtered view also drops any stored entries that reads would
                // hide.
                owner.txtTags.Text = string.Join(",", this.Concat(new[] { tag }));
                return true;
            }
            public void AddRange(IEnumerable<string> tags)
            {
                if (tags == null)
                    throw new ArgumentNullException("tags");

                // Each tag goes through Add, so duplicates are skipped, and an empty entry throws
                // after the earlier ones have already been added.
                foreach (var tag in tags)
                    this.Add(tag);
            }
            public void Clear()
            {
                owner.txtTags.Text = string.Empty;
            }
            public bool Contains(string tag)
            {
                return this.Tags.Any(s => string.Equals(s, tag, StringComparison.OrdinalIgnoreCase));
            }
            public bool Remove(string tag)
            {
                if (!this.Contains(tag))
                    return false;

                // Removes the tag in any casing; with text "Red,Blue", Remove("red") leaves
                // "Blue".
                owner.txtTags.Text = string.Join(",", this.Except(new[] { tag }, StringComparer.OrdinalIgnoreCase));

                return true;
            }

            bool ICollection<string>.IsReadOnly
            {
                get { return false; }
            }

            void ICollection<string>.Add(string item)
            {
                this.Add(item);
            }
            void ICollection<string>.CopyTo(string[] array, int arrayIndex)
            {
                this.Tags.ToList().CopyTo(array, arrayIndex);
            }

            public IEnumerator<string> GetEnumerator()
            {
                return this.Tags.GetEnumerator();
            }
            IEnumerator IEnumerable.GetEnumerator()
            {
                return this.GetEnumerator();
            }

            private IEnumerable<string> Tags
            {
                get
                {
                    // Empty pieces are dropped, so ",a,,b," reads as a and b. Entries are not
                    // trimmed, so " a" does not match "a".
                    var selected = owner.txtTags.Text.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).AsEnumerable();

                    // Intersect yields the text entries, in text order and casing, that match some
                    // tag ignoring case; a null Tags leaves nothing selected.
                    if (!owner.AllowTagCreation)
                        selected = selected.Intersect(owner.Tags ?? Enumerable.Empty<string>(), StringComparer.OrdinalIgnoreCase);

                    // Distinct matters mainly when creation is allowed, since Intersect already
                    // yields distinct entries.
                    return selected.Distinct(StringComparer.OrdinalIgnoreCase);
                }
            }
        }

        protected override void OnPreRender(EventArgs e)
        {
            this.IncludeClientResourceInPage(PrivobexLibCR.select2);
            base.OnPreRender(e);
        }

        protected override void CreateChildControls()
        {
            this.Controls.Add(this.txtTags);

            // With creation allowed, select2 gets the known tags as suggestions. Otherwise it gets
            // id/text pairs to pick from with multiple selection on. Both forms split input on
            // commas and spaces and show DefaultText as the placeholder. The text box is added
            // first, so it precedes this call in Controls.
            this.Controls.Add(
                new JQueryMethodWithArgs
                {
                    Target = this.txtTags,
                    JQueryMethod = "select2",
                    MethodArgs = this.AllowTagCreation ?
                        (object)new { tags = this.Tags ?? Enumerable.Empty<string>(), tokenSeparators = new[] { ",", " " }, placeholder = this.DefaultText } :
                        (object)new { multiple = true, data = (this.Tags ?? Enumerable.Empty<string>()).Select(t => new { id = t, text = t }), tokenSeparators = new[] { ",", " " }, placeholder = this.DefaultText }
                }
            );
        }

        void ISimplePostControl.SetValue(string value)
        {
            ((ISimplePostControl)this.txtTags).SetValue(value);
        }
        /// <summary>
        /// Nothing extra happens on a valid post, because the value already sits in the inner text
        /// box through SetValue.
        /// </summary>
        void ISimplePostControl.ProcessValidPost()
        {
        }
        void ISimpleControl.WriteHtml(HtmlTextWriter writer)
        {
            if (!this.Visible)
                return;

            // Writes only the children that implement ISimpleControl, in Controls order.
            foreach (var control in this.Controls.OfType<ISimpleControl>())
                control.WriteHtml(writer);
        }
    }
}
