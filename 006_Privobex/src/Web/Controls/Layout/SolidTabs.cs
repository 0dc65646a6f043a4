namespace Privobex.Web.Controls.Layout
{
    /// <summary>
    /// A tab strip written with the classes "tabs solid".
    /// </summary>
    public sealed class SolidTabs : TabStrip
    {
        public SolidTabs(params object[] tabs)
            : base("solid", tabs)
        {
        }
    }
}
