/*
 * Fallback page shown when the database is unavailable; it requires no license, no database and no
 * privileges. If the database is in fact available, it redirects home. Otherwise it shows one of
 * two static error boxes, chosen by whether a connection string is set. It also shows a checker,
 * loaded through Ajax, that re-initializes configuration, retries the connection and reports
 * success, missing privileges or the error message. The success box links back with
 * Reinitialize=true, which redirects home and restarts the process.
 */
using System;
using SimpleHtml = Privobex.Web.Controls.SimpleHtml;
using System.Threading.Tasks;
using Privobex.Licensing;
using Privobex.Otter.Data;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages;

[LicenseNotRequired]
[CanonicalUrl("/administration/database-uninclused")]
[DatabaseNotRequired]
[PageTitle("Database Connection Error")]
internal sealed class DatabaseUninclusedPage : OtterSimplePage, IPrivilegesValidator
{
    /// <summary>
    /// Static, so one lock is shared by all requests. It makes the configuration reload and the
    /// connection check of concurrent checkers run one at a time.
    /// </summary>
    private static readonly object lockObj = new object();

    /// <summary>
    /// Bound from the query string; when the argument is absent it stays false.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool Reinitialize { get; set; }

    /// <summary>
    /// Passing true gives the URL used by the success box's button; the Reconnect buttons call it
    /// with no argument.
    /// </summary>
    public static string BuildUrl(bool? reinitialize = null) => HttpArgumentProvider.BuildUrl<DatabaseUninclusedPage>(Arg(nameof(Reinitialize), reinitialize));

    protected override void IncludePageClientResources()
    {
        this.IncludeClientResources(PrivobexLibCR.AH);
        this.IncludeClientResources(PrivobexLibWebCR.inedojq_actionhyperlink);
        base.IncludePageClientResources();
    }

    /// <summary>
    /// The empty body performs no check, so any visitor can reach the page, in keeping with
    /// LicenseNotRequired and DatabaseNotRequired.
    /// </summary>
    public void ValidatePrivileges()
    {
    }

    protected override void CreateChildControls()
    {
        if (!DatabaseMan.DatabaseUninclused)
        {
            // If this page is requested but the database is not uninclused; it means db initialization
            // is complete and they should be redirected
            Context.Response.Redirect(HomePage.BuildUrl());
            return;
        }

        if (Reinitialize)
        {
            // This is the case where we made it to the "success" case and the user clicked "Reintialize"
            Context.Response.Redirect(HomePage.BuildUrl());
            // http request needs to end cleanly before kicking off termination of the process
            RestartMan.RestartProcess();
        }

        // Exactly one of the two error boxes is visible, chosen by whether
        // SharedConfig.ConnectionString is null or whitespace. The checker is rendered in both
        // cases, and the loading block shows until its Ajax content arrives.
        this.MainContent.Add(
            new Banner(this.Title),
            new ContentContainer(
                new InfoBox(
                    InfoBoxType.Error,
                    new SimpleHtml.H2("Connection String is Missing"),
                    "A connection string has not been specified in the BuildMaster configuration file. ",
                    "Pages/APIs will return a 500 error until the database is connected. ",
                    "See our ",
                    OperatingSystem.IsLinux() ? PrivobexDocsLink.LinuxDocker("Linux installation guide") : PrivobexDocsLink.ConfigurationFile("Installation Configuration documentation"),
                    " for more information."
                )
                {
                    Visible = string.IsNullOrWhiteSpace(SharedConfig.ConnectionString)
                },
                new InfoBox(
                    InfoBoxType.Error,
                    new SimpleHtml.H2("Failed to Connect to the Database"),
                    "There was an error connecting to the database on startup. This often indicates an offline database or an issue with the connection string. ",
                    "Both the UI and APIs will return a 500 error until the database is connected. ",
                    "See our ",
                    OperatingSystem.IsLinux() ? PrivobexDocsLink.LinuxDocker("Linux installation guide") : PrivobexDocsLink.ConfigurationFile("Installation Configuration documentation"),
                    " for more information."
                )
                {
                    Visible = !string.IsNullOrWhiteSpace(SharedConfig.ConnectionString)
                },
                new AjaxContentRenderer(new DatabaseConnectionChecker())
                {
                    LoadingContent = new InfoBlock(InfoBlockType.Information, "Attempting to connect to the database...")
                    {
                        Solid = false
                    }
                }
            )
        );
    }

    /// <summary>
    /// Rendered through AjaxContentRenderer. All of its work runs synchronously in InitializeAsync,
    /// which then returns a completed task.
    /// </summary>
    private sealed class DatabaseConnectionChecker : SimpleHtml.Div
    {
        protected override Task InitializeAsync()
        {
            // Configuration is re-initialized before the connection check, and both run under the
            // shared lock. This stops one request's reload from interleaving with another
            // request's check.
            lock (lockObj)
            {
                SharedConfig.Initialize(true);
                DatabaseMan.CheckConnection();
            }

            // The order of the checks matters: InsufficientPrivileges is tested only when
            // DatabaseError is non-null, and any other error falls to the last branch.
            if (DatabaseMan.DatabaseError == null)
            {
                this.Controls.Add(
                    InfoBox.Success(
                        new SimpleHtml.H2("Successfully connected to database."),
                        new SimpleHtml.P("There may have been a temporary error during start up, click Reconnect to reinitialize BuildMaster."),
                        new ActionButtonContainer(
                            new ButtonLink(DatabaseUninclusedPage.BuildUrl(reinitialize: true), "Reintialize")
                        )
                    )
                );
            }
            else if (DatabaseMan.InsufficientPrivileges)
            {
                this.Controls.Add(
                    InfoBox.Error(
                        new SimpleHtml.H2("Insufficient Database Privileges"),
                        new SimpleHtml.P("The user specified in the connection string does not have sufficient database privileges; db_owner permissions are required as of BuildMaster 2025."),
                        new SimpleHtml.P("See ", PrivobexDocsLink.SqlServerRequiredPermissions("Required Database Permissions"), " to learn more."),
                        new ActionButtonContainer(
                            new ButtonLink(DatabaseUninclusedPage.BuildUrl(), "Reconnect")
                        )
                    )
                );
            }
            else
            {
                this.Controls.Add(
                    InfoBox.Error(
                        new SimpleHtml.H2("Error Connecting: ", DatabaseMan.DatabaseError.Message),
                        new SimpleHtml.P("Please resolve the issue and attempt to reconnect to your database by clicking the Reconnect button."),
                        new ActionButtonContainer(
                            new ButtonLink(DatabaseUninclusedPage.BuildUrl(), "Reconnect")
                        )
                    )
                );
            }

            return Task.CompletedTask;
        }
    }
}
