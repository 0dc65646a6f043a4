/*
 * Keeps an unsaved working copy of a script in the database's temporary files, keyed by the script
 * id string, beside the original raft item. GetScript prefers the working copy. SaveWorkingScript
 * compares new text with both versions to decide whether to write, delete or leave the temporary
 * file. EditScriptErrorInfo carries compiler diagnostics in a form the edit pages use.
 */
using System.Collections.Immutable;
using System.Linq;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser;
using static Privobex.PrivobexLib;
using Privobex.Otter.Data;
using Privobex.Otter.Rafts;

namespace Privobex.Otter.WebApplication.Pages.Scripts
{
    internal class EditScriptTemporaryFileHelper
    {
        internal static string GetScript(string scriptId)
        {
            var script = GetWorkingScript(scriptId);
            // A null working copy falls back to the text read from the raft item.
            return script ?? GetOriginalScript(scriptId);
        }
        internal static string GetOriginalScript(string scriptId)
        {
            var id = RaftItemId.Parse(scriptId);
            return RaftItems.GetItem(id).Item.ReadAllText();
        }
        internal static string GetWorkingScript(string scriptId)
        {
            // Scans all temporary files for the first whose File_Name equals the id string; that
            // content is decoded as UTF-8, and null means no match.
            var result = DB.TemporaryFiles_GetFiles()
                .FirstOrDefault(t => t.File_Name == scriptId);
            return result != null ? UTF8Encoding.GetString(result.Content_Bytes) : null;
        }
        /// <summary>
        /// Example: original "a" and no working copy, so saving "a" does nothing and saving "b"
        /// writes it. With working copy "b", saving "a" deletes it, saving "b" does nothing, and
        /// saving "c" overwrites it.
        /// </summary>
        internal static void SaveWorkingScript(string scriptId, string script)
        {
            var workingScript = GetWorkingScript(scriptId);
            var origScript = GetOriginalScript(scriptId);

            // Text changed back to the original makes the working copy redundant, so it is
            // removed.
            if (script == origScript && workingScript != null)
            {
                DeleteWorkingScript(scriptId);
            }
            else if (workingScript == null && script != origScript)
            {
                DB.TemporaryFiles_WriteFile(scriptId, UTF8Encoding.GetBytes(script));
            }
            else if (workingScript != null && script != workingScript)
            {
                DB.TemporaryFiles_WriteFile(scriptId, UTF8Encoding.GetBytes(script));
            }
        }
        internal static void DeleteWorkingScript(string scriptId) => DB.TemporaryFiles_DeleteFile(scriptId);

        internal class EditScriptErrorInfo
        {
            public ScriptErrorLevel Level { get; set; }
            public string Message { get; set; }
            public int? LineNumber { get; set; }
            public ScriptLocation? Location { get; set; }

            /// <summary>
            /// Lets the page cast each compiler ScriptErrorInfo in a Select; level, message, line
            /// number and location are copied field by field.
            /// </summary>
            public static implicit operator EditScriptErrorInfo(ScriptErrorInfo error)
            {
                return new EditScriptErrorInfo
                {
                    Level = error.Level,
                    Message = error.Message,
                    LineNumber = error.LineNumber,
                    Location = error.Location,
                };
            }
        }
    }
}
