/*
 * Table head element whose children are typed to header rows, exposed through Rows, which is null
 * when Controls is null. The table reads the first header row for its column count and for the
 * error row's span.
 */
using System.Collections.Generic;

namespace Privobex.Web.Controls
{
    public class AhTableHead : Element
    {
        public AhTableHead() : base("thead")
        {
            
        }
        public AhTableHead(object content) : base("thead", content)
        {
            
        }
        public AhTableHead(params object[] content) : base("thead", content)
        {
            
        }

        protected override System.Web.UI.ControlCollection CreateControlCollection() =>
            AhControls.WrapCollection<AhTableHeaderRow>(new SimpleControlCollection<AhTableHeaderRow>(this, false));

        public IList<AhTableHeaderRow> Rows => this.Controls == null ? null : AhControls.UnwrapCollection<AhTableHeaderRow>(this.Controls);
    }
}
