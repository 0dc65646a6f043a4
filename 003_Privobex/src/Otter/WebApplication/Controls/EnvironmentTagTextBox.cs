/*
 * Builds a tag box whose suggestions are all environment names loaded from the database, with each
 * name mapped to its id. The overloads preselect tags by name, and the selection is read back
 * either as names or as a comma-separated list of ids.
 */
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Data;
using Privobex.Web.Controls;

namespace Privobex.Otter.WebApplication.Controls;

internal sealed class EnvironmentTagTextBox : TagTextBox
{
    private Dictionary<string, int> idsByName; //specifically *not* case insensitive, so we can retain the capitalization

    public EnvironmentTagTextBox()
    {
        // ToDictionary throws if two environments share exactly the same name.
        this.idsByName = DB.Environments_GetEnvironments().ToDictionary(e => e.Environment_Name, e => e.Environment_Id);
        this.Tags = this.idsByName.Keys.ToList();
    }
    public EnvironmentTagTextBox(IEnumerable<Environments_Extended> environments)
        : this(environments.Select(e => e.Environment_Name))
    {
    }
    public EnvironmentTagTextBox(IEnumerable<Environments_Slim> environments)
        : this(environments.Select(e => e.Environment_Name))
    {
    }
    public EnvironmentTagTextBox(IEnumerable<string> selected)
        : this()
    {
        this.SelectedTags.AddRange(selected);
    }

    /// <summary>
    /// Each selected tag must exactly match a loaded name, or the indexer throws. Example: selected
    /// environments with ids 3 and 7 give "3,7".
    /// </summary>
    public string SelectedEnvironmentIdsCsv => string.Join(",", this.SelectedTags.Select(t => this.idsByName[t]));
    public IList<string> SelectedEnvironmentNames => this.SelectedTags.ToList();
}
