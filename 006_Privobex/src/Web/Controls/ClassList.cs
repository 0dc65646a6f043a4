using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// A live list of the names in an element's class attribute.
    /// </summary>
    internal sealed class ClassList : IList<string>
    {
        private readonly Element element;

        public ClassList(Element element) => this.element = element;

        /// <summary>
        /// Every read parses Class again, so changes made to Class directly show up at once.
        /// </summary>
        public int Count => this.Read().Count;
        public bool IsReadOnly => false;

        public string this[int index]
        {
            get => this.Read()[index];
            // Indexes count names after splitting, not characters.
            set => this.Change(l => l[index] = value);
        }

        public void Add(string item) => this.Change(l => l.Add(item));
        public void Insert(int index, string item) => this.Change(l => l.Insert(index, item));
        public bool Remove(string item)
        {
            bool removed = false;
            // Removes only the first occurrence of the name.
            this.Change(l => removed = l.Remove(item));
            return removed;
        }
        public void RemoveAt(int index) => this.Change(l => l.RemoveAt(index));
        public void Clear() => this.Change(l => l.Clear());
        public bool Contains(string item) => this.Read().Contains(item);
        public int IndexOf(string item) => this.Read().IndexOf(item);
        public void CopyTo(string[] array, int arrayIndex) => this.Read().CopyTo(array, arrayIndex);
        public IEnumerator<string> GetEnumerator() => this.Read().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();

        /// <summary>
        /// Only spaces separate names; repeated spaces give no empty names.
        /// </summary>
        private List<string> Read() => (this.element.Class ?? string.Empty).Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
        private void Change(Action<List<string>> change)
        {
            var list = this.Read();
            change(list);
            // Blank names are dropped on write; when none are left, Class becomes null instead of
            // an empty string.
            var value = string.Join(" ", list.Where(c => !string.IsNullOrWhiteSpace(c)));
            this.element.Class = value.Length > 0 ? value : null;
        }
    }
}
