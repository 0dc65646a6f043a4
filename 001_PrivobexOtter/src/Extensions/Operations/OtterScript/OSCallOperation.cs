/*
 * Runs a script stored as a raft item, found by name, through the shared invocation base; it is
 * the variant that accepts Parameters, since it overrides that property with a real one.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using Privobex.Diagnostics;
using Privobex.Documentation;
using Privobex.Extensibility;
using Privobex.Extensibility.Operations;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Otter.Extensions.ScriptingProviders;

namespace Privobex.Otter.Extensions.Operations.OtterScript;

[ScriptAlias("OSCall")]
[DisplayName("OSCall")]
[DefaultProperty(nameof(ScriptName))]
[Description("Executes an OtterScript Script stored in a raft.")]
public sealed class OSCallOperation : InvokeOtterScriptOperationBase, IScriptingOperation
{
    [Required]
    [ScriptAlias("Name")]
    [DisplayName("Name")]
    [Description("The name of the script asset.")]
    public string? ScriptName { get; set; }

    [ScriptAlias("Parameters")]
    public override IReadOnlyDictionary<string, Privobex.ExecutionEngine.RuntimeValue>? Parameters { get; set; }

    /// <summary>
    /// The scripting interface members take no arguments or environment variables: writes are
    /// dropped and the language is fixed.
    /// </summary>
    string? IScriptingOperation.Arguments { get => null; set { } }
    IReadOnlyDictionary<string, string>? IScriptingOperation.EnvironmentVariables { get => null; set { } }
    ScriptLanguageInfo IScriptingOperation.ScriptLanguage => new OtterScriptLanguage();

    protected override INestedOtterScript? CreateNestedScript(IOperationExecutionContext context)
    {
        var nameOfTargetScript = this.ScriptName!;
        // The extension is added when absent, compared without case: deploy becomes deploy.otter,
        // while Deploy.OTTER is kept as it is.
        if (!nameOfTargetScript.EndsWith(".otter", StringComparison.OrdinalIgnoreCase))
            nameOfTargetScript += ".otter";
    

        var rfInfo = SDK.GetRaftItem(RaftItemType.Script, nameOfTargetScript, context);
        // A missing item is logged as an error and null is returned, so the base ends without
        // running anything.
        if (rfInfo == null)
        {
            this.LogError("Could not find script " + nameOfTargetScript + ".");
            return null;
        }

        return context.CreateNestedOtterScript(rfInfo.Content);
    }

    protected override ExtendedRichDescription GetDescription(IOperationConfiguration config)
    {
        return new ExtendedRichDescription(
            new RichDescription("OSCall ", new Hilite(config["ScriptName"]))
        );
    }
}
