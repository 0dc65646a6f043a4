namespace Privobex.Web.Controls
{
    /// <summary>
    /// The look of an InfoBlock; its lower-cased name is written as a class.
    /// </summary>
    public enum InfoBlockType
    {
        None,
        Default,
        Info,
        Information,
        Hint,
        Tip,
        General,
        Important,
        Alert,
        Success,
        Warning,
        Error,
        Failed,
        Cancelled,
        Debug,
        Drifted,
        Pending,
        Executing,
        Running,
        Working,
        Progress,
        Unknown,
        Inactive,
        Secondary,
        Dark,
        Transparent,
        Folder,
        SuperDisabled
    }
}
