using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// A typed view of a control collection: changes to it are changes to the collection. Other
    /// controls can be added through it too; they are written but not enumerated.
    /// </summary>
    public sealed class ControlList<T> : IList<T> where T : Control
    {
        private readonly ControlCollection controls;

        internal ControlList(ControlCollection controls) => this.controls = controls;

        /// <summary>
        /// Count includes controls that are not T, while enumeration skips them, so the two can
        /// differ.
        /// </summary>
        public int Count => this.controls.Count;
        public bool IsReadOnly => false;

        public T this[int index]
        {
            // Reading a control that is not a T throws InvalidCastException.
            get => (T)this.controls[index];
            set => this.controls[index] = value;
        }

        public void Add(T item) => this.controls.Add(item);
        /// <summary>
        /// Lets controls of other types into the collection.
        /// </summary>
        public void Add(Control item) => this.controls.Add(item);
        public void AddRange(IEnumerable<Control> items)
        {
            foreach (var item in items)
                this.controls.Add(item);
        }
        public void Insert(int index, T item) => this.controls.AddAt(index, item);
        public bool Remove(T item) => this.controls.Remove(item);
        public void RemoveAt(int index) => this.controls.RemoveAt(index);
        public void Clear() => this.controls.Clear();
        public bool Contains(T item) => this.controls.Contains(item);
        public int IndexOf(T item) => this.controls.IndexOf(item);
        /// <summary>
        /// Only T controls are copied, in collection order.
        /// </summary>
        public void CopyTo(T[] array, int arrayIndex) => this.controls.OfType<T>().ToList().CopyTo(array, arrayIndex);
        public IEnumerator<T> GetEnumerator() => this.controls.OfType<T>().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => this.GetEnumerator();
    }
}
