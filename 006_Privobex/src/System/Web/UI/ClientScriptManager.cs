namespace System.Web.UI;

public sealed class ClientScriptManager
{
    internal ClientScriptManager()
    {
    }

    /// <summary>
    /// Posted values are not checked against the registered ones, so there is nothing to record.
    /// </summary>
    public void RegisterForEventValidation(string uniqueId, string argument)
    {
    }

    public string GetPostBackEventReference(Control control, string argument) => $"__doPostBack('{control.UniqueID}','{HttpUtility.JavaScriptStringEncode(argument)}')";
}
