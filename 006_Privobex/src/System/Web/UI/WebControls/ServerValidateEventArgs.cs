namespace System.Web.UI.WebControls;

public sealed class ServerValidateEventArgs : EventArgs
{
    public ServerValidateEventArgs(string value, bool isValid)
    {
        this.Value = value;
        this.IsValid = isValid;
    }

    public string Value { get; }
    public bool IsValid { get; set; }
}
