/*
 * Lets the user pick a plan, module or pipeline task group script in two steps: a type dropdown,
 * then a searchable list for that type that is shown only while its type is selected. Items are
 * grouped by the key from getItemKey, so task group scripts are keyed by file extension. Each plan
 * or module group, and each extension group with a known language, gets a type option and its own
 * list. The selected id is read from and set on whichever list matches the type.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Rafts;
using Privobex.Web.Controls;
using Select2 = Privobex.Web.Controls.Select2;
using Option = Privobex.Web.Controls.SimpleHtml.Option;
using Div = Privobex.Web.Controls.SimpleHtml.Div;

namespace Privobex.Otter.WebApplication.Pages.Jobs.JobTemplates;

internal sealed class ScriptSelector2 : SimplePageControl
{
    private readonly Privobex.Web.Controls.SimpleHtml.Select ddlScriptType = new(new Option("Select type...", ""));
    /// <summary>
    /// Maps each type key to its list. Every value in the type dropdown apart from the empty
    /// placeholder has an entry here, and the getter relies on that.
    /// </summary>
    private readonly Dictionary<string, Select2> scriptLists = [];

    public ScriptSelector2()
    {
        this.Controls.Add(new Div(this.ddlScriptType));

        using var source = new RaftItemSource();
        foreach (var g in from i in (source.GetAllItems(RaftItemType.PipelineTaskGroup, RaftItemType.Plan, RaftItemType.Module).ToList())
                          group i by getItemKey(i.RaftItemId) into g
                          where g.Key != null
                          select g)
        {
            // Extension keys whose language can't be resolved are skipped, so scripts of that kind
            // don't appear at all.
            if (g.Key.StartsWith("."))
            {
                var langInfo = Scripting.GetLanguageInfo(g.Key);
                if (langInfo is null)
                    continue;

                this.ddlScriptType.Items.Add(new Option(langInfo.LanguageName + " (" + langInfo.FileExtension + ")", g.Key));
            }
            else if (g.Key == "Plan")
            {
                this.ddlScriptType.Items.Add(new Option("Orchestrations (OtterScript)", "Plan"));
            }
            else if (g.Key == "Module")
            {
                this.ddlScriptType.Items.Add(new Option("Modules (OtterScript)", "Module"));
            }
            else
            {
                continue;
            }

            var ddlScript = new Select2(from s in g select new Option(s.Name, s.RaftItemId.ToString()));
            this.scriptLists.Add(g.Key, ddlScript);

            this.Controls.Add(
                new Hideable(new Div(ddlScript))
                {
                    Hideable.ShowIf(this.ddlScriptType, g.Key)
                }
            );
        }
    }

    public RaftItemId? SelectedScriptId
    {
        get
        {
            if (string.IsNullOrEmpty(this.ddlScriptType.SelectedValue))
                return null;

            return RaftItemId.TryParse(this.scriptLists[this.ddlScriptType.SelectedValue].SelectedValue);
        }
        set
        {
            var key = getItemKey(value);
            // An id whose key has no list, such as a script with an unlisted extension, clears the
            // type selection instead of choosing a type with no matching list.
            if (key != null && !this.scriptLists.ContainsKey(key))
                key = null;
            this.ddlScriptType.SelectedValue = key;
            if (key != null)
                this.scriptLists[key].SelectedValue = value.ToString();
        }
    }

    private static string? getItemKey(RaftItemId? id)
    {
        return id?.ItemType switch
        {
            RaftItemType.Plan => "Plan",
            RaftItemType.Module => "Module",
            RaftItemType.PipelineTaskGroup => id.ItemName.LastIndexOf('.') == -1 ? null : id.ItemName.Substring(id.ItemName.LastIndexOf('.')),
            _ => null
        };
    }
}
