/*
 * Presents the child controls of a parent control as a typed collection of TControl, holding no
 * list of its own and reading or changing parent.Controls on every call. Count, CopyTo and
 * enumeration filter the children down to those of type TControl, while the index-based members
 * and Contains, Add, Remove and Clear work directly on the parent's full collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;

namespace Privobex.Web.Controls
{
    public sealed class ControlCollectionWrapper<TControl> : ICollection<TControl>
        where TControl : Control
    {
        private Control parent;
        private ControlCollection ParentControls { get { return this.parent.Controls; } }

        public ControlCollectionWrapper(Control parent)
        {
            this.parent = parent;
        }

        public int Count
        {
            get { return this.ParentControls.OfType<TControl>().Count(); }
        }
        public bool IsReadOnly
        {
            get { return this.ParentControls.IsReadOnly; }
        }
        /// <summary>
        /// The index counts positions among all of the parent's children, not only TControl ones,
        /// as do IndexOf, Insert and RemoveAt; a child of another type at that position yields
        /// null.
        /// </summary>
        public TControl this[int index]
        {
            get { return this.ParentControls[index] as TControl; }
        }

        public void Add(TControl item)
        {
            this.ParentControls.Add(item);
        }
        public void AddRange(IEnumerable<TControl> items)
        {
            this.ParentControls.AddRange(items);
        }
        public void Clear()
        {
            this.ParentControls.Clear();
        }
        public bool Contains(TControl item)
        {
            return this.ParentControls.Contains(item);
        }
        /// <summary>
        /// Copies only the TControl children, in their order in the parent.
        /// </summary>
        public void CopyTo(TControl[] array, int arrayIndex)
        {
            this.ParentControls.OfType<TControl>().ToList().CopyTo(array, arrayIndex);
        }
        public IEnumerator<TControl> GetEnumerator()
        {
            return this.ParentControls.OfType<TControl>().GetEnumerator();
        }
        /// <summary>
        /// Returns false without touching the collection when the item is not a child of the
        /// parent.
        /// </summary>
        public bool Remove(TControl item)
        {
            bool removed = this.Contains(item);

            if (removed)
                this.ParentControls.Remove(item);
            
            return removed;
        }
        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }
        public int IndexOf(TControl item)
        {
            return this.ParentControls.IndexOf(item);
        }
        public void Insert(int index, TControl item)
        {
            this.ParentControls.AddAt(index, item);
        }
        public void RemoveAt(int index)
        {
            this.ParentControls.RemoveAt(index);
        }
    }
}
