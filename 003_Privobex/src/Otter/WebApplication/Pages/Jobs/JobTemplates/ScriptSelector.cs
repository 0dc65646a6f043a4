/*
 * Builds one searchable dropdown of plan, module and script raft items, placed in option groups by
 * script language, and exposes the chosen item as a raft item id. The list is loaded once in the
 * constructor from a raft item source that is disposed when the constructor ends. Validation runs
 * during rendering. An invalid result is drawn only on postback, by wrapping the dropdown in an
 * error span with the message after it.
 */
using System.Linq;
using System.Threading.Tasks;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Rafts;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

#nullable enable

namespace Privobex.Otter.WebApplication.Pages.Jobs.JobTemplates;

/// <summary>
/// Dropdown of plan, module and script (/scripts/create's kind) items, grouped by script type. It reports an
/// error only when Required is set and nothing is selected.
/// </summary>
internal sealed class ScriptSelector : SimplePageControl, ISimpleValidator
{
    private readonly Select2 ddlScripts;
    /// <summary>
    /// Kept so that PlaceholderText can change the placeholder option's text after construction.
    /// </summary>
    private readonly Option firstOption;

    public ScriptSelector()
    {
        this.firstOption = new Option("select script...", "");
        this.ddlScripts = new Select2(this.firstOption);

        // Modules and plans get fixed OtterScript group labels. Other scripts are grouped by the
        // language name looked up for the item, or "Unknown" when no language info is found.
        static Option selectOptions(RaftItemLoadResults r)
        {
            string type;
            if (r.RaftItemId.ItemType == RaftItemType.Module)
                type = "OtterScript (Module)";
            else if (r.RaftItemId.ItemType == RaftItemType.Plan)
                type = "OtterScript (Plan)";
            else
                type = Scripting.GetLanguageInfo(r.RaftItemId)?.LanguageName ?? "Unknown";

            return new Option(r.ScriptDisplayName, r.RaftItemId!.ToString()) { OptGroup = type };
        }

        using var source = new RaftItemSource();
        this.ddlScripts.Controls.Add(
            from r in source.GetAllItems(RaftItemType.Plan, RaftItemType.Module, RaftItemType.Script)
            where !r.ItemName.EndsWith("#")
            select selectOptions(r)
        );
        this.Controls.Add(this.ddlScripts);
    }
    public RaftItemId? SelectedScriptId
    {
        get => RaftItemId.TryParse(this.ddlScripts.SelectedValue);
        set => this.ddlScripts.SelectedValue = value?.ToString();
    }
    public string PlaceholderText
    {
        get => this.firstOption.InnerText;
        set => this.firstOption.InnerText = value;
    }
    public string? FieldName { get; set; }
    public bool Required { get; set; }
    public string? ValueValidationMessage { get; set; }
    public bool AutoPostBack
    {
        get => this.ddlScripts.AutoPostBack;
        set => this.ddlScripts.AutoPostBack = value;
    }

    protected override void WriteHtml(SlimHtmlTextWriter writer)
    {
        if (!this.Visible)
            return;

        var validation = this.Validate();

        // Checking IsPostBack keeps a required but empty selector from showing an error on first
        // page load; a missing Page counts as not a postback.
        if ((this.Page?.IsPostBack ?? false) && !validation.IsValid)
        {
            writer.WriteStartTag("span");
            writer.WriteAttribute("class", "ahvalidator error");
        }

        base.WriteHtml(writer);

        if ((this.Page?.IsPostBack ?? false) && !validation.IsValid)
        {
            writer.WriteStartTag("span");
            writer.WriteAttribute("class", "message");
            writer.Write(validation.Message);
            writer.WriteEndTag();

            // Closes the outer error span that was opened before the dropdown was written.
            writer.WriteEndTag();
        }
    }

    Task<ValidationResults> ISimpleValidator.ValidateAsync() => Task.FromResult(this.Validate());

    public ValidationResults Validate()
    {
        if (!this.Required || !string.IsNullOrEmpty(this.ddlScripts.SelectedValue))
            return default;

        // With no custom message, FieldName "Deploy script" gives "Deploy script is required.",
        // and a null FieldName gives "Script is required."
        var message = this.ValueValidationMessage ?? (this.FieldName ?? "Script") + " is required.";
        return new ValidationResults(false, message);
    }
}
