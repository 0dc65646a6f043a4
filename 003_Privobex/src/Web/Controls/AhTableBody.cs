/*
 * Table body element whose child collection is typed to AhTableRow; Rows exposes that collection
 * as a list and is null when Controls is null.
 */
using System.Collections.Generic;

namespace Privobex.Web.Controls
{
    public class AhTableBody : Element
    {
        public AhTableBody() : base("tbody")
        {
            
        }
        public AhTableBody(object content) : base("tbody", content)
        {
            
        }
        public AhTableBody(params object[] content) : base("tbody", content)
        {
            
        }
        /// <summary>
        /// The typed collection is wrapped into the control collection the framework expects, and
        /// Rows unwraps the same one.
        /// </summary>
        protected override System.Web.UI.ControlCollection CreateControlCollection() => AhControls.WrapCollection<AhTableRow>(new SimpleControlCollection<AhTableRow>(this, false));

        public IList<AhTableRow> Rows => this.Controls == null ? null : AhControls.UnwrapCollection<AhTableRow>(this.Controls);
    }
}
