/*
 * Builds the header area of a page: one `Banner` whose first section holds a breadcrumb and an H1
 * title, followed by any extra sections the caller passes. Breadcrumb links are added through the
 * chainable `Add`. The execution constructor works out a crumb trail from how the execution was
 * started: its job template, script or schedule, the targeted server or role, or the server it ran
 * on.
 */
using System.Collections;
using static Privobex.Otter.Data.Tables;
using Privobex.Otter.Jobs;
using Privobex.Otter.Rafts;
using Privobex.Serialization;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Otter.WebApplication.Pages.Administration;
using Privobex.Otter.WebApplication.Pages.Executions;
using Privobex.Otter.WebApplication.Pages.Jobs;
using Privobex.Otter.WebApplication.Pages.Scripts;
using Privobex.Otter.WebApplication.Pages.ServerRoles;
using Privobex.Otter.WebApplication.Pages.Servers;

namespace Privobex.Otter.WebApplication.Controls.Layout
{
    /// <summary>
    /// Implementing `IEnumerable` alongside `Add(string, string)` lets callers use
    /// collection-initializer syntax, which compiles to one `Add` call per entry.
    /// </summary>
    internal class OtterBanner : SimplePageControl, IEnumerable
    {
        private readonly Breadcrumb ctlBreadcrumb = new Breadcrumb();

        protected OtterBanner(bool includeAdmin, object bannerTitle, params BannerSection[] bannerSections)
        {
            ctlBreadcrumb = new Breadcrumb();
            this.Breadcrumb = ctlBreadcrumb;
            this.Heading = new H1(bannerTitle);

            var banner = new Banner(
                new BannerSection(
                    ctlBreadcrumb,
                    this.Heading
                )
            );
            this.Banner = banner;

            // An explicit null passed for the params array is skipped. Otherwise the extra
            // sections follow the breadcrumb-and-title section.
            if (bannerSections != null)
                AhControls.Add(banner.Controls, bannerSections);

            this.Controls.Add(banner);

            // The Administration crumb is added last in this constructor, so it sits ahead of any
            // crumbs a caller adds afterward. The public constructors pass false.
            if (includeAdmin)
                ctlBreadcrumb.Add("Administration", Pages.Administration.AdministrationOverviewPage.BuildUrl());
        }

        public OtterBanner(object bannerTitle, params BannerSection[] bannerSections)
            : this(false, bannerTitle, bannerSections)
        {
        }

        public OtterBanner(Executions_Extended exec, string title)
            : this(title)
        {
            if (exec.Job_Id.HasValue)
            {
                // If the job configuration cannot be deserialized, no crumbs are added and the
                // constructor returns below.
                if (Privobex.Serialization.Persistence.TryDeserializeFromPersistedObjectXml(exec.Job_Configuration, out JobConfiguration jobConfig, true))
                {
                    // A template name takes priority. Otherwise script jobs get "Scripts" or, when
                    // they have a cron schedule, "Upcoming & Recurring ".
                    if (!string.IsNullOrWhiteSpace(exec.TriggeredBy_Template_Name))
                    {
                        this.Add("Jobs", Pages.Jobs.ListJobTemplatesPage.BuildUrl());
                        this.Add(exec.TriggeredBy_Template_Name, Pages.Jobs.JobTemplates.JobTemplateOverviewPage.BuildUrl(RaftItemId.Parse(Privobex.Extensibility.RaftRepositories.RaftItemType.JobTemplate, exec.TriggeredBy_Template_Name)));
                    }
                    else if (Privobex.Serialization.Persistence.TryDeserializeFromPersistedObjectXml(exec.Job_Configuration, out JobConfiguration scriptJob, true) && scriptJob.ScriptId != null)
                    {
                        if (string.IsNullOrWhiteSpace(scriptJob.CronSchedule))
                            this.Add("Scripts", ListScriptsPage.BuildUrl());
                        else
                            this.Add("Upcoming & Recurring ", ListJobsPage.BuildUrl());
                    }

                    // Only a single target gets crumbs: one server adds the server and its
                    // executions, and one role adds the role. Targets with several servers or
                    // roles stop at the template or script crumbs.
                    if (jobConfig.ServerTargeting == JobServerTargeting.Server && jobConfig.ServerNames.Count == 1)
                    {
                        this.Add(jobConfig.ServerNames[0], ServerDetailsPage.BuildUrl(jobConfig.ServerNames[0]));
                        this.Add("Executions", ServerExecutionsPage.BuildUrl(jobConfig.ServerNames[0]));
                        return;
                    }

                    else if (jobConfig.ServerTargeting == JobServerTargeting.ServerRole && jobConfig.ServerRoleNames.Count == 1)
                    {
                        this.Add(jobConfig.ServerRoleNames[0], ServerRoleDetailsPage.BuildUrl(jobConfig.ServerRoleNames[0]));
                        return;
                    }
                }

                // Job executions always return here, so the generic Executions crumb below appears
                // only for executions without a job.
                return;
            }

            // Executions not tied to a job get a server crumb, when a server is known, before the
            // overall executions list.
            if (exec.Server_Id.HasValue)
                this.Add(exec.Server_Name, ServerDetailsPage.BuildUrl(exec.Server_Name));

            this.Add("Executions", ExecutionsOverviewPage.BuildUrl());
        }

        public Banner Banner { get; }
        public Breadcrumb Breadcrumb { get; }
        public H1 Heading { get; }

        /// <summary>
        /// Returning `this` allows chains such as `banner.Add(a, x).Add(b, y)`.
        /// </summary>
        public OtterBanner Add(string name, string href)
        {
            ctlBreadcrumb.Add(name, href);
            return this;
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return null;
        }
    }
}
