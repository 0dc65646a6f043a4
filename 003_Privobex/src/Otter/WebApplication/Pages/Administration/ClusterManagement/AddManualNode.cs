/*
 * A modal admin page that writes a made-up cluster node record, so the cluster view can be tried
 * with more than one node. Form controls are built first and then read inside the Register
 * button's postback handler. The handler starts from the running server's
 * ClusterNodeConfiguration.Current and overrides some fields from the inputs and checkboxes. It
 * serializes the result to persisted-object XML, stores it with ClusterNodes_CreateOrUpdate under
 * the entered server name and node type, and closes the modal with true.
 */
using Privobex.Serialization;
using System;
using static Privobex.AH;
using Privobex.Otter.ClusterManagement;
using Privobex.Otter.Data;
using Privobex.Otter.WebApplication;
using Privobex.Security;
using static Privobex.Serialization.Persistence;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.ClusterManagement;

[ModalPage]
[PageTitle("Manually Add Node")]
[CanonicalUrl("/administration/cluster/add-node")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class AddManualNode : OtterSimplePage
{
    public static string BuildUrl() => Privobex.Web.HttpArgs.HttpArgumentProvider.BuildUrl<AddManualNode>();

    protected override void CreateChildControls()
    {
        // Server-side validation rejects the running machine's own name, so the create-or-update
        // call cannot replace the record for the actual current server.
        AhTextInput txtServerName = new AhTextInput() { Required = true, Placeholder = "e.g. FAKESV1", ServerValidate = v => v != Environment.MachineName ? true : new ValidationResults(false, "Cannot register current server name") };
        // Placeholders are only hints: an empty IP address or platform falls back to the current
        // server's values when the node is built.
        AhTextInput txtIpAddress = new AhTextInput() { Placeholder = "127.0.0.1" };
        AhTextInput txtPlatform = new AhTextInput() { Placeholder = Environment.OSVersion.ToString() };
        // The option values "W" and "S" are what is stored as the node type, not the display text.
        Select ddlNodeType = new Select(new Option("Web", "W"), new Option("Service", "S"));
        // Each checkbox starts checked, which copies the matching value from the current server so
        // the fake node looks consistent; clearing one substitutes a fixed mismatching value.
        AhCheckboxInput chkValidVersion = new AhCheckboxInput("Valid version") { Checked = true };
        AhCheckboxInput chkValidAes = new AhCheckboxInput("AES key consistent") { Checked = true }; ;
        AhCheckboxInput chkValidMachineKey = new AhCheckboxInput("Machine key consistent") { Checked = true }; ;

        var btnRegister = new PostBackButtonLink("Register Node", () =>
        {
            string serverName = txtServerName.Value;
            string nodeType = ddlNodeType.SelectedValue;

            var dummyClusterNodeConfig = new ClusterNodeConfiguration()
            {
                ApplicationVersion = chkValidVersion.Checked ? ClusterNodeConfiguration.Current.ApplicationVersion : "1.0.0.0",
                InstalledExtensions = ClusterNodeConfiguration.Current.InstalledExtensions,
                IpAddresses = string.IsNullOrEmpty(txtIpAddress.Value) ? ClusterNodeConfiguration.Current.IpAddresses : [txtIpAddress.Value],
                Platform = AH.CoalesceString(txtPlatform.Value, ClusterNodeConfiguration.Current.Platform),
                AesEncryptedValue = chkValidAes.Checked ? ClusterNodeConfiguration.Current.AesEncryptedValue : "uninclused",
                MachineProtectedValue = chkValidMachineKey.Checked ? ClusterNodeConfiguration.Current.MachineProtectedValue : [0x03, 0xE8]
            };

            // The configuration is saved as persisted-object XML, the same serialized form the
            // node record takes.
            DB.ClusterNodes_CreateOrUpdate(serverName, nodeType, Persistence.SerializeToPersistedObjectXml(dummyClusterNodeConfig));

            // Passing true closes the modal with a result flag, as the vacuum page does after its
            // action.
            CloseModalWindow(true);
        });

        this.MainContent.Add(
            new InfoBox(InfoBoxType.Information, "Otter automatically registers nodes when a component (Web, Service) is started so you can see the health of your Otter Cluster. Manually adding will show you what a cluster might look like if multiple nodes were registered."),
            new SlimFormField("Server name:", txtServerName),
            new SlimFormField("IP Address:", txtIpAddress),
            new SlimFormField("Platform:", txtPlatform),
            new SlimFormField("Node type:", ddlNodeType),
            new SlimFormField(
                "Node options",
                new Div(chkValidVersion),
                new Div(chkValidAes),
                new Div(chkValidMachineKey)
            ),
            new ActionButtonContainer(new CloseModalButtonLink(), btnRegister)
        );
    }
}
