/*
 * Renders a job configuration's server targeting as read-only output. It uses the same labels as
 * the editing form, and only the name lists that the selected mode uses. The constructor maps the
 * mode to its display text. It then adds each row through AddRow, either into a single styled
 * table or as separate slim form fields, depending on the createAsTable flag. Each server, role or
 * environment name becomes a small link button.
 */
using System.Linq;
using Privobex.Otter.Jobs;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Web.Controls;

namespace Privobex.Otter.WebApplication.Pages.Jobs
{
    internal sealed class ServerTargetingView : SimplePageControl
    {
        public ServerTargetingView(JobConfiguration config, bool createAsTable)
        {
            // A mode value outside the four known ones is shown by its enum name instead of
            // failing.
            string text = config.ServerTargeting switch
            {
                JobServerTargeting.Servers => "Specific servers by name",
                JobServerTargeting.Environments => "All servers in environment(s)",
                JobServerTargeting.EnvironmentRoles => "Specify roles and environments",
                JobServerTargeting.Custom => "Custom server targeting (use \"for server\" in OtterScript)",
                _ => config.ServerTargeting.ToString()
            };

            // The table must be added before any AddRow call, because AddRow looks it up as the
            // first child control.
            if (createAsTable)
            {
                this.Controls.Add(new StyledTable());
            }

            this.AddRow("Server targeting:", text, createAsTable);

            if (config.ServerTargeting == JobServerTargeting.Servers)
            {
                this.AddRow("Servers:", new InlineButtonContainer(config.ServerNames.Select(s => new ServerButtonLink(s))) { Small = true }, createAsTable);
            }
            if (config.ServerTargeting == JobServerTargeting.EnvironmentRoles)
            {
                this.AddRow("Servers roles:", new InlineButtonContainer(config.ServerRoleNames.Select(s => new ServerRoleButtonLink(s))) { Small = true }, createAsTable);
            }
            // Environments are listed for both the environment-only and the roles-and-environments
            // modes, matching the fields the editor shows.
            if (config.ServerTargeting == JobServerTargeting.EnvironmentRoles || config.ServerTargeting == JobServerTargeting.Environments)
            {
                this.AddRow("Environments:", new InlineButtonContainer(config.EnvironmentNames.Select(s => new EnvironmentButtonLink(s))) { Small = true }, createAsTable);
            }
        }

        private void AddRow(LiteralHtml label, object content, bool createAsTable)
        {
            if (createAsTable)
                ((StyledTable)this.Controls[0]).Rows.Add(new StyledTableRow(label, content));
            else
                this.Controls.Add(new SlimFormField(label, content));
        }
    }
}
