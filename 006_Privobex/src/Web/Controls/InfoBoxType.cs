namespace Privobex.Web.Controls
{
    /// <summary>
    /// The look of an InfoBox; its lower-cased name is written as a class.
    /// </summary>
    public enum InfoBoxType
    {
        Default,
        Information,
        Info,
        Success,
        OK,
        Warning,
        Error,
        Attention,
        Danger,
        Important,
        Emphasis,
        Notice,
        Pending,
        Inactive,
        General,
        Message,
        NoIcon,
        PlainText
    }
}
