/*
 * Error page for a user directory that failed to load, naming it through the optional Name and Id
 * query arguments. It explains how to restore the built-in directory and Admin account with the
 * resetadminpassword command, naming the host machine. It also offers a link to the RestartWeb
 * Ajax method. The class carries LicenseNotRequired and SkipIntegratedAuthentication attributes,
 * and ValidatePrivileges has an empty body.
 */
using System;
using System.Threading;
using Privobex.Licensing;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Errors
{
    [CanonicalUrl("/errors/directory")]
    [LicenseNotRequired]
    [SkipIntegratedAuthentication]
    internal sealed class UserDirectoryErrorPage : OtterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Both arguments are optional on the page, so opening it without them still renders, with
        /// blanks in the message.
        /// </summary>
        public static string BuildUrl(int id, string name) => HttpArgumentProvider.BuildUrl<UserDirectoryErrorPage>(Arg("Id", id), Arg("Name", name));

        [QueryStringArgument(IsOptional = true)]
        public int? Id { get; set; }

        [QueryStringArgument(IsOptional = true)]
        public string Name { get; set; }

        protected override void CreateChildControls()
        {
            // Environment.MachineName is the host running this process, so the instructions name
            // the server on which the command must be run. The lower-cased application name forms
            // the installation directory placeholder.
            this.MainContent.Add(
                    new Banner("User Directory Error"),
                    new ContentContainer(
                            InfoBox.Error(new P($"There was an error attempting to load the user directory '{this.Name}' (ID={this.Id}). This is likely ", "a result of the PrivobexCore extension failing to load, or some other custom user directory load failure.")),

                            new P("If fixing the extension load error does not resolve the problem, a " + PrivobexLib.ApplicationName + " system administrator ", $"can re-enable the built-in directory and Admin account by logging into the {PrivobexLib.ApplicationName} server (i.e. {Environment.MachineName}) ", "and executing the following command:" ),
                            new Element("code", "(" + PrivobexLib.ApplicationName.ToLower() + "-installation-directory)\\Service> .\\otter.exe resetadminpassword")
                            {
                                Class = "console"
                            },

                            new P("Once the user directory is reset, the " + PrivobexLib.ApplicationName + " web application must be restarted ", "which can be done by clicking here: ", new A(Ajax.GetUrl(RestartWeb), "Restart Web Application")),

                            new P("It is also recommended that all users clear their cookies before attempting to visit " + PrivobexLib.ApplicationName + " again.")
                    )
            );
        }

        /// <summary>
        /// Ajax.GetUrl(RestartWeb) above builds the link that reaches this static handler.
        /// </summary>
        [AjaxMethod]
        private static void RestartWeb(AhHttpContext c)
        {
            // Calls RestartMan.RestartProcess, then redirects the browser to the site root and
            // waits one second before the handler returns.
            RestartMan.RestartProcess();

            c.Response.Redirect("/");
            Thread.Sleep(1000);
        }

        /// <summary>
        /// The explicit interface implementation has an empty body.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }
    }
}
