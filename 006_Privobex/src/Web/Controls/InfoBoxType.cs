namespace Privobex.Web.Controls
{
    public enum InfoBoxType
    {
        Default,
        Information,
        Info,
        Success,
        Warning,
        Error,
        Attention,
        Danger,
        Important,
        General,
        Message
    }
}
