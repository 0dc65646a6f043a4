/*
 * Modal admin page that creates a raft or edits a stored one. With a valid raft id it loads the
 * stored row, builds the raft through Factory and takes the raft type from that instance; without
 * one, the type must come from the query string. It shows a name input, an environment list and a
 * type-specific editor, bound to the loaded instance or to a new default instance. Save writes the
 * editor values into a fresh instance, serializes it to persisted XML, stores it with the name and
 * environment, and closes the modal.
 */
using System;
using System.Linq;
using Privobex.Data;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Data;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Rafts;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Editors;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using SElement = Privobex.Web.Controls.Element;

namespace Privobex.Otter.WebApplication.Pages.Rafts;

[ModalPage, PageTitle("Create Raft")]
[CanonicalUrl("/administration/rafts/edit")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class EditRaftPage : OtterSimplePage
{
    [IdQueryStringArgument(IsOptional = true)]
    public RaftId RaftId { get; set; }
    [QualifiedTypeQueryStringArgument(IsOptional = true)]
    public Type? RaftType { get; set; }

    public static string BuildUrl(RaftId raftId) => HttpArgumentProvider.BuildUrl<EditRaftPage>(Arg(nameof(RaftId), raftId));
    public static string BuildUrl(Type raftType) => HttpArgumentProvider.BuildUrl<EditRaftPage>(Arg(nameof(RaftType), raftType));

    protected override void CreateChildControls()
    {
        Privobex.Otter.Data.Tables.Rafts? raft = null;
        RaftRepository2? instance = null;

        try
        {
            // A valid id wins over any RaftType argument, because RaftType is reassigned from the
            // loaded instance.
            if (RaftId.Valid)
            {
                raft = DB.Rafts_GetRaft(RaftId);
                instance = Factory.CreateRaft(raft);
                RaftType = instance.GetType();
            }

            if (RaftType == null) 
                throw new InvalidOperationException("RaftType not specified.");

            // Only an edit changes the title; a create keeps the page's default title.
            if (instance != null)
                Title = "Edit " + instance.RaftName + " Raft";

            // The pattern allows 1 to 50 characters: a letter, then letters, digits, hyphens or
            // underscores. Server validation rejects a case-insensitive match with another raft's
            // name; comparing Raft_Id lets an edited raft keep its own name, for example "Main"
            // renamed to "main". Otherwise it falls through to CommonNameValidator.
            var txtName = new AhTextInput
            {
                Required = true,
                Value = raft?.Raft_Name,
                Pattern = "[A-Za-z][-_A-Za-z0-9]{0,49}",
                ServerValidate = name => DB.Rafts_GetRafts().Any(r => string.Equals(r.Raft_Name, name, StringComparison.OrdinalIgnoreCase) && r.Raft_Id != RaftId)
                    ? new ValidationResults(false, "Another raft with that name exists.")
                    : CommonNameValidator.Raft(name)
            };

            // The first entry has no value and means no environment. Each environment uses its id
            // as the value, and the raft's current environment is preselected.
            var lstEnvironments = new SelectList(
                new SelectListItem[] { new SelectListItem("not environment restricted") }.Concat(
                    DB.Environments_GetEnvironments().Select(e => new SelectListItem(e.Environment_Name, e.Environment_Id.ToString(), e.Environment_Id == (raft?.Environment_Id)))
                )
            );

            var editor = RaftRepository2Editor.GetEditor(RaftType, raft?.Environment_Id);
            // An edit shows the loaded instance's settings, and a create shows those of a new
            // default instance.
            editor.BindToInstance(instance ?? Activator.CreateInstance(RaftType));

            var button = new PostBackButtonLink(
                "Save",
                () =>
                {
                    // Save builds its own instance rather than reusing the one loaded above, which
                    // the finally block disposes once the controls are built. The using block
                    // disposes this instance after it is serialized.
                    using (var rafts = (RaftRepository2)Activator.CreateInstance(RaftType))
                    {
                        editor.WriteToInstance(rafts);
                        // The pipeline restriction flag is carried over from the stored row and is
                        // No when there is no row.
                        DB.Rafts_CreateOrUpdateRaft(txtName.Value!, lstEnvironments.SelectedValue.ParseInt(), Persistence.SerializeToPersistedObjectXml(rafts)!, raft?.RestrictToPipelineRafts_Indicator ?? YNIndicator.No, RaftId);
                    }
                    this.CloseModalWindow(true);
                }
            );

            // The warning appears only when the loaded raft is the default raft.
            AhControls.Add(
                this.MainContent,
                new InfoBox(
                    "This is the ",
                    new B("Default"),
                    " raft. You can rename it, but doing so will mean that you have to ",
                    "explicitly refer to plans and assets by the raft name (e.g. ",
                    new SElement("code", "raft-name::my-asset"),
                    " instead of ",
                    new SElement("code", "my-asset"),
                    ")."
                )
                {
                    BoxType = InfoBoxType.Warning,
                    Visible = raft.IsDefaultRaft()
                },
                new SlimFormField("Name:", txtName),
                editor.EditorControl,
                new ActionButtonContainer(button, new CloseModalButtonLink())
            );
        }
        finally
        {
            // Errors from Dispose are swallowed so they cannot replace an exception from the try
            // block or fail a page that was already built.
            try
            {
                instance?.Dispose();
            }
            catch
            {
            }
        }
    }
}
