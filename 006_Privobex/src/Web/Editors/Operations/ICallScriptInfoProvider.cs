namespace Privobex.Web.Editors.Operations;

public interface ICallScriptInfoProvider
{
    /// <summary>
    /// Returns the script's name and parameters, or null when there is no such script.
    /// </summary>
    CallScriptInfo TryLoad(string scriptName);
}
