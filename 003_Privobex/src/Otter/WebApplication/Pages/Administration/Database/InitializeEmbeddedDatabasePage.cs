/*
 * Renders a modal admin page that either sets up the embedded PostgreSQL database or reports on
 * one that is already set up. If no restart supervisor is available, it shows only manual restart
 * steps and a link that reloads this page. If the database is not configured, a button runs these
 * steps in order: initialize, start, create the database, register its connection string, and run
 * change scripts. If it is configured, the page shows its status and can start it. The output of
 * each step goes into one hidden error area, which is shown only when a step throws. On success
 * the page redirects to ReturnUrl if one is set, or else closes the modal.
 */
using Privobex.Otter.Data.Embedded;
using Privobex.Otter.WebApplication.Onboarding;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Npgsql;

namespace Privobex.Otter.WebApplication.Pages.Administration.Database;

[ModalPage]
[PageTitle("Initialize Embedded Database")]
[CanonicalUrl("/administration/database/initialize-embedded")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class InitializeEmbeddedDatabasePage : OtterSimplePage
{
    /// <summary>
    /// When set, a successful initialize or start redirects here instead of closing the modal; the
    /// retry links pass it along so it survives a reload.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public string? ReturnUrl { get; set; }

    /// <summary>
    /// Carries ReturnUrl as a query-string argument; both retry links below use this so a reload
    /// keeps the same destination.
    /// </summary>
    public static string BuildUrl(string? returnUrl = null) => HttpArgumentProvider.BuildUrl<InitializeEmbeddedDatabasePage>(Arg(nameof(ReturnUrl), returnUrl));

    protected override Task CreateChildControlsAsync()
    {
        // The no-supervisor branch builds its controls synchronously and returns a completed task;
        // only the embedded branch awaits anything, such as the status query.
        if (!RestartMan.IsSupervisorAvailable)
        {
            CreateSupervisorUninclusedControls();
            return Task.CompletedTask;
        }
        else
        {
            return CreateEmbeddedDatabaseChildControlsAsync();
        }
    }

    /// <summary>
    /// The button links back to this same page, so clicking it repeats the supervisor check after
    /// the services have been restarted by hand.
    /// </summary>
    private void CreateSupervisorUninclusedControls()
    {
        this.MainContent.Add(
            new CuteInfoBox(
                "Restart Required: Otter's Windows Services ",
                new SimplePageControl(
                    new P("The start-up configuration for the INEDOOTTERSVC and INEDOOTTERWEBSVC services has been changed to enable Postgres, but the services have not been restarted. To do this, log-in to the Otter server and run the following commands:"),
                    new Pre("net stop INEDOOTTERWEBSVC\nnet stop INEDOOTTERSVC\nnet start INEDOOTTERSVC\nnet start INEDOOTTERWEBSVC")
                ),
                "stop.svg"
            )
            {
                BoxType = InfoBoxType.Warning
            },
            new ActionButtonContainer(
                new ButtonLink(BuildUrl(this.ReturnUrl), "Initialize PostgreSQL Database »"),
                new CloseModalButtonLink()
            )
        );
    }

    private async Task CreateEmbeddedDatabaseChildControlsAsync()
    {
        // Both controls are created hidden and captured by both postback handlers; they become
        // visible only in a catch block, and the process log gathered by OutputReceived stays
        // unseen until then.
        var ctlErrorInfoBox = new InfoBox(InfoBoxType.Error, "An error occurred initializing the database. Please contact Contoso Support with the following data.") { Visible = false };
        var txtErrorData = new AhTextArea { Rows = 5, Visible = false };

        this.MainContent.Add(
            ctlErrorInfoBox,
            new Div(txtErrorData)
        );

        // Appends rather than replaces, so the text area keeps a running log across steps; a
        // failed start after a good initialize shows two "Exit code:" blocks, initialize first.
        void OutputReceived(ProcessOutput output)
        {
            var text = $"Exit code: {output.ExitCode}{Environment.NewLine}";
            text += string.Join(Environment.NewLine, output.Lines.Select(l => l.Text));
            txtErrorData.Value += Environment.NewLine + text;
        }

        // Not configured: offer the full setup sequence; every later branch assumes a data
        // directory already exists.
        if (!EmbeddedDatabaseMan.IsConfigured)
        {
            // embedded DB not yet configured
            this.MainContent.Add(
                new CuteInfoBox(
                    "Let's Initialize the PostgreSQL Backend",
                    new SimplePageControl("Clicking the Initialize button below will launch the embedded database engine process (PostgreSQL), connect to it, and then create an empty database file. Once complete, you'll be able to migrate data."),
                    "migrate-sql.svg"
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Initialize PostgreSQL »",
                        async () =>
                        {
                            try
                            {
                                // Initialize runs first because it supplies the connection string
                                // used to create the database and to build the final connection
                                // string.
                                var initResult = await EmbeddedDatabaseMan.InitializeDatabaseAsync();
                                OutputReceived(initResult.ProcessOutput);

                                // Output is logged before this check, so the failing process's
                                // lines are already in the text area when the catch reveals it.
                                if (!initResult.Succeeded)
                                    throw new HttpException(500, "Could not initialize database.");

                                var startResult = await EmbeddedDatabaseMan.StartDatabaseAsync();
                                OutputReceived(startResult);

                                // Start is judged by exit code alone; any nonzero value aborts
                                // before the database is created.
                                if (startResult.ExitCode != 0)
                                    throw new HttpException(500, "Could not start PostgreSQL.");

                                // Uses the connection string from initialize as is, before its
                                // database name is replaced.
                                await EmbeddedDatabaseMan.CreateOtterDatabaseAsync(initResult.ConnectionString);

                                // Same server and credentials as initialize returned, but pointed
                                // at the "otter" database that was just created.
                                var connectionStringBuilder = new NpgsqlConnectionStringBuilder(initResult.ConnectionString)
                                {
                                    Database = "otter"
                                };

                                var connectionString = connectionStringBuilder.ToString();

                                // The connection is recorded in shared configuration before the
                                // change scripts run, so a script failure still leaves it
                                // registered.
                                SharedConfig.AddPostgreSqlConnection(connectionString, false);

                                // Schema change scripts run against the new "otter" database, not
                                // the initial one.
                                var result = await EmbeddedDatabaseMan.ExecuteChangeScriptsAsync(connectionString);

                                OutputReceived(result);

                                if (result.ExitCode != 0)
                                    throw new HttpException(500, "Could not execute change scripts.");

                                // Reached only if no step threw, so a redirect or close means the
                                // whole sequence succeeded.
                                if (!string.IsNullOrEmpty(this.ReturnUrl))
                                    Context.Response.Redirect(this.ReturnUrl);
                                else
                                    this.CloseModalWindow();
                            }
                            catch (Exception ex)
                            {
                                // Exception text goes after any process output already logged, so
                                // the log reads in the order things happened.
                                txtErrorData.Value += $"{Environment.NewLine}{ex}";
                                ctlErrorInfoBox.Visible = true;
                                txtErrorData.Visible = true;
                            }
                        }
                    ),
                    new CloseModalButtonLink()
                )
            );
        }
        else
        {
            // A data directory exists but there is no connection string, so the status cannot be
            // queried and the page shows manual recovery steps instead.
            if (string.IsNullOrEmpty(SharedConfig.PostgresConnectionString))
            {
                // `embedded` edge case
                this.MainContent.Add(
                    InfoBox.Error(
                        new H2("Unable to Connect (Missing PostgresConnectionString)"),
                        new P("There appears to be an embedded database already configured in Otter's data directory:"),
                        new P(new Element("code", EmbeddedDatabaseMan.DataDirectory)),
                        new P(["However, the Otter configuration file is missing the ", new Element("code", "PostgresConnectionString"), " element, which means that Otter cannot connect to this database. This may have happened during a failed migration or because the configuration was edited manually."]),
                        new P("If you know what the password for the database is, you can edit the configuration file. Otherwise, you'll need to log-in to the server, delete the contents of this directory, and restart the INEDOOTTERSVC service.")
                    ),
                    new ActionButtonContainer(
                        new ButtonLink(BuildUrl(this.ReturnUrl), "Try again »"),
                        new CloseModalButtonLink()
                    )
                );
                // Returning here skips the status query, which needs the missing connection
                // string.
                return;
            }

            // Only OK and Stopped are handled. Any other status adds no content beyond the hidden
            // error controls.
            switch (await EmbeddedDatabaseMan.GetDatabaseStatusAsync())
            {
                // Online: nothing to do but close.
                case EmbeddedDatabaseStatus.OK:
                    this.MainContent.Add(
                        InfoBox.Success("Embedded database is online."),
                        new ActionButtonContainer(
                            new CloseModalButtonLink()
                        )
                    );
                    break;

                // Stopped: offer only a start button, with no close link in this container.
                case EmbeddedDatabaseStatus.Stopped:
                    this.MainContent.Add(
                        InfoBox.Warning("Embedded database is stopped."),
                        new ActionButtonContainer(
                            new PostBackButtonLink("Start Database", StartDbClickedAsync)
                        )
                    );

                    // Repeats the start step and error handling of the initialize handler, with
                    // the same redirect-or-close ending.
                    async Task StartDbClickedAsync()
                    {
                        try
                        {
                            var result = await EmbeddedDatabaseMan.StartDatabaseAsync();

                            OutputReceived(result);

                            // A nonzero exit code is turned into an exception so the single catch
                            // shows the log already appended by OutputReceived.
                            if (result.ExitCode != 0)
                            {
                                throw new HttpException(500, "Could not start PostgreSQL.");
                            }

                            // Reached only after a clean start.
                            if (!string.IsNullOrEmpty(this.ReturnUrl))
                                Context.Response.Redirect(this.ReturnUrl);
                            else
                                this.CloseModalWindow();
                        }
                        catch (Exception ex)
                        {
                            // Same reveal as the initialize handler: add the exception text, then
                            // show both hidden error controls.
                            txtErrorData.Value += $"{Environment.NewLine}{ex}";
                            ctlErrorInfoBox.Visible = true;
                            txtErrorData.Visible = true;
                        }
                    }
                    break;
            }
        }
    }
}
