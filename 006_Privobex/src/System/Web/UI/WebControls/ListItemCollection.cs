using System.Collections.ObjectModel;

namespace System.Web.UI.WebControls;

public sealed class ListItemCollection : Collection<ListItem>
{
}
