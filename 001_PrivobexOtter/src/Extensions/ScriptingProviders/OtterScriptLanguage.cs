/*
 * Describes OtterScript to the script framework and pulls description and parameter metadata from
 * a compiled script's additional headers. ParseScriptInfo opens the script text, compiles it and
 * passes the result to Parse. Parse takes the description from the first header that starts with
 * "Description ". It turns each "Parameter " header into a parameter. A malformed parameter header
 * becomes a warning rather than a failure. Any exception thrown while reading or compiling is
 * returned as an error ScriptInfo instead of being rethrown.
 */
using System.ComponentModel;
using Privobex.Extensibility;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Otter.Extensions.Operations.OtterScript;

namespace Privobex.Otter.Extensions.ScriptingProviders;

[DisplayName("OtterScript")]
[Description("Parses additional headers in OtterScript scripts.")]
public sealed class OtterScriptLanguage : ScriptLanguageInfo
{
    public override string LanguageName => "OtterScript";
    public override string FileExtension => ".otter";
    public override string SyntaxName => "otterscript";
    public override Type CallOperationType => typeof(OSCallOperation);
    public override ScriptParameterUsage ParameterUsage => ScriptParameterUsage.Named;
    public override FileResource? Icon { get; } = new Privobex.Extensions.Scripting.AhEmbeddedFileResourceShim("otterscript.svg", "image/svg+xml");

    public static ScriptInfo Parse(Privobex.ExecutionEngine.Parser.Processor.ScriptProcessorOutput compiledScript)
    {
        var warnings = new List<string>();
        // The prefix includes its trailing space, so "Description Deploys the app" yields "Deploys
        // the app". When no header matches, the description is null.
        var description = compiledScript.AdditionalHeaders.FirstOrDefault(s => s.StartsWith("Description "))?.Substring("Description ".Length);

        // ToList runs the lazy iterator now, so warnings is fully filled before it is handed to
        // ScriptInfo.
        var parameters = GetParameters(compiledScript.AdditionalHeaders, warnings).ToList();

        return new ScriptInfo(parameters, description, warnings);
    }

    protected override ScriptInfo ParseScriptInfo(Privobex.Extensibility.RaftRepositories.RaftItem2 script)
    {
        try
        {
            using var reader = script.OpenTextReader();
            var compiledScript = ExecutionEngine.Parser.Compiler.Compile(reader);
            return Parse(compiledScript);
        }
        catch (Exception ex)
        {
            return new ScriptInfo(ex);
        }
    }

    private static IEnumerable<ScriptParameterInfo> GetParameters(IEnumerable<string> additionalHeaders, List<string> warnings)
    {
        // The index starts at -1 so the first header is numbered 0. It counts every header, not
        // only Parameter ones, so a bad parameter in the third header is reported as #2.
        int i = -1;
        foreach (string ah in additionalHeaders)
        {
            i++;
            if (ah.StartsWith("Parameter "))
            {
                ScriptParameterInfo? param;
                try
                {
                    param = ScriptParameterInfo.Parse(ah.Substring("Parameter ".Length));
                }
                catch (FormatException ex)
                {
                    warnings.Add($"##AH #{i} format error: {ex.Message}");
                    param = null;
                }

                if (param != null)
                    yield return param;
            }
        }
    }
}
