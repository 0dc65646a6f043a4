using System;
using System.Web.UI;

namespace Privobex.Web.Controls
{
    /// <summary>
    /// A control collection that only takes controls of type T.
    /// </summary>
    public sealed class SimpleControlCollection<T> : ControlCollection where T : Control
    {
        private readonly bool readOnly;

        public SimpleControlCollection(Control owner, bool readOnly)
            : base(owner)
        {
            this.readOnly = readOnly;
        }

        /// <summary>
        /// Both ways of adding go through Check, so neither skips the type rule.
        /// </summary>
        public override void Add(Control child) => base.Add(this.Check(child));
        public override void AddAt(int index, Control child) => base.AddAt(index, this.Check(child));

        private Control Check(Control child)
        {
            // A read-only collection refuses every add, even a control of type T.
            if (this.readOnly)
                throw new InvalidOperationException("The collection is read-only.");
            if (child is not T)
                throw new ArgumentException($"{this.Owner.GetType().Name} can only contain {typeof(T).Name} controls.");

            return child;
        }
    }
}
