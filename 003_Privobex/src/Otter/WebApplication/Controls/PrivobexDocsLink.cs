/*
 * Builds links that open documentation pages in a new tab by joining a fixed docs base, a relative
 * path and fixed tracking query parameters; each static helper supplies one path and a default
 * text. A path may carry a '#' fragment, which is split off and appended after the query string.
 */
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Controls;

internal sealed class PrivobexDocsLink : A
{
    public const string utm_bits = "utm_source=otter&utm_medium=product&utm_campaign=otter25";

    /// <summary>
    /// relativeDocsPath must not be null, because Split is called on it. Null entries in content
    /// are dropped: a helper that passes a null content object produces a one-element array holding
    /// null, which this filter removes.
    /// </summary>
    public PrivobexDocsLink(string relativeDocsPath, string text, params object[] content) : base(content.Where(c => c != null))
    {
        // Splits at the first '#' only, so there are at most two segments:
        // "various/licensing/activation#activating" becomes the path
        // "various/licensing/activation" and the fragment "activating".
        var segments = relativeDocsPath.Split("#", 2);

        this.Target = "_blank";

        // The query string has to come before any fragment, so the fragment is appended
        // afterwards: the example ends in "activation?" + utm_bits + "#activating".
        this.Href = "https://docs.vendor.example/docs/" + segments[0] + "?" + utm_bits;

        if (segments.Length > 1)
            this.Href += "#" + segments[1];

        // Null text keeps only the filtered content as the link body; non-null text is assigned as
        // InnerText after the content is added.
        if (text != null)
            this.InnerText = text;
    }

    public static PrivobexDocsLink ScriptParameters(string text = "Script Parameters Documentation")
    {
        return new PrivobexDocsLink("otter-scripting-augmented-help", text);
    }
    public static PrivobexDocsLink Rafts(string text = "Rafts Documentation")
    {
        return new PrivobexDocsLink("buildmaster/administration/rafts", text);
    }
    public static PrivobexDocsLink InfrastructureSync(string text = "Infrastructure Synchronization Documentation")
    {
        return new PrivobexDocsLink("buildmaster/administration/agents-and-infrastructure/sync", text);
    }
    public static PrivobexDocsLink OtterApiEndpoints(string text = "Otter API Endpoints & Methods Documentation")
    {
        return new PrivobexDocsLink("otter/reference/api", text);
    }
    public static PrivobexDocsLink SecureResources(string text = "Resource Credential Documentation")
    {
        return new PrivobexDocsLink("buildmaster/administration/resource-credentials", text);
    }
    /// <summary>
    /// Uses the same path and default text as SecureResources.
    /// </summary>
    public static PrivobexDocsLink SecureCredentials(string text = "Resource Credential Documentation")
    {
        return new PrivobexDocsLink("buildmaster/administration/resource-credentials", text);
    }
    public static PrivobexDocsLink Agents(string text = "Agents Documentation")
    {
        return new PrivobexDocsLink("otter/administration/agents", text);
    }
    /// <summary>
    /// Uses the same path as Agents, with a different default text.
    /// </summary>
    public static PrivobexDocsLink PrivobexAgent(string text = "Privobex Agent Documentation")
    {
        return new PrivobexDocsLink("otter/administration/agents", text);
    }
    public static PrivobexDocsLink LicenseActivation(string text = "License Activation")
    {
        return new PrivobexDocsLink("various/licensing/activation#activating", text);
    }
    public static PrivobexDocsLink HighAvailability(string text = "High Availability")
    {
        return new PrivobexDocsLink("otter/installation/load-balancing-and-automatic-failover", text);
    }
    public static PrivobexDocsLink Saml(string text = "SAML & Single Sign-on")
    {
        return new PrivobexDocsLink("various/saml/overview", text);
    }
    public static PrivobexDocsLink AzureAdSaml(string text = "Azure AD Single Sign-on")
    {
        return new PrivobexDocsLink("various-saml-azure-ad", text);
    }
    public static PrivobexDocsLink PingIdSaml(string text = "PingID Single Sign-on")
    {
        return new PrivobexDocsLink("various-saml-ping-id", text);
    }
    public static PrivobexDocsLink AdvancedLdap(string text = "Advanced LDAP Configuration")
    {
        return new PrivobexDocsLink("various/ldap/advanced", text);
    }
    public static PrivobexDocsLink ActiveDirectory(string text = "Active Directory")
    {
        return new PrivobexDocsLink("installation-security-ldap-active-directory", text);
    }
    public static PrivobexDocsLink Extensions(string text = "Extending Otter")
    {
        return new PrivobexDocsLink("otter-administration-extensions", text);
    }
    public static PrivobexDocsLink MigrateToIIS(string text = "Hosting Through IIS Instead of the Integrated Web Server")
    {
        return new PrivobexDocsLink("various-iis-switching-to-iis", text);
    }
    public static PrivobexDocsLink HttpsOnWindows(string text = "HTTPS Support on Windows")
    {
        return new PrivobexDocsLink("installation-windows-https-support", text);
    }
    public static PrivobexDocsLink LinuxDocker(string text = "Linux installation guide")
    {
        return new PrivobexDocsLink("proget/installation/installation-guide/linux-docker", text);
    }
    /// <summary>
    /// This helper and the others with a content parameter take extra link content; pass text as
    /// null to have that content alone form the link body.
    /// </summary>
    public static PrivobexDocsLink BackupAndRestore(string text = "Backup & Restore", object content = null)
    {
        return new PrivobexDocsLink("installation/backing-up-restoring", text, content);
    }
    internal static PrivobexDocsLink DatabaseMonitoringAndMaintenance(string text = "Database Monitoring and Maintenance", object content = null)
    {
        // The fragment in the path is split off in the constructor, so the link still opens that
        // section after the tracking query is inserted.
        return new PrivobexDocsLink("installation/sql-server#enhanced-database-monitoring", text, content);
    }
    internal static PrivobexDocsLink ConfigurationFile(string text = "Installation Configuration documentation", object content = null)
    {
        return new PrivobexDocsLink("installation/configuration-files", text, content);
    }
    public static PrivobexDocsLink SqlServerRequiredPermissions(string text = "Required Database Permissions", object content = null)
    {
        return new PrivobexDocsLink("installation/sql-server#required-database-permissions", text, content);
    }
    public static PrivobexDocsLink IntegratedWindowsAuthentication(string text = "Integrated Windows Authentication")
    {
        return new PrivobexDocsLink("various/ldap/integrated-authentication", text);
    }
    internal static PrivobexDocsLink HttpRequestLogging(string text = "HTTP Request Logging", object content = null)
    {
        return new PrivobexDocsLink("installation/logging/http-request-logging", text, content);
    }
}
