namespace Privobex.Web.Controls.Layout
{
    /// <summary>
    /// A tab strip written with the classes "tabs hollow".
    /// </summary>
    public sealed class HollowTabs : TabStrip
    {
        public HollowTabs(params object[] tabs)
            : base("hollow", tabs)
        {
        }
    }
}
