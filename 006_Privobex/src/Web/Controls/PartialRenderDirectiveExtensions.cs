namespace Privobex.Web.Controls
{
    public static class PartialRenderDirectiveExtensions
    {
        extension(PartialRenderDirective directive)
        {
            /// <summary>
            /// False for a null directive too, so a control whose UpdateOnClose is never set
            /// updates nothing.
            /// </summary>
            public bool HasTargets => directive?.Target != null;
        }
    }
}
