/*
 * Resolves a raft item to a ScriptInfo by choosing the registered script language whose
 * FileExtension matches the item name from its last dot. Failures are not thrown but returned as a
 * ScriptInfo that wraps an ArgumentException. The overloads chain from id to loaded results to
 * item, and each one adds its own check before passing on.
 */
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;

namespace Privobex.Otter.Rafts;

public static class Scripting
{
    public static ScriptInfo GetScriptInfo(RaftItemId scriptId)
    {
        if (scriptId.ItemType != RaftItemType.Script)
            return new ScriptInfo(new ArgumentException($"{scriptId.ItemName} is a {scriptId.ItemType}; expected {RaftItemType.Script}"));

        return GetScriptInfo(RaftItems.GetItem(scriptId, null));
    }
    public static ScriptInfo GetScriptInfo(RaftItemLoadResults itemLoadResults)
    {
        if (!itemLoadResults.Exists)
            return new ScriptInfo(new ArgumentException($"Script {itemLoadResults.RaftItemId.ToScopedString()} does not exist."));

        return GetScriptInfo(itemLoadResults.Item);
    }
    public static ScriptInfo GetScriptInfo(RaftItem2 item)
    {
        if (item.ItemType != RaftItemType.Script)
            return new ScriptInfo(new ArgumentException($"Script {item.ItemName} is a {item.ItemType}, not a Script."));

        // A null name gives -1 and is reported as having no extension. For "deploy.ps1" the index
        // is 6, so the slice is ".ps1", dot included. For "a.tar.gz" only ".gz" is used.
        var dotIndex = item.ItemName?.LastIndexOf('.') ?? -1;
        if (dotIndex == -1)
            return new ScriptInfo(new ArgumentException($"Script {item.ItemName} does not have a file extension."));

        var language = GetLanguageInfo(item.ItemName![dotIndex..]);

        if (language == null)
        {
            string expectedList = string.Join(", ", ExtensionsManager.GetScriptLanguages().Select(p => p.FileExtension));
            return new ScriptInfo(new ArgumentException($"Script {item.ItemName} has an unknown extension (expected one of: {expectedList})."));
        }

        return language.GetScriptInfo(item);
    }

    /// <summary>
    /// Unlike GetScriptInfo, this does not check the item type and returns null instead of an
    /// error.
    /// </summary>
    public static ScriptLanguageInfo? GetLanguageInfo(RaftItemId scriptId)
    {
        var dotIndex = scriptId.ItemName?.LastIndexOf('.') ?? -1;
        if (dotIndex == -1)
            return null;

        return GetLanguageInfo(scriptId.ItemName![dotIndex..]);
    }

    public static ScriptLanguageInfo? GetLanguageInfo(string? fileExtension)
    {
        if (fileExtension == null)
            return null;

        foreach (var language in ExtensionsManager.GetScriptLanguages())
            if (language.FileExtension == fileExtension)
                return language;

        return null;
    }

    /// <summary>
    /// Returns the alias from the preferred ScriptAlias attribute on the language's operation type,
    /// or null when that lookup returns nothing. The two methods below work the same way.
    /// </summary>
    public static string? GetCallOperationAlias(this ScriptLanguageInfo language) => Privobex.Extensibility.ScriptAliasAttribute.GetPreferredScriptAlias(language.CallOperationType)?.Alias;
    public static string? GetVerifyOperationAlias(this ScriptLanguageInfo language) => Privobex.Extensibility.ScriptAliasAttribute.GetPreferredScriptAlias(language.VerifyOperationType)?.Alias;
    public static string? GetEnsureOperationAlias(this ScriptLanguageInfo language) => Privobex.Extensibility.ScriptAliasAttribute.GetPreferredScriptAlias(language.EnsureOperationType)?.Alias;
}
