/*
 * Builds the initial data for showing a plan in the plan editor: the parsed statements, script
 * text, text-mode flag and validation errors. Callers set the plan's raft, type and name, or
 * supply PlanText directly, before CreateInitialData runs. The control adds the plan editor script
 * to the inherited client resources, plus a side-by-side dark stylesheet when the user has dark
 * mode on.
 */
using System.Collections.Generic;
using System.Linq;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using Privobex.Otter.Extensibility;
using Privobex.Otter.PlanEditor;
using Privobex.Otter.Rafts;
using Privobex.Otter.Users;
using Privobex.Otter.WebApplication.Resources;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Controls
{
    internal sealed class PlanViewer : OtterDpControlBase<PlanViewer.Model>
    {
        public PlanViewer(ClientResourceManager resourceManager) : base(resourceManager)
        {
        }

        protected override IEnumerable<ClientResource> GetClientResources()
        {
            foreach (var value in base.GetClientResources() ?? Enumerable.Empty<ClientResource>())
                yield return value;

            yield return new JavascriptResource(this.GetType().GetResourcePath() + ".js", ClientResources.PlanEditor);


            if (UserConfig.DarkMode)
                yield return this.GetSideBySideDarkModeStyleSheetResource();
        }

        public int? RaftId { get; set; }
        public RaftItemType PlanType { get; set; }
        public string PlanName { get; set; }
        public string PlanText { get; set; }
        /// <summary>
        /// Without a RaftId the plan is looked up in the default raft.
        /// </summary>
        public RaftItemId RaftItemId => new RaftItemId(this.RaftId.HasValue ? new RaftId(this.RaftId.Value) : Privobex.Otter.Rafts.RaftId.DefaultRaftId, this.PlanType, this.PlanName);

        public override Model CreateInitialData()
        {
            string text;
            // Supplied PlanText takes precedence; otherwise the text is read from the raft item,
            // and a missing item gives empty text.
            if (PlanText == null)
            {
                var raftId = RaftId ?? Privobex.Otter.Rafts.RaftId.DefaultRaftId;
                if (raftId == null)
                    return new Model();
                else
                {
                    var r = RaftItems.GetItem(this.RaftItemId);
                    text = r.Item?.ReadAllText() ?? string.Empty;
                }
            }
            else
            {
                text = PlanText;
            }

            // The result of TryBuild is not checked, so the builder's model fields, including its
            // validation errors, are copied whatever the outcome.
            var builder = new ModelBuilder(this.PlanName, text, false, true, this.RaftId, this.PlanType, null);
            builder.TryBuild(this.PlanType);

            return new Model
            {
                Statements = builder.Model.Statements,
                Script = builder.Model.Script,
                TextMode = builder.Model.TextMode,
                ValidationErrors = builder.Model.ValidationErrors
            };
        }
        public class Model
        {
            public string Script { get; set; }
            public bool TextMode { get; set; }
            /// <summary>
            /// Defaults to empty sequences so a model returned early still carries empty lists
            /// rather than nulls.
            /// </summary>
            public IEnumerable<string> ValidationErrors { get; set; } = Enumerable.Empty<string>();
            public IEnumerable<TsStatement> Statements { get; set; } = Enumerable.Empty<TsStatement>();
        }
    }
}
