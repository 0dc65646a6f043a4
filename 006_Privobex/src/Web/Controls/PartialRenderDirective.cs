/*
 * Names the control or controls to re-render on the client, plus a data string, and yields their
 * client IDs and an ID selector covering them. Target is the single or first control. The targets
 * array is set only by the params constructor and takes precedence over Target for IDs and the
 * selector.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.UI;

namespace Privobex.Web.Controls
{
    [Undisclosed]
    public sealed class PartialRenderDirective
    {
        private string data;
        private Control[] targets;

        public PartialRenderDirective()
        {
        }
        public PartialRenderDirective(Control target)
        {
            if (target == null)
                throw new ArgumentNullException("target");

            this.Target = target;
        }
        public PartialRenderDirective(Control target, string data)
        {
            if (target == null)
                throw new ArgumentNullException("target");

            this.Target = target;
            this.data = data;
        }

        public PartialRenderDirective(params Control[] targets)
        {
            // Target becomes the first element, or null for an empty array, in which case
            // GetSelector returns null although the array is set.
            this.targets = targets ?? throw new ArgumentNullException("targets");
            this.Target = targets.FirstOrDefault();
        }

        /// <summary>
        /// A null control converts to a null directive rather than throwing as the constructor
        /// would.
        /// </summary>
        public static implicit operator PartialRenderDirective(Control target)
        {
            if (target == null)
                return null;

            return new PartialRenderDirective(target);
        }

        public Control Target { get; set; }
        public string Data 
        {
            // With no data set, this falls back to the target's server ID (not its ClientID), so
            // it needs Target.
            get { return this.data ?? this.Target.ID; }
            set { this.data = value; }
        }

        /// <summary>
        /// Null entries are skipped; targets {a, null, b} with client IDs x and y give "x", "y".
        /// </summary>
        public IEnumerable<string> GetTargetIds() => (this.targets ?? new[] { this.Target }).Where(t => t != null).Select(t => t.ClientID);

        public string GetSelector()
        {
            // Example: two targets with client IDs p_a and p_b give "#p_a,#p_b".
            if (this.Target == null)
                return null;

            // Uses ClientID rather than ID, so the selector matches the rendered element inside
            // naming containers; a directive for several targets names each of them.
            return string.Join(",", this.GetTargetIds().Select(id => "#" + id));
        }
    }
}
