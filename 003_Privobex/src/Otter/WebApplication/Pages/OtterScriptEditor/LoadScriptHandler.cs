/*
 * Loads a script into the visual editor. The text from EditScriptTemporaryFileHelper.GetScript is
 * compiled and converted into the editor's OsveScript model, which is returned as JSON along with
 * whether it differs from the original script. Any failure during compiling or conversion is
 * returned as an OsveScript holding a single compilation error at line -1, not as an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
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
        [CanonicalUrl("/osve/load-script")]
        internal sealed class LoadScriptHandler : SimpleHandler
        {
            protected override string ResponseContentType => "application/json";
            protected override void ProcessRequest(Privobex.Web.AhHttpContext context)
            {
                var ser = JsonSerializer.CreateDefault();
                var request = ser.Deserialize<Input>(new JsonTextReader(new StreamReader(context.Request.InputStream))) ?? throw new InvalidDataException();

                var scriptText = EditScriptTemporaryFileHelper.GetScript(request.ScriptId);
                try
                {
                    ScriptProcessorOutput script = Compiler.CompileText(scriptText);
                    var osveScript = OSVE.BuildOsveScript(script);
                    try
                    {
                        // HasChanges compares the model regenerated as text against the original
                        // script. If regenerating throws, the raw loaded text is compared instead.
                        osveScript.HasChanges = osveScript.ToString(false) != EditScriptTemporaryFileHelper.GetOriginalScript(request.ScriptId);
                    }
                    catch
                    {
                        osveScript.HasChanges = scriptText != EditScriptTemporaryFileHelper.GetOriginalScript(request.ScriptId);
                    }
                    ser.Serialize(context.Response.Output, osveScript);
                }
                catch (Exception ex)
                {
                    // The message follows the "[Level] Line N: message" form used by the save
                    // handler, so the client can show both the same way.
                    ser.Serialize(context.Response.Output, new OsveScript() { CompilationErrors = new List<string>() { "[ERROR] Line -1: " + ex.Message } } );
                }
            }

            public sealed class Input
            {
                public string ScriptId { get; set; }
            }
        }
    }
}
