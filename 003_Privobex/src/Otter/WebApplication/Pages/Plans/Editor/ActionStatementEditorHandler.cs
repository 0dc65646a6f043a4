/*
 * Serves JSON for a plan editor's action statements in one of two modes chosen by the "save" query
 * value. With no "save" value, it reads a statement from the request body and looks up its
 * operation by qualified name. It then returns that operation editor's rendered view and a DP
 * context invocation. With a "save" value, it reads the body as that operation editor's model,
 * builds an action statement from it, and returns the statement serialized back. The handler
 * passes itself to operation editors as their editor context.
 */
using System.Collections.Generic;
using System.IO;
using System.Web;
using Newtonsoft.Json;
using Privobex.ExecutionEngine;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Extensibility.Operations;
using Privobex.Otter.WebApplication.Controls.DP;
using Privobex.Otter.PlanEditor;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Plans.Editor
{
    [CanonicalUrl("/plans/editor/action-statement-editor")]
    internal sealed class ActionStatementEditorHandler : SimpleHandler, IOperationEditorContext
    {
        [QueryStringArgument(IsOptional = true)]
        public RaftItemType? PlanType { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public int? RaftId { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string PlanName { get; set; }

        /// <summary>
        /// Operation editors always get a null plan id and a null project id from this handler.
        /// </summary>
        int? IOperationEditorContext.PlanId => null;
        int? IOperationEditorContext.ProjectId => null;

        /// <summary>
        /// Builds a URL whose query string carries the three optional arguments, which
        /// InitializeArguments reads back into the properties in ProcessRequest.
        /// </summary>
        public static string BuildUrl(RaftItemType? planType, int? raftId, string planName)
        {
            return HttpArgumentProvider.BuildUrl<ActionStatementEditorHandler>(
                new KeyValuePair<string, object>(nameof(PlanType), planType),
                new KeyValuePair<string, object>(nameof(RaftId), raftId),
                new KeyValuePair<string, object>(nameof(PlanName), planName));
        }

        private static ActionStatementEditor GetActionStatementEditor(TsStatement tsstatement, IOperationEditorContext editorContext)
        {
            // ActionName is parsed as a qualified name, and its namespace and name parts select
            // the operation extension.
            var actionName = QualifiedName.Parse(tsstatement.ActionName);
            var operationType = ExtensionsManager.TryGetOperation(actionName.Namespace, actionName.Name);
            // An unknown operation yields a view holding only an error box, and Context is left
            // null.
            if (operationType == null)
                return new ActionStatementEditor
                {
                    View = InfoBox.Error("An operation named ", new B(tsstatement.ActionName), " could not be loaded.").ToString()
                };

            var operationEditor = OperationEditor.FromOperationType(operationType, editorContext);
            var statement = (ActionStatement)tsstatement.ToStatement();

            return new ActionStatementEditor
            {
                View = operationEditor.CreateView(statement).ToString(),
                Context = operationEditor.CreateDpContextInvocation(statement)
            };
        }

        protected override void ProcessRequest(HttpContext context)
        {
            // Runs first so the query-string properties are filled before this handler is passed
            // on as the editor context.
            HttpArgumentProvider.InitializeArguments(this, context);

            var serializer = JsonSerializer.CreateDefault();
            // An empty or missing value means load the editor; otherwise the value names the
            // operation to build.
            var saveOperationName = context.Request.QueryString["save"];

            context.Response.ContentType = "application/json";

            if (string.IsNullOrEmpty(saveOperationName))
            {
                var tsstatement = (TsStatement)serializer.Deserialize(new StreamReader(context.Request.InputStream), typeof(TsStatement));
                serializer.Serialize(context.Response.Output, GetActionStatementEditor(tsstatement, this));
            }
            else
            {
                var operationName = QualifiedName.Parse(saveOperationName);
                var operationType = ExtensionsManager.TryGetOperation(operationName.Namespace, operationName.Name);
                var operationEditor = OperationEditor.FromOperationType(operationType, this);
                // The body's shape depends on the operation, so it is read as that editor's
                // ModelType.
                var model = serializer.Deserialize(new StreamReader(context.Request.InputStream), operationEditor.ModelType);
                var statement = operationEditor.CreateActionStatement(operationName, model);
                // The built statement is turned back into the same TsStatement form that the load
                // path reads.
                serializer.Serialize(context.Response.Output, TsStatement.FromStatement(statement));
            }
        }

        /// <summary>
        /// JSON result of the load path, holding the rendered editor HTML and an optional DP
        /// context invocation.
        /// </summary>
        public class ActionStatementEditor
        {
            public string View { get; set; }
            public DpContextInvocation Context { get; set; }
        }
    }
}
