namespace Privobex.Web.Controls.Layout
{
    public sealed class UnderlinedTabs : TabStrip
    {
        public UnderlinedTabs(params object[] tabs)
            : base("underlined", tabs)
        {
        }
    }
}
