/*
 * Builds a modal form that either creates a raft of a given repository type or edits an existing
 * raft loaded by ID. When RaftId is set, the stored XML configuration is deserialized and its
 * runtime type replaces RaftType; otherwise RaftType must come from the query string. A
 * type-specific editor is bound to the loaded instance or to a fresh one. On Save, the editor
 * writes into a new instance, which is serialized and passed with the name, environment and
 * pipeline flag to Rafts_CreateOrUpdateRaft. The deserialized instance is disposed once the
 * controls are built.
 */
using System;
using System.Linq;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using Privobex.Otter.Extensions.RaftRepositories;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Elements = Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Pages.Administration.Rafts
{
    [CanonicalUrl("/administration/rafts/edit")]
    [ModalPage]
    [PageTitle("Create Raft")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal sealed class EditRaftPage : OtterSimplePageBase
    {
        [QueryStringArgument(IsOptional = true)]
        public int? RaftId { get; set; }
        [QualifiedTypeQueryStringArgument(IsOptional = true)]
        public Type RaftType { get; set; }

        public static string BuildUrl(int? raftId = null) => HttpArgumentProvider.BuildUrl<EditRaftPage>(Arg(nameof(RaftId), raftId));
        /// <summary>
        /// Used when creating a raft: the URL carries the repository type and no ID, so the save
        /// call receives a null RaftId.
        /// </summary>
        public static string BuildUrl(Type raftType) => HttpArgumentProvider.BuildUrl<EditRaftPage>(Arg(nameof(RaftType), raftType));

        protected override void CreateChildControls()
        {
            Data.Tables.Rafts raft = null;
            RaftRepository deserializedRaft = null;
            try
            {
                if (this.RaftId != null)
                {
                    raft = Privobex.Otter.Data.DB.Rafts_GetRaft(this.RaftId);
                    deserializedRaft = ((RaftRepository)Privobex.Serialization.Persistence.DeserializeFromPersistedObjectXml(raft.Raft_Configuration));
                    // The loaded raft's actual type overrides any RaftType from the query string,
                    // so the editor always matches the stored configuration.
                    this.RaftType = deserializedRaft.GetType();
                }
                if (this.RaftType == null)
                    throw new InvalidOperationException("RaftType not specified.");

                if (deserializedRaft != null)
                    this.Title = "Edit " + deserializedRaft.RaftName + " Raft";

                // The pattern is a letter followed by up to 49 letters, digits, hyphens or
                // underscores, which gives at most 50 characters; for example "my-raft_2" fits it.
                var txtNameOld = new ValidatingTextBox()
                {
                    Required = true,
                    Text = raft?.Raft_Name,
                    ValidationExpression = @"[A-Za-z][-_A-Za-z0-9]{0,49}",
                };
                // A name is rejected if any other raft already uses it, ignoring case. The raft
                // being edited is excluded by ID, so saving under its own name passes. For a new
                // raft RaftId is null, so no stored ID equals it and every existing name counts.
                txtNameOld.ServerValidate += (s, e) => e.IsValid = !DB.Rafts_GetRafts().Any(r => string.Equals(r.Raft_Name, e.Value, StringComparison.OrdinalIgnoreCase) && r.Raft_Id != this.RaftId);

                // The leading entry stands for no environment restriction. The other entries
                // preselect the environment the raft is currently tied to, if any.
                var lstEnvironments = new SelectList(
                    new[] { new SelectListItem("not environment restricted") }.Concat(
                    from e in Privobex.Otter.Data.DB.Environments_GetEnvironments()
                    select new SelectListItem(
                        name: e.Environment_Name,
                        value: e.Environment_Id.ToString(),
                        selected: e.Environment_Id == raft?.Environment_Id
                    ))
                );

                var isPipelineRaft = this.RaftType == typeof(Privobex.Otter.Extensions.RaftRepositories.PipelineRaftRepository);


                // The editor receives the raft's environment ID and is bound to the deserialized
                // raft when editing, or to a new RaftType instance when creating.
                var editor = RaftRepositoryEditor.GetEditor(this.RaftType, raft?.Environment_Id);
                editor.BindToInstance(deserializedRaft ?? Activator.CreateInstance(this.RaftType));

                var chkRestrictToPipelineRafts = new SimpleCheckBox { Text = "Restrict to pipeline rafts", Checked = raft?.RestrictToPipelineRafts_Indicator ?? false };


                var btnSave = new PostBackButtonLink { InnerText = "Save" };

                this.MainContent.Add(
                    new InfoBox("This is the ", new Elements.B("Default"), " raft. You can rename it, but doing so will mean that you have to ",
                        "explicitly refer to plans and assets by the raft name (e.g. ", new Element("code", "raft-name::my-asset"), " instead of ", new Element("code", "my-asset"), ").")
                    {
                        BoxType = InfoBoxType.Warning,
                        Visible = raft.IsDefaultRaft()
                    },
                    new InfoBox("A pipeline raft is a virtual raft that selects other rafts based on the environment in context.")
                    {
                        BoxType = InfoBoxType.Information,
                        Visible = isPipelineRaft
                    },
                    new SlimFormField("Name:", txtNameOld)
                );

                // Pipeline rafts don't get the pipeline-usage fields, so their checkbox and
                // environment list are passed to the save call with the values they were
                // initialized with.
                if (!isPipelineRaft)
                {
                    this.MainContent.Add(
                        new SlimFormField("Pipeline usage:",
                            new Elements.Div(chkRestrictToPipelineRafts),
                            new Elements.Div(lstEnvironments)
                        ) { }
                    );
                }

                this.MainContent.Add(
                    editor.EditorControl,
                    new ActionButtonContainer(
                        btnSave,
                        new CloseModalButtonLink()
                    )
                );

                btnSave.Click += () =>
                {
                    // Save builds a fresh instance instead of reusing deserializedRaft. By the
                    // time the click handler runs, the finally block below has already disposed
                    // that object.
                    using (var repository = (RaftRepository)Activator.CreateInstance(this.RaftType))
                    {
                        editor.WriteToInstance(repository);

                        DB.Rafts_CreateOrUpdateRaft(txtNameOld.Text, AH.ParseInt(lstEnvironments.SelectedValue), Persistence.SerializeToPersistedObjectXml(repository), chkRestrictToPipelineRafts.Checked, this.RaftId);
                    }
                    this.CloseModalWindow(true);
                };
            }
            finally
            {
                // Dispose failures are swallowed so that cleanup never hides an exception thrown
                // while building the page.
                try
                {
                    deserializedRaft?.Dispose();
                }
                catch
                {
                }
            }
        }
    }
}
