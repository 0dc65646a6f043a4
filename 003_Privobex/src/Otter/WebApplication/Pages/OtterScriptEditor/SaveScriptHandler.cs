/*
 * Saves an edited script. After a privilege check, the posted OsveScript is rendered to text,
 * stored as the working copy and compiled. When Commit is set and compiling produced no errors,
 * the text is written to the raft item and the working copy is deleted; otherwise both stay as
 * they are. The response reports whether the text differs from the original and lists every
 * compile error.
 */
using System.IO;
using System.Linq;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Rafts;
using Privobex.Otter.WebApplication.SimpleHandlers;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.Otter.WebApplication.Pages.Scripts;

namespace Privobex.Otter.WebApplication.Pages.OtterScriptEditor
{
    internal sealed partial class VisualPlanEditor2Page
    {
        [CanonicalUrl("/osve/save-script")]
        internal sealed class SaveScriptHandler : SimpleHandler
        {
            protected override string ResponseContentType => "application/json";
            protected override void ProcessRequest(Privobex.Web.AhHttpContext context)
            {
                var ser = JsonSerializer.CreateDefault();
                var request = ser.Deserialize<Input>(new JsonTextReader(new StreamReader(context.Request.InputStream))) ?? throw new InvalidDataException();
                // Saving needs the rights that opening the editor for this item needs.
                new BuildMaster.Web.WebApplication.Pages.OtterScriptEditor.VisualPlanEditor2Page { ScriptId = RaftItemId.Parse(request.ScriptId) }.ValidatePrivileges();

                // The working copy is written before compiling and even when compiling fails, so
                // unfinished edits are kept.
                string scriptText = request.Script.ToString(request.TextMode);
                EditScriptTemporaryFileHelper.SaveWorkingScript(request.ScriptId, scriptText);

                ScriptProcessorOutput script = Compiler.CompileText(scriptText);

                if (request.Commit)
                {
                    var id = RaftItemId.Parse(request.ScriptId);
                    // An error of any level blocks the commit. The caller learns of this only
                    // through the Errors array, since the response has no separate committed flag.
                    if (script.Errors.Length <= 0)
                    {
                        Privobex.Otter.Rafts.RaftItems.WriteItem(id, scriptText);
                        EditScriptTemporaryFileHelper.DeleteWorkingScript(request.ScriptId);
                    }
                }

                context.Response.ContentType = "application/json";
                // Errors are formatted as "[Level] Line N: message", with -1 when the error has no
                // line number.
                ser.Serialize(context.Response.Output, new Output()
                {
                    HasChanges = scriptText != EditScriptTemporaryFileHelper.GetOriginalScript(request.ScriptId),
                    Errors = script.Errors.Select(e => $"[{e.Level}] Line {e.LineNumber ?? -1}: {e.Message}").ToArray()
                });
            }

            public sealed class Input
            {
                public string ScriptId { get; set; }
                public bool TextMode { get; set; }
                public bool Commit { get; set; }
                public bool Force { get; set; } //force is unused
                public OsveScript  Script { get; set; }
            }
            public sealed class Output
            {
                public bool HasChanges { get; set; }
                public string[] Errors { get; set; }
            }
        }
    }
}
