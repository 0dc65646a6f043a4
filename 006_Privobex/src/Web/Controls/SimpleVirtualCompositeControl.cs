namespace Privobex.Web.Controls
{
    /// <summary>
    /// A control made of other controls, written without an element of its own.
    /// </summary>
    public class SimpleVirtualCompositeControl : SimplePageControl
    {
        public SimpleVirtualCompositeControl()
        {
        }
        public SimpleVirtualCompositeControl(params object[] content)
            : base(content)
        {
        }
    }
}
