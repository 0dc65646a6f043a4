/*
 * Declares an abstract base for statement editors that so far holds only a public parameterless
 * constructor.
 */
using Privobex.Otter.Extensions;
using Privobex.Otter.Web.Controls.Plans.ArgumentEditors;
using Privobex.Web.Controls;
using Privobex.Web.DP;
using Util;

namespace Privobex.Otter.Web.Controls.Plans
{
    public abstract class StatementEditor
    {
        public StatementEditor()
        {
        }
    }
}
