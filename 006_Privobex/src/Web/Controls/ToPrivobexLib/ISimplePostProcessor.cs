using System.Collections.Specialized;

namespace Privobex.Web.Controls.ToPrivobexLib
{
    /// <summary>
    /// A control that reads the whole posted form.
    /// </summary>
    public interface ISimplePostProcessor
    {
        void ProcessPost(NameValueCollection form);
    }
}
