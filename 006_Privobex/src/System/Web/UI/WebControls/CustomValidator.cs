namespace System.Web.UI.WebControls;

/// <summary>
/// A rule checked only on the server, through the ServerValidate event.
/// </summary>
public class CustomValidator : BaseValidator
{
    public event ServerValidateEventHandler ServerValidate;

    protected override string RuleName => "custom";

    public bool Validate(string value)
    {
        var args = new ServerValidateEventArgs(value, true);
        this.ServerValidate?.Invoke(this, args);
        return args.IsValid;
    }
}
