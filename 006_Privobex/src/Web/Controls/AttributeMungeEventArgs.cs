using System;
using System.Collections.Specialized;

namespace Privobex.Web.Controls
{
    public sealed class AttributeMungeEventArgs : EventArgs
    {
        public AttributeMungeEventArgs(NameValueCollection attributes) => this.Attributes = attributes;

        /// <summary>
        /// The element's attributes about to be written; a null value is not written.
        /// </summary>
        public NameValueCollection Attributes { get; }
    }
}
