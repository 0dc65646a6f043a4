/*
 * Lets an administrator edit and try out one stored user directory configuration in a modal
 * window. Each time the controls are built, it loads the directory row matching DirectoryId and
 * deserializes its persisted XML into a UserDirectory. It then reflects over the object's
 * Persistent-marked public properties and makes one text box per property. The three test buttons
 * and Save each copy the text boxes back onto that same userDirectory instance before acting, so
 * tests run against unsaved edits. Save reserializes the object, writes it under the same id and
 * closes the modal.
 */
using Privobex.Extensibility.UserDirectories;
using System;
using System.Linq;
using System.Reflection;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using Privobex.Data;
using Privobex.ExecutionEngine;
using Privobex.ExecutionEngine.Executer;
using Privobex.Serialization;
using Privobex.Otter;
using Privobex.Otter.Data;
using Privobex.Otter.WebApplication;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Tuple = System.Tuple;
using Privobex.Security;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.UserDirectories
{
    [ModalPage]
    [PageTitle("Configure User Directory")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    [Privobex.Web.PageFree.CanonicalUrl("/administration/security/configure-directory")]
    internal sealed class ConfigureUserDirectoryPage : OtterSimplePageBase
    {
        /// <summary>
        /// Filled from the query string; BuildUrl writes it under the same "DirectoryId" name.
        /// </summary>
        [QueryStringArgument]
        public int DirectoryId { get; set; }

        public static string BuildUrl(int directoryId)
        {
            return HttpArgumentProvider.BuildUrl<ConfigureUserDirectoryPage>(Arg("DirectoryId", directoryId));
        }

        protected override void CreateChildControls()
        {
            // First throws if no stored directory has this id, so an unknown DirectoryId fails the
            // page rather than showing an empty form.
            var directory = DB.UserDirectories_GetDirectories().First(d => d.UserDirectory_Id == this.DirectoryId);

            // Shared error box for all three test handlers; it stays hidden until one of them
            // catches an exception, which sets it to the error type and appends the message.
            var ctlTest = new InfoBox { Visible = false };
            this.MainContent.Add(ctlTest);

            var ctlTestSearchResults = new LiteralControl();
            var ctlTestGetPrincipalResults = new LiteralControl();
            var ctlTestIsMemberOfGroupResults = new LiteralControl();

            // The cast assumes the persisted XML describes a UserDirectory subtype; the concrete
            // type decides which properties appear below.
            var userDirectory = (UserDirectory)Persistence.DeserializeFromPersistedObjectXml(directory.UserDirectory_Configuration);

            // Only public properties carrying PersistentAttribute become fields, sorted by name so
            // the form order is stable; a null current value shows as an empty box.
            var properties = userDirectory.GetType()
                .GetProperties()
                .Where(p => p.GetCustomAttribute<PersistentAttribute>() != null)
                .OrderBy(p => p.Name)
                .Select(p => new { Property = p, Value = p.GetValue(userDirectory, null) })
                .Select(a => new { a.Property, TextBox = new ValidatingTextBox { Text = a.Value != null ? a.Value.ToString() : string.Empty } })
                .ToList();

            // With no persistent properties, the info note replaces the field list, but the test
            // and Save controls are still added below.
            if (properties.Count == 0)
            {
                this.MainContent.Add(
                    InfoBox.Info(
                        new P("This user directory does not have any properties to configure.")
                    )
                );
            }
            else
            {
                foreach (var p in properties)
                    this.MainContent.Add(new SlimFormField(p.Property.Name + ":", p.TextBox));
            }

            var txtSearch = new ValidatingTextBox
            {
                Width = 320,
                DefaultText = "search users and groups"
            };
            var btnTestSearch = new PostBackButtonLink
            {
                InnerText = "Test",
                Style = "float: right;"
            };
            // Runs a FindPrincipals search with the typed text against the edited, unsaved
            // settings.
            btnTestSearch.Click += () =>
            {
                try
                {
                    // Convert.ChangeType turns each box's text into the property's type, so text
                    // that cannot convert, such as "abc" for an int property, throws and lands in
                    // the catch below.
                    foreach (var p in properties)
                        p.Property.SetValue(userDirectory, Convert.ChangeType(p.TextBox.Text, p.Property.PropertyType), null);

                    var results = userDirectory.FindPrincipals(txtSearch.Text).ToList();
                    // Matches are shown one per line as "DisplayName (Name)", HTML-encoded before
                    // joining with <br/>.
                    if (results.Count == 0)
                        ctlTestSearchResults.Text = "No users or groups found.";
                    else
                        ctlTestSearchResults.Text = string.Join("<br/>", results.Select(r => HttpUtility.HtmlEncode(r.DisplayName + " (" + r.Name + ")")));
                }
                catch (Exception ex)
                {
                    // Clearing the result text keeps an earlier success from showing next to the
                    // new error.
                    ctlTestSearchResults.Text = string.Empty;
                    ctlTest.BoxType = InfoBoxType.Error;
                    ctlTest.Controls.Add(new LiteralHtml("Error: " + ex.Message, true));
                    ctlTest.Visible = true;
                }
            };

            var txtGetPrincipal = new ValidatingTextBox
            {
                Width = 320,
                DefaultText = "principal name"
            };
            var btnTestGetPrincipal = new PostBackButtonLink
            {
                InnerText = "Test",
                Style = "float: right;"
            };
            // Looks up a single principal by the exact text in txtGetPrincipal; a null result is
            // reported as not found.
            btnTestGetPrincipal.Click += () =>
            {
                try
                {
                    foreach (var p in properties)
                        p.Property.SetValue(userDirectory, Convert.ChangeType(p.TextBox.Text, p.Property.PropertyType), null);

                    var result = userDirectory.TryGetPrincipal(txtGetPrincipal.Text);
                    if (result == null)
                        ctlTestGetPrincipalResults.Text = "No users or groups found.";
                    else
                        ctlTestGetPrincipalResults.Text = HttpUtility.HtmlEncode(result.DisplayName + " (" + result.Name + ")");
                }
                catch (Exception ex)
                {
                    ctlTestGetPrincipalResults.Text = string.Empty;
                    ctlTest.BoxType = InfoBoxType.Error;
                    ctlTest.Controls.Add(new LiteralHtml("Error: " + ex.Message, true));
                    ctlTest.Visible = true;
                }
            };

            var txtIsMemberOfGroup = new ValidatingTextBox
            {
                Width = 320,
                DefaultText = "group name"
            };
            var btnTestIsMemberOfGroup = new PostBackButtonLink
            {
                InnerText = "Test",
                Style = "float: right;"
            };
            // Needs a principal to ask about group membership, so it first resolves a principal
            // and then checks the group named in txtIsMemberOfGroup.
            btnTestIsMemberOfGroup.Click += () =>
            {
                try
                {
                    foreach (var p in properties)
                        p.Property.SetValue(userDirectory, Convert.ChangeType(p.TextBox.Text, p.Property.PropertyType), null);

                    // The principal is resolved from the text in txtGetPrincipal, so that box must
                    // also be filled for this test to find anyone.
                    var result = userDirectory.TryGetPrincipal(txtGetPrincipal.Text);
                    if (result == null)
                        ctlTestIsMemberOfGroupResults.Text = "No users or groups found.";
                    else
                        ctlTestIsMemberOfGroupResults.Text = result.IsMemberOfGroup(txtIsMemberOfGroup.Text).ToString();
                }
                catch (Exception ex)
                {
                    ctlTestIsMemberOfGroupResults.Text = string.Empty;
                    ctlTest.BoxType = InfoBoxType.Error;
                    ctlTest.Controls.Add(new LiteralHtml("Error: " + ex.Message, true));
                    ctlTest.Visible = true;
                }
            };

            var btnSave = new PostBackButtonLink
            {
                InnerText = "Save"
            };
            // Unlike the test handlers, Save has no try/catch, so a conversion or database error
            // propagates out of the click handler and the modal stays open.
            btnSave.Click += () =>
            {
                foreach (var p in properties)
                    p.Property.SetValue(userDirectory, Convert.ChangeType(p.TextBox.Text, p.Property.PropertyType), null);

                // Passing DirectoryId writes the new description and serialized configuration onto
                // the existing row rather than creating a new one.
                DB.UserDirectories_CreateOrUpdateDirectory(userDirectory.GetDescription(), Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(userDirectory), DirectoryId);
                this.CloseModalWindow();
            };

            // Each test row groups its input, its button and a Div holding the result literal that
            // the matching handler writes to.
            this.MainContent.Add
            (
                new SlimFormField("Test search:", txtSearch, btnTestSearch, new Div(ctlTestSearchResults)),
                new SlimFormField("Test get principal:", txtGetPrincipal, btnTestGetPrincipal, new Div(ctlTestGetPrincipalResults)),
                new SlimFormField("Test is member of group:", txtIsMemberOfGroup, btnTestIsMemberOfGroup, new Div(ctlTestIsMemberOfGroupResults)),
                new ActionButtonContainer
                (
                    btnSave,
                    new CloseModalButtonLink()
                )
            );

        }
    }
}
