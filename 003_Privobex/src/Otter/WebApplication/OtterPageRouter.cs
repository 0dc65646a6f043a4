/*
 * Maps web request paths to the handler factories that serve them, whether pages, small handlers,
 * API endpoints or redirects. The router supplies its base class with two tables. The first is a
 * dictionary of full path strings compared without regard to case, where each entry names the
 * handler type to create or, in one case, a redirect to another path. The second is an ordered
 * array of regex-based factories for API paths whose tail varies, so one handler covers a whole
 * subtree. A new page needs a key here that is unique under case-insensitive comparison.
 */
using Privobex.Web.PageFree;
using Privobex.Otter.WebApplication.Pages;
using Privobex.Otter.WebApplication.Pages.Administration;
using Privobex.Otter.WebApplication.Pages.Administration.AgentListener;
using Privobex.Otter.WebApplication.Pages.Administration.ApiKeys;
using Privobex.Otter.WebApplication.Pages.Administration.ClusterManagement;
using Privobex.Otter.WebApplication.Pages.Administration.Database;
using Privobex.Otter.WebApplication.Pages.Administration.ErrorLogs;
using Privobex.Otter.WebApplication.Pages.Administration.Extensions;
using Privobex.Otter.WebApplication.Pages.Administration.Infrastructure;
using Privobex.Otter.WebApplication.Pages.Administration.Licensing;
using Privobex.Otter.WebApplication.Pages.Administration.Security;
using Privobex.Otter.WebApplication.Pages.Administration.Security.BuiltIn;
using Privobex.Otter.WebApplication.Pages.Administration.Security.External;
using Privobex.Otter.WebApplication.Pages.Administration.Security.Privileges;
using Privobex.Otter.WebApplication.Pages.Administration.Security.UserDirectories;
using Privobex.Otter.WebApplication.Pages.Administration.Security.Users;
using Privobex.Otter.WebApplication.Pages.Administration.WebServer;
using Privobex.Otter.WebApplication.Pages.Credentials;
using Privobex.Otter.WebApplication.Pages.Environments;
using Privobex.Otter.WebApplication.Pages.Errors;
using Privobex.Otter.WebApplication.Pages.Executions;
using Privobex.Otter.WebApplication.Pages.Jobs;
using Privobex.Otter.WebApplication.Pages.Jobs.JobTemplates;
using Privobex.Otter.WebApplication.Pages.Notifications;
using Privobex.Otter.WebApplication.Pages.Onboarding;
using Privobex.Otter.WebApplication.Pages.OtterScriptEditor;
using Privobex.Otter.WebApplication.Pages.Plans;
using Privobex.Otter.WebApplication.Pages.Rafts;
using Privobex.Otter.WebApplication.Pages.Reference;
using Privobex.Otter.WebApplication.Pages.Scripts;
using Privobex.Otter.WebApplication.Pages.SecureResources;
using Privobex.Otter.WebApplication.Pages.ServerConfiguration;
using Privobex.Otter.WebApplication.Pages.ServerRoles;
using Privobex.Otter.WebApplication.Pages.Servers;
using Privobex.Otter.WebApplication.Pages.Servers.Editing;
using Privobex.Otter.WebApplication.Pages.Users;
using Privobex.Otter.WebApplication.Pages.Variables;
using Privobex.Otter.WebApplication.SimpleHandlers;
using Privobex.Otter.WebApplication.SimpleHandlers.Api;
using Privobex.Otter.WebApplication.SimpleHandlers.Api.PackageContainerUsage;
using Privobex.Otter.WebApplication.SimpleHandlers.Debug;
using Privobex.Otter.WebApplication.SimpleHandlers.Saml;

namespace Privobex.Otter.WebApplication;

/// <summary>
/// Sealed and internal, so it can't be subclassed and is visible only inside this assembly. It
/// keeps no fields or state of its own. All of its routing data comes from the two overrides below,
/// so changing a route means editing those returned tables rather than adding members here.
/// </summary>
internal sealed class OtterPageRouter : PageFreeHandler2
{
    /// <summary>
    /// Builds and returns a new dictionary on every call, keyed by path and using
    /// StringComparer.OrdinalIgnoreCase. Under that comparer "/Servers/Details" and
    /// "/servers/details" are the same key, and both map to ServerDetailsPage. Each key is a rooted
    /// path with no trailing slash and no query string, and "/" alone maps to HomePage. Most values
    /// are HandlerFactory&lt;T&gt; over a page or handler type. A few use a nested type, such as
    /// DiagnosticCenterPage.FakeErrorPage or VisualPlanEditor2Page.SaveScriptHandler, so one page
    /// class can expose several endpoints.
    /// </summary>
    protected override Dictionary<string, HandlerFactory> GetSimpleHandlers()
    {
        // The initializer assigns through the indexer, not through Add, so a repeated key would
        // silently replace the earlier entry instead of throwing. Two keys that differ only in
        // letter case also count as repeats. One handler type may sit under several keys:
        // "/reference/functions" and "/reference/functions.zip" both create FunctionsListingPage,
        // and the operations listing is wired the same way. "/administration/error-log" is served
        // by an AlternateHandlerFactory that sends a permanent redirect to "/administration/logs"
        // instead of creating a page. A few values spell out namespace-qualified type names so
        // that the intended class is picked among the imported namespaces.
        return new Dictionary<string, HandlerFactory>(StringComparer.OrdinalIgnoreCase)
        {
            ["/administration"] = new HandlerFactory<AdministrationOverviewPage>(),
            ["/administration/agent-listener"] = new HandlerFactory<AgentListenerDashboard>(),
            ["/administration/agent-listener/config"] = new HandlerFactory<ConfigureAgentListenerPage>(),
            ["/administration/all-settings"] = new HandlerFactory<AllSettingsPage>(),
            ["/administration/api-keys/access-logs/details"] = new HandlerFactory<ApiKeyLogDetailsPage>(),
            ["/administration/api-keys/access-logs"] = new HandlerFactory<ApiKeyLogsPage>(),
            ["/administration/api-keys"] = new HandlerFactory<ApiKeysOverviewPage>(),
            ["/administration/api-keys/delete"] = new HandlerFactory<DeleteApiKeyPage>(),
            ["/administration/api-keys/edit"] = new HandlerFactory<EditApiKeyPage>(),
            ["/administration/cluster/add-node"] = new HandlerFactory<AddManualNode>(),
            ["/administration/high-availability/configure"] = new HandlerFactory<ChangeAvailabilityPage>(),
            ["/administration/cluster"] = new HandlerFactory<ClusterManagementPage>(),
            ["/administration/cluster/configure-failover"] = new HandlerFactory<ConfigureFailOver>(),
            ["/administration/database/logging"] = new HandlerFactory<ConfigureDatabaseLoggingPage>(),
            ["/administration/database"] = new HandlerFactory<DatabaseOverviewPage>(),
            ["/administration/database/tables"] = new HandlerFactory<DatabaseTablesPage>(),
            ["/administration/database-uninclused"] = new HandlerFactory<DatabaseUninclusedPage>(),
            ["/administration/database/export"] = new HandlerFactory<ExportDatabasePage>(),
            ["/administration/database/import"] = new HandlerFactory<ImportDatabasePage>(),
            ["/administration/database/initialize-embedded"] = new HandlerFactory<InitializeEmbeddedDatabasePage>(),
            ["/administration/database/update-statistics"] = new HandlerFactory<UpdateStatisticsPage>(),
            ["/administration/database/vacuum"] = new HandlerFactory<VacuumDatabasePage>(),
            ["/administration/database/vacuum-freeze"] = new HandlerFactory<VacuumFreezeDatabasePage>(),
            ["/administration/log-collection"] = new HandlerFactory<ConfigureLogCollectionPage>(),
            ["/administration/logs"] = new HandlerFactory<DiagnosticCenterPage>(),
            ["/administration/fake-error"] = new HandlerFactory<DiagnosticCenterPage.FakeErrorPage>(),
            ["/administration/index-status"] = new HandlerFactory<IndexStatusPage>(),
            ["/administration/error-log/entry"] = new HandlerFactory<ViewLogMessagePage>(),
            ["/administration/extensions/change-settings"] = new HandlerFactory<ChangeExtensionSettingsPage>(),
            ["/administration/extensions/delete"] = new HandlerFactory<DeleteExtensionPage>(),
            ["/administration/extensions/extension"] = new HandlerFactory<ExtensionDetailsPage>(),
            ["/administration/extensions"] = new HandlerFactory<ExtensionsOverviewPage>(),
            ["/administration/extensions/install"] = new HandlerFactory<InstallExtensionsPage>(),
            ["/administration/extensions/install/status"] = new HandlerFactory<InstallExtensionsStatusPage>(),
            ["/administration/extensions/install/version"] = new HandlerFactory<InstallExtensionVersionPage>(),
            ["/administration/extensions/restore"] = new HandlerFactory<RestoreOldVersionsPage>(),
            ["/administration/security/extensions/upload"] = new HandlerFactory<UploadExtensionPage>(),
            ["/administration/infrastructure/export"] = new HandlerFactory<ExportInfrastructurePage>(),
            ["/administration/infrastructure/import"] = new HandlerFactory<ImportInfrastructurePage>(),
            ["/administration/infrastructure/sync-settings"] = new HandlerFactory<InfrastructureSyncSettingsPage>(),
            ["/administration/licensing/activate"] = new HandlerFactory<AutoActivatePage>(),
            ["/administration/licensing/change-license-key"] = new HandlerFactory<ChangeLicenseKeyPage>(),
            ["/administration/licensing"] = new HandlerFactory<LicensingOverviewPage>(),
            ["/administration/licensing/manual-activation"] = new HandlerFactory<ManualActivationPage>(),
            ["/administration/licensing/request-license-key"] = new HandlerFactory<RequestLicenseKeyPage>(),
            ["/administration/proxy-configuration"] = new HandlerFactory<ProxyConfigurationPage>(),
            ["/administration/security/users"] = new HandlerFactory<BuiltInUsersAndGroupsPage>(),
            ["/administration/security/built-in/change-password"] = new HandlerFactory<ChangePasswordPage>(),
            ["/administration/security/built-in/edit-group"] = new HandlerFactory<CreateOrEditGroupPage>(),
            ["/administration/security/built-in/create-user"] = new HandlerFactory<CreateOrEditUserPage>(),
            ["/administration/security/built-in/change-password-login"] = new HandlerFactory<UserMustChangePasswordPage>(),
            ["/administration/security/delete-role"] = new HandlerFactory<DeleteRolePage>(),
            ["/administration/security/tasks/edit"] = new HandlerFactory<EditRolePage>(),
            ["/administration/security/privileges/view-effective"] = new HandlerFactory<EffectivePrivilegesPage>(),
            ["/administration/security/external/configure-saml-authentication"] = new HandlerFactory<ConfigureSamlAuthenticationPage>(),
            ["/administration/security/external/configure-saml-azure-ad"] = new HandlerFactory<ConfigureSamlAzureAdAuthenticationPage>(),
            ["/administration/security/external/configure-saml-ping-id"] = new HandlerFactory<ConfigureSamlPingIdAuthenticationPage>(),
            ["/administration/security/select-saml-provider"] = new HandlerFactory<SelectSamlProviderPage>(),
            ["/administration/security/toggle-saml-authentication"] = new HandlerFactory<ToggleSamlAuthenticationPage>(),
            ["/administration/security/privileges/add"] = new HandlerFactory<AddPrivilegePage>(),
            ["/administration/security/privileges/export"] = new HandlerFactory<ExportPrivilegesPage>(),
            ["/administration/security/privileges/import"] = new HandlerFactory<ImportPrivilegesPage>(),
            ["/administration/security/customize-tasks"] = new HandlerFactory<RolesOverviewPage>(),
            ["/administration/security/tasks"] = new HandlerFactory<TasksPage>(),
            ["/administration/security/directories/edit"] = new HandlerFactory<CreateOrEditUserDirectoryPage>(),
            ["/administration/security/disable-builtin-users"] = new HandlerFactory<DisableBuiltInUsersPage>(),
            ["/administration/security/manage-directories"] = new HandlerFactory<ManageUserDirectoriesPage>(),
            ["/administration/security/create-new-directory"] = new HandlerFactory<SelectNewUserDirectoryTypePage>(),
            ["/administration/security/test-user-directories"] = new HandlerFactory<TestUserDirectoriesPage>(),
            ["/administration/security/toggle-integrated-authentication"] = new HandlerFactory<ToggleIntegratedAuthenticationPage>(),
            ["/administration/security/toggle-username-password-authentication"] = new HandlerFactory<ToggleUserNamePasswordAuthenticationPage>(),
            ["/administration/security/users/delete-group"] = new HandlerFactory<Pages.Administration.Security.Users.DeleteGroupPage>(),
            ["/administration/security/users/delete-user"] = new HandlerFactory<Pages.Administration.Security.Users.DeleteUserPage>(),
            ["/administration/security/users/export"] = new HandlerFactory<ExportUsersAndGroupsPage>(),
            ["/administration/security/users/import"] = new HandlerFactory<ImportUsersAndGroupsPage>(),
            ["/administration/service-status"] = new HandlerFactory<ServiceMonitorPage>(),
            ["/administration/smtp"] = new HandlerFactory<SmtpConfigurationPage>(),
            ["/administration/updates"] = new HandlerFactory<UpdatesOverviewPage>(),
            ["/administration/web-server/change-certificate"] = new HandlerFactory<ChangeCertificatePage>(),
            ["/administration/web-server/edit-bindings/confirm"] = new HandlerFactory<ConfirmHttpBindingsPage>(),
            ["/administration/web-server/edit-bindings"] = new HandlerFactory<EditHttpBindingsPage>(),
            ["/administration/web-server/http-settings"] = new HandlerFactory<HttpSettingsPage>(),
            ["/administration/web-server/http-settings/configure"] = new HandlerFactory<HttpSettingsPage.ConfigureWebServerPage>(),
            ["/secure-credentials/create-private-key"] = new HandlerFactory<CreatePrivateKeyPage>(),
            ["/secure-credentials/edit"] = new HandlerFactory<EditSecureCredentialsPage>(),
            ["/secure-credentials"] = new HandlerFactory<ListSecureCredentialsPage>(),
            ["/secure-credentials/select-type"] = new HandlerFactory<SelectSecureCredentialsTypePage>(),
            ["/secure-credentials/view"] = new HandlerFactory<ViewSecureCredentialsPage>(),
            ["/environments/delete"] = new HandlerFactory<DeleteEnvironmentPage>(),
            ["/environments/edit"] = new HandlerFactory<EditEnvironmentPage>(),
            ["/environments/environment"] = new HandlerFactory<EnvironmentDetailsPage>(),
            ["/environments"] = new HandlerFactory<ListEnvironmentsPage>(),
            ["/error"] = new HandlerFactory<ErrorPage>(),
            ["/errors/user-not-found"] = new HandlerFactory<UserNotFoundErrorPage>(),
            ["/errors/directory"] = new HandlerFactory<UserDirectoryErrorPage>(),
            ["/executions/delete"] = new HandlerFactory<DeleteExecutionPage>(),
            ["/executions/execution-details"] = new HandlerFactory<ExecutionDetailsPage>(),
            ["/executions/execution-in-progress"] = new HandlerFactory<ExecutionInProgressPage>(),
            ["/executions"] = new HandlerFactory<ExecutionsOverviewPage>(),
            ["/servers/executions"] = new HandlerFactory<ServerExecutionsPage>(),
            ["/"] = new HandlerFactory<HomePage>(),
            ["/jobs/create-job"] = new HandlerFactory<CreateAdHocJobPage>(),
            ["/jobs/from-template"] = new HandlerFactory<CreateJobFromTemplatePage>(),
            ["/jobs/create-remediating-recurring"] = new HandlerFactory<CreateRecurringRemediationJobPage>(),
            ["/jobs/create-remediating"] = new HandlerFactory<CreateRemediatingJobPage>(),
            ["/jobs/delete"] = new HandlerFactory<DeleteJobPage>(),
            ["/jobs/edit-recurring"] = new HandlerFactory<EditRecurringJobPage>(),
            ["/jobs/edit-remediating-recurring"] = new HandlerFactory<EditRecurringRemediationJobPage>(),
            ["/jobs/templates/clone"] = new HandlerFactory<CloneJobTemplatePage>(),
            ["/jobs/templates/create"] = new HandlerFactory<CreateJobTemplatePage>(),
            ["/job-templates/delete"] = new HandlerFactory<DeleteJobTemplatePage>(),
            ["/jobs/templates/edit-details"] = new HandlerFactory<EditJobTemplateDetailsPage>(),
            ["/jobs/templates/edit-variable"] = new HandlerFactory<EditJobTemplateVariablePage>(),
            ["/jobs/templates/edit-variable-source"] = new HandlerFactory<EditJobTemplateVariableSourcePage>(),
            ["/jobs/templates/edit-arguments"] = new HandlerFactory<EditScriptArgumentsPage>(),
            ["/jobs/templates/edit-targeting"] = new HandlerFactory<EditServerTargetingPage>(),
            ["/jobs/templates/edit-usage"] = new HandlerFactory<EditUsageRestrictionsPage>(),
            ["/jobs/templates/template"] = new HandlerFactory<JobTemplateOverviewPage>(),
            ["/jobs/templates/rename"] = new HandlerFactory<RenameJobTemplatePage>(),
            ["/jobs/templates/save"] = new HandlerFactory<SaveJobTemplatePage>(),
            ["/jobs/templates/set-variables"] = new HandlerFactory<SetJobTemplateVariablesPage>(),
            ["/jobs/history"] = new HandlerFactory<ListCompletedJobsPage>(),
            ["/jobs/upcoming-and-recurring"] = new HandlerFactory<ListJobsPage>(),
            ["/jobs"] = new HandlerFactory<ListJobTemplatesPage>(),
            ["/jobs/select-type"] = new HandlerFactory<SelectJobTypePage>(),
            ["/jobs/create-orchestration"] = new HandlerFactory<SelectJobTypePage.CreateOrchestrationJobPage>(),
            ["/log-in"] = new HandlerFactory<LogInPage>(),
            ["/log-out"] = new HandlerFactory<LogOutPage>(),
            ["/notifications"] = new HandlerFactory<NotificationsOverviewPage>(),
            ["/notifications/view"] = new HandlerFactory<ViewNotificationPage>(),
            ["/demo/ahterm"] = new HandlerFactory<AhTermPage>(),
            ["/demo/ahterm/command"] = new HandlerFactory<AhTermPage.AhTermHandler>(),
            ["/demo/configuration"] = new HandlerFactory<ListDemoConfigurationPage>(),
            ["/demo/configuration/edit"] = new HandlerFactory<ListDemoConfigurationPage.EditDemoConfiguration>(),
            ["/demo"] = new HandlerFactory<OnboardingOverviewPage>(),
            ["/osve/auto-complete"] = new HandlerFactory<VisualPlanEditor2Page.AutoCompleteHandler>(),
            ["/osve/find-statements"] = new HandlerFactory<VisualPlanEditor2Page.FindStatementsHandler>(),
            ["/osve/load-script"] = new HandlerFactory<VisualPlanEditor2Page.LoadScriptHandler>(),
            ["/osve/save-script"] = new HandlerFactory<VisualPlanEditor2Page.SaveScriptHandler>(),
            ["/osve/get-statement-editor"] = new HandlerFactory<VisualPlanEditor2Page.StatementEditorHandler>(),
            ["/osve/rebuild-statement"] = new HandlerFactory<VisualPlanEditor2Page.ValidateStatementHandler>(),
            ["/osve"] = new HandlerFactory<Privobex.BuildMaster.Web.WebApplication.Pages.OtterScriptEditor.VisualPlanEditor2Page>(),
            ["/plans/create"] = new HandlerFactory<CreatePlanPage>(),
            ["/rafts/items/compare"] = new HandlerFactory<Pages.Rafts.CompareRaftItemVersionsPage>(),
            ["/rafts/create-folder"] = new HandlerFactory<CreateRaftFolderPage>(),
            ["/rafts/delete-folder"] = new HandlerFactory<DeleteRaftFolderPage>(),
            ["/administration/rafts/delete"] = new HandlerFactory<DeleteRaftPage>(),
            ["/rafts/edit-folder"] = new HandlerFactory<EditRaftFolderPage>(),
            ["/rafts/items/edit"] = new HandlerFactory<EditRaftItemPage>(),
            ["/administration/rafts/edit"] = new HandlerFactory<EditRaftPage>(),
            ["/rafts/items"] = new HandlerFactory<ListRaftItemsPage>(),
            ["/rafts/item/versions"] = new HandlerFactory<ListRaftItemVersionsPage>(),
            ["/administration/rafts"] = new HandlerFactory<ListRaftsPage>(),
            ["/administration/rafts/new"] = new HandlerFactory<SelectRaftTypePage>(),
            ["/rafts/items/view"] = new HandlerFactory<ViewRaftItemPage>(),
            ["/reference/api"] = new HandlerFactory<ApiReferencePage>(),
            ["/reference/functions"] = new HandlerFactory<FunctionsListingPage>(),
            ["/reference/operations"] = new HandlerFactory<OperationsListingPage>(),
            ["/reference"] = new HandlerFactory<ReferenceOverviewPage>(),
            ["/saml-login"] = new HandlerFactory<SamlLoginPage>(),
            ["/scripts/add"] = new HandlerFactory<AddScriptPage>(),
            ["/scripts/add/git-sync"] = new HandlerFactory<AddScriptPage.GitInfoPage>(),
            ["/scripts/commit"] = new HandlerFactory<CommitScriptPage>(),
            ["/scripts/create"] = new HandlerFactory<CreateScriptPage>(),
            ["/scripts/delete"] = new HandlerFactory<DeleteScriptPage>(),
            ["/scripts/edit"] = new HandlerFactory<EditScriptPage2>(),
            ["/scripts"] = new HandlerFactory<ListScriptsPage>(),
            ["/scripts/rename"] = new HandlerFactory<RenameScriptPage>(),
            ["/scripts/edit-script"] = new HandlerFactory<ScriptEditorHandler>(),
            ["/scripts/select-job-type"] = new HandlerFactory<SelectScriptJobTypePage>(),
            ["/scripts/upload-scripts"] = new HandlerFactory<UploadScriptsPage>(),
            ["/secure-resources/edit"] = new HandlerFactory<EditSecureResourcePage>(),
            ["/secure-resources"] = new HandlerFactory<ListSecureResourcesPage>(),
            ["/secure-resources/select-type"] = new HandlerFactory<SelectSecureResourceTypePage>(),
            ["/configuration/details"] = new HandlerFactory<ConfigurationDetailsPage>(),
            ["/roles/assign-servers"] = new HandlerFactory<AssignServersPage>(),
            ["/roles/delete"] = new HandlerFactory<DeleteServerRolePage>(),
            ["/roles/edit-dependencies"] = new HandlerFactory<EditServerRoleDependenciesPage>(),
            ["/roles/edit"] = new HandlerFactory<EditServerRolePage>(),
            ["/roles"] = new HandlerFactory<ListServerRolesPage>(),
            ["/roles/configuration"] = new HandlerFactory<ServerRoleCollectedConfigurationPage>(),
            ["/roles/role"] = new HandlerFactory<ServerRoleDetailsPage>(),
            ["/servers/assign-roles"] = new HandlerFactory<AssignServerRolesPage>(),
            ["/servers/bulk-delete"] = new HandlerFactory<BulkDeleteServersPage>(),
            ["/servers/bulk-edit"] = new HandlerFactory<BulkEditServersPage>(),
            ["/servers/delete"] = new HandlerFactory<DeleteServerPage>(),
            ["/servers/edit/drift"] = new HandlerFactory<EditConfigurationDriftPage>(),
            ["/servers/edit/privobex-pull"] = new HandlerFactory<EditPrivobexPullAgentPage>(),
            ["/servers/edit/privobex-push"] = new HandlerFactory<EditPrivobexPushAgentPage>(),
            ["/servers/edit/local"] = new HandlerFactory<EditLocalAgentPage>(),
            ["/servers/edit/powershell"] = new HandlerFactory<EditPowerShellAgentPage>(),
            ["/servers/edit/ssh"] = new HandlerFactory<EditSshAgentPage>(),
            ["/servers/select-agent"] = new HandlerFactory<SelectAgentTypePage>(),
            ["/servers"] = new HandlerFactory<ListServersPage>(),
            ["/servers/configuration"] = new HandlerFactory<ServerConfigurationDetailsPage>(),
            ["/servers/desired-configuration"] = new HandlerFactory<ServerDesiredConfigurationPage>(),
            ["/servers/details"] = new HandlerFactory<ServerDetailsPage>(),
            ["/servers/packages/collect"] = new HandlerFactory<ServerPackageCollectionPage>(),
            ["/servers/packages"] = new HandlerFactory<ServerPackagesPage>(),
            ["/servers/packages/upack"] = new HandlerFactory<UniversalPackageDetailsPage>(),
            ["/servers/upgrade-agents"] = new HandlerFactory<UpgradeAgentPage>(),
            ["/users/preferences"] = new HandlerFactory<UserPreferencesPage>(),
            ["/variables/edit"] = new HandlerFactory<CreateOrEditVariablePage>(),
            ["/variables/edit-json"] = new HandlerFactory<EditJsonVariablesPage>(),
            ["/variables"] = new HandlerFactory<SystemVariablesPage>(),
            ["/health"] = new HandlerFactory<HealthHandler>(),
            ["/api/package-container-usage"] = new HandlerFactory<PackageContainerUsageApiHandler>(),
            ["/debug/integrated-auth"] = new HandlerFactory<IntegratedAuthHandler>(),
            ["/handlers/download-raft"] = new HandlerFactory<DownloadRaftHandler>(),
            ["/handlers/download-raft-item"] = new HandlerFactory<DownloadRaftItemHandler>(),
            ["/executions/logs"] = new HandlerFactory<ExecutionLogHandler>(),
            ["/_h/file-browser"] = new HandlerFactory<FileBrowserHandler>(),
            ["/_h/file-browser/servers"] = new HandlerFactory<FileBrowserHandler.ServerListHandler>(),
            ["/handlers/fine-uploader"] = new HandlerFactory<FineUploadHandler>(),
            ["/api/jobs/logs"] = new HandlerFactory<JobLogsHandler>(),
            ["/api/jobs/status"] = new HandlerFactory<JobStatusHandler>(),
            ["/api/jobs/trigger"] = new HandlerFactory<JobTriggerHandler>(),
            ["/saml-acs-callback-debug"] = new HandlerFactory<SamlAcsCallbackDebugHandler>(),
            ["/saml-acs-callback"] = new HandlerFactory<SamlAcsCallbackHandler>(),
            ["/handlers/script-icon"] = new HandlerFactory<ScriptIconHandler>(),
            ["/administration/error-log"] = new AlternateHandlerFactory("/administration/logs", RedirectType.Permanent, true),
            ["/reference/functions.zip"] = new HandlerFactory<FunctionsListingPage>(),
            ["/reference/operations.zip"] = new HandlerFactory<OperationsListingPage>()
        };
    }

    /// <summary>
    /// Supplies pattern-based routes for paths that a fixed key can't cover, such as API endpoints
    /// with a variable tail. Unlike the dictionary above, the result is an array, so its entries
    /// keep the order written here. Each call returns a new array, so the order is the only
    /// arrangement the base class receives from this method.
    /// </summary>
    protected override HandlerFactory[] GetConditionalUrls()
    {
        // The patterns are anchored at both ends. "^/api/configuration(/.*)?$" matches
        // "/api/configuration" and "/api/configuration/servers/web01" but not
        // "/api/configurations". The infrastructure pattern is built the same way.
        // "^/api/variables/.*$" requires the slash, so "/api/variables/" matches but bare
        // "/api/variables" does not. The last factory takes no pattern here and is typed on
        // OtterJsonApiHandler.
        return
        [
            new RegexHandlerFactory<SimpleHandlers.Api.Configuration.ConfigurationManagementApiHandler>("^/api/configuration(/.*)?$"),
            new RegexHandlerFactory<SimpleHandlers.Api.Infrastructure.InfrastructureApiHandler>("^/api/infrastructure(/.*)?$"),
            new RegexHandlerFactory<SimpleHandlers.Api.Variables.VariablesApiHandler>("^/api/variables/.*$"),
            new CanonicalRegexHandlerFactory<OtterJsonApiHandler>()
        ];
    }
}
