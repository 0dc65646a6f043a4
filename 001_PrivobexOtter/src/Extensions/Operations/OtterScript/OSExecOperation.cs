/*
 * Runs script text given inline, with no stored item and no Parameters, through the shared
 * invocation base.
 */
using System.ComponentModel;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;

namespace Privobex.Otter.Extensions.Operations.OtterScript;

[ScriptAlias("OSExec")]
[DisplayName("OSExec")]
[DefaultProperty(nameof(ScriptText))]
[Description("Executes an OtterScript string.")]
public sealed class OSExecOperation : InvokeOtterScriptOperationBase
{
    [Required]
    [ScriptAlias("ScriptText")]
    [DisplayName("Script text")]
    public string? ScriptText { get; set; }

    protected override INestedOtterScript? CreateNestedScript(IOperationExecutionContext context)
    {
        // Blank or whitespace-only text is a warning, not an error, and returns null so nothing
        // runs.
        if (string.IsNullOrWhiteSpace(this.ScriptText))
        {
            this.LogWarning("Script is empty; nothing to do.");
            return null;
        }

        return context.CreateNestedOtterScript(this.ScriptText);
    }

    protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
    {
        var scriptText = config["ScriptText"].ToString();

        // Text longer than 25 characters is cut to its first 20 plus an ellipsis: 30 characters
        // become 23, and 25 or fewer are shown whole.
        if (scriptText?.Length > 25)
            scriptText = scriptText[..20] + "...";

        return new ExtendedRichDescription(
            new RichDescription("OSExec", new Hilite(scriptText))
        );
    }
}
