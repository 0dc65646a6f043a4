/*
 * Rebuilds a single statement edited in the visual editor. The posted OsveStatement is converted
 * to an engine statement, or to a named template when its type is NamedTemplate, and then
 * converted back into an OsveStatement. That result is returned as JSON, so the client receives
 * the statement as the engine model represents it.
 */
using System.IO;
using Privobex.Otter.WebApplication.SimpleHandlers;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Parser.Processor;

namespace Privobex.Otter.WebApplication.Pages.OtterScriptEditor
{
    internal sealed partial class VisualPlanEditor2Page
    {
        [CanonicalUrl("/osve/rebuild-statement")]
        internal sealed class ValidateStatementHandler : SimpleHandler
        {
            protected override string ResponseContentType => "application/json";
            protected override void ProcessRequest(Privobex.Web.AhHttpContext context)
            {
                var serializer = JsonSerializer.CreateDefault();
                var request = serializer.Deserialize<Input>(new JsonTextReader(new StreamReader(context.Request.InputStream))) ?? throw new InvalidDataException();

                // Only NamedTemplate uses ToNamedTemplate; every other StatementType goes through
                // ToStatement.
                var output = new Output()
                {
                    Statement = request.Statement.StatementType == "NamedTemplate"
                        ? OSVE.BuildOsveStatement(request.Statement.ToNamedTemplate())
                        : OSVE.BuildOsveStatement(request.Statement.ToStatement())
                };
                serializer.Serialize(context.Response.Output, output);
            }

            public sealed class Input
            {
                public string ScriptId { get; set; }
                public OsveStatement Statement { get; set; }
            }
            public sealed class Output
            {
                public OsveStatement Statement { get; set; }
            }
        }
    }
}
