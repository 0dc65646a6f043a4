/*
 * Wraps a link so it renders normally only for a user who may perform the given scoped task. For
 * anyone else it writes a plain anchor that keeps the link's other attributes and children but
 * drops href and onclick. The ID and the ID requirement are forwarded to the wrapped link, so
 * client ID policy applies to the link rather than to this wrapper.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Security;

namespace Privobex.Web.Controls
{
    public sealed class SecuredLinkWrapper : SimplePageControl, IMandatoryClientIdPolicyContainer
    {
        private readonly A wrappedLink;
        private readonly ScopedTask task;

        public SecuredLinkWrapper(A wrappedLink, ScopedTask task)
        {
            this.wrappedLink = wrappedLink;
            this.task = task;
        }

        public string ID
        {
            // Goes through the link's explicit interface implementation, so setting the wrapper's
            // ID sets the link's own ID.
            get { return ((IMandatoryClientIdPolicyContainer)this.wrappedLink).ID; }
            set { ((IMandatoryClientIdPolicyContainer)this.wrappedLink).ID = value; }
        }
        public bool? IsIdRequired => this.wrappedLink.IsIdRequired;
        protected override void WriteHtml(SlimHtmlTextWriter writer)
        {
            // The task is checked on every render against the current user context, so the same
            // wrapper can output different markup for different users.
            if (UserContext.Current.CanPerformTask(in this.task))
            {
                ((ISimpleControl)this.wrappedLink).WriteHtml(writer);
            }
            else
            {
                // The fallback anchor is written here rather than by the link itself, because the
                // link's own rendering would include its href and onclick.
                writer.WriteStartTag("a");
                foreach (var attr in this.wrappedLink.Attributes.AllKeys.Select(k => new KeyValuePair<string, string>(k, this.wrappedLink.Attributes[k])))
                {
                    // Keys are compared ignoring case, so HREF or OnClick are dropped too. Every
                    // other attribute, such as class or title, is copied with its value.
                    if (!string.Equals(attr.Key, "onclick", StringComparison.OrdinalIgnoreCase)
                        && !string.Equals(attr.Key, "href", StringComparison.OrdinalIgnoreCase))
                    {
                        writer.WriteAttribute(attr.Key, attr.Value);
                    }
                }

                // Only children that implement ISimpleControl are written, and the line break goes
                // out only when the link has at least one child.
                if (this.wrappedLink.Controls.Count > 0)
                {
                    writer.WriteLine();
                    foreach (var c in this.wrappedLink.Controls.OfType<ISimpleControl>())
                        c.WriteHtml(writer);
                }

                writer.WriteEndTag();
            }
        }

        private sealed class ControlCollectionWrapper : IList<ISimpleControl>
        {
            private readonly IList<ISimpleControl> wrappedCollection;

            public ControlCollectionWrapper(IList<ISimpleControl> wrappedCollection)
            {
                this.wrappedCollection = wrappedCollection;
            }

            #region IList<ISimpleControl> Members

            public ISimpleControl this[int index]
            {
                get { return this.wrappedCollection[index]; }
                set { this.wrappedCollection[index] = value; }
            }

            public int Count => this.wrappedCollection.Count;
            public bool IsReadOnly => this.wrappedCollection.IsReadOnly;

            public void Add(ISimpleControl item)
            {
                this.wrappedCollection.Add(item);
            }

            public void Clear()
            {
                this.wrappedCollection.Clear();
            }

            public bool Contains(ISimpleControl item)
            {
                return this.wrappedCollection.Contains(item);
            }

            public void CopyTo(ISimpleControl[] array, int arrayIndex)
            {
                this.wrappedCollection.CopyTo(array, arrayIndex);
            }

            public IEnumerator<ISimpleControl> GetEnumerator()
            {
                return this.wrappedCollection.GetEnumerator();
            }

            public int IndexOf(ISimpleControl item)
            {
                return this.wrappedCollection.IndexOf(item);
            }

            public void Insert(int index, ISimpleControl item)
            {
                this.wrappedCollection.Insert(index, item);
            }

            public bool Remove(ISimpleControl item)
            {
                return this.wrappedCollection.Remove(item);
            }

            public void RemoveAt(int index)
            {
                this.wrappedCollection.RemoveAt(index);
            }

            #endregion

            #region IEnumerable Members

            System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
            {
                return this.wrappedCollection.GetEnumerator();
            }

            #endregion
        }
    }
}
