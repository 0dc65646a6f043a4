/*
 * Renders the detail page for one installed extension, chosen by the ExtensionName query argument.
 * CreateChildControls looks up the extension by name, groups its components into one titled table
 * per base type, and adds a button that opens the delete page in a modal. All of this sits under a
 * banner with breadcrumbs. The nested ExtensionDetailsTabs control builds the
 * Components/Configuration tab strip, which links back here and to the configuration variables
 * page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Extensibility;
using Privobex.Otter.Variables;
using Privobex.Web.Controls;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Otter.WebApplication.Security;

namespace Privobex.Common.WebApplication.Pages.Administration.Extensions
{
    [CanonicalUrl("/administration/extensions/extension")]
    [SecuredTaskRequired(SecuredTask.Admin_ConfigureOtter)]
    internal sealed class ExtensionDetailsPage : SharedSimplePage
    {
        [QueryStringArgument] public string ExtensionName { get; set; }

        /// <summary>
        /// Builds this page's URL, with the name carried as the ExtensionName query argument.
        /// </summary>
        public static string BuildUrl(string extensionName) => HttpArgumentProvider.BuildUrl<ExtensionDetailsPage>(Arg(nameof(ExtensionName), extensionName));

        protected override void CreateChildControls()
        {
            this.Title = this.ExtensionName + " Extension";

            // Names match ignoring case, so 'myext' finds an extension named 'MyExt'. A name that
            // matches nothing throws instead of rendering an empty page.
            var selectedExtension = GetExtensions().FirstOrDefault(e => string.Equals(e.Name, ExtensionName, StringComparison.OrdinalIgnoreCase));
            if (selectedExtension == null)
                throw new InvalidOperationException("Invalid extension name.");

            // Grouping uses the base type's simple name without regard to case, so two base types
            // that share a name end up in one section. Groups come out in alphabetical order by
            // key.
            var allComponents = from g in selectedExtension.AllComponents.GroupBy(c => c.ComponentBaseType.Name, StringComparer.OrdinalIgnoreCase)
                                orderby g.Key
                                select g;

            var contentsContainer = new ContentContainer();
            var legacyTypes = new HashSet<Type>();

            contentsContainer.Controls.Add(new ExtensionDetailsTabs(selectedExtension, ExtensionDetailsTabs.SelectedTab.Components));

            foreach (var group in allComponents)
            {
                // Rows within a group are sorted by display name, and a null description becomes
                // an empty cell.
                var groupTable = new StyledTable(from c in @group
                                                 let name = AH.CoalesceString(c.Name, c.ComponentType.Name)
                                                 orderby name
                                                 select new StyledTableRow(name, c.Description ?? string.Empty));
                // The section heading is the group key, with ' (Legacy)' appended when the group's
                // first component has a base type in legacyTypes.
                var sectionTitle = legacyTypes.Contains(group.FirstOrDefault().ComponentBaseType) ? $"{group.Key} (Legacy)" : group.Key;

                contentsContainer.Controls.Add(new TitledContainer(sectionTitle, groupTable));
            }

            // Delete only opens the delete page as a modal; nothing is removed from this page
            // itself.
            var deleteButton = new OpenModalButtonLink(DeleteExtensionPage.BuildUrl(this.ExtensionName), "Delete Extension");
            deleteButton.Classes.Add("button");
            deleteButton.Classes.Add("solid");
            deleteButton.Classes.Add("red");
            contentsContainer.Controls.Add(
                new ActionButtonContainer(deleteButton)
            );

            this.MainContent.Add(
                new Banner(
                    new BannerSection(
                        new Breadcrumb()
                            .Add("Administration", AdminOverviewBuildUrl())
                            .Add("Extensions", ExtensionsOverviewPage.BuildUrl()),
                        new H1(this.Title)
                    )
                ),
                contentsContainer
            );
        }

        internal sealed class ExtensionDetailsTabs : Div
        {
            /// <summary>
            /// selectedTab only decides which tab is drawn as active; both tabs always link by the
            /// extension's name.
            /// </summary>
            public ExtensionDetailsTabs(PrivobexExtension extension, SelectedTab selectedTab)
            {
                this.Controls.Add(
                    new UnderlinedTabs(
                        new Tab(
                            new A(BuildUrl(extension.Name), "Components"),
                            selectedTab == SelectedTab.Components
                        ),
                        new Tab(
                            new A(ExtensionConfigurationVariablesPage.BuildUrl(extension.Name), "Configuration"),
                            selectedTab == SelectedTab.Configuration
                        )
                        {
                            // Hides the Configuration tab when the extension has no configuration
                            // variables.
                            Visible = ExtensionConfigurationVariable.GetExtensionVariables(extension.Name).Any()
                        }
                    )
                );
            }

            public enum SelectedTab
            {
                Components,
                Configuration
            }
        }
    }
}
