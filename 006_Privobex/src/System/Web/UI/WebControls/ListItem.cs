namespace System.Web.UI.WebControls;

public sealed class ListItem
{
    public ListItem(string text, string value)
    {
        this.Text = text;
        this.Value = value;
    }

    public string Text { get; set; }
    public string Value { get; set; }
}
