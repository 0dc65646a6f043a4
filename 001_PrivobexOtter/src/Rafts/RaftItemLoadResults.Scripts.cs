using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;

namespace Privobex.Otter.Rafts;

public readonly partial struct RaftItemLoadResults
{
    /// <summary>
    /// The scoped name of a script without the file extension of its scripting language; other
    /// items, and scripts of no known language, keep their whole scoped name.
    /// </summary>
    public static string? GetScriptDisplayName(RaftItemId? scriptId)
    {
        if (scriptId is null)
            return null;

        var name = scriptId.ToScopedString();
        var dotIndex = name.LastIndexOf('.');
        if (scriptId.ItemType != RaftItemType.Script || dotIndex <= 0 || GetScriptingProvider(name[dotIndex..]) == null)
            return name;

        return name[..dotIndex];
    }

    private static ScriptLanguageInfo? GetScriptingProvider(string fileExtension)
    {
        lock (scriptingProviders)
        {
            if (scriptingProviders.Count == 0)
            {
                foreach (var language in ExtensionsManager.GetScriptLanguages())
                    scriptingProviders.TryAdd(language.FileExtension, language);
            }

            return scriptingProviders.GetValueOrDefault(fileExtension);
        }
    }
}
