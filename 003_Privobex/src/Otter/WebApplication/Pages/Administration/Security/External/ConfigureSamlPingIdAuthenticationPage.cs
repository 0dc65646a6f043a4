/*
 * Renders a two-step modal for setting up SAML sign-in against an external identity provider. The
 * first tab gives setup instructions and the second holds a form whose Save action writes the SAML
 * settings. The Step query argument decides which tab starts selected, and the instructions' Next
 * button reloads the page with Step 2. The instructions show an assertion consumer service URL
 * built from the current request by GetProGetBaseUrl. Save first fetches the provider's metadata
 * from the entered URL, then stores the endpoint, certificates, issuer and attribute names,
 * enables SAML and clears the security and config caches.
 */
using Privobex.Web;
using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.External;

[CanonicalUrl("/administration/security/external/configure-saml-ping-id")]
[PageTitle("Configure PingID Authentication")]
[ModalPage(Width = 720, Height = 600)]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
internal sealed class ConfigureSamlPingIdAuthenticationPage : OtterSimplePage
{
    /// <summary>
    /// Optional, so a URL without it leaves Step at the int default of 0; BuildUrl supplies 1 when
    /// no step is given.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int Step { get; set; }

    /// <summary>
    /// Step 1 is the instructions tab and step 2 the configuration form; CreateChildControls
    /// compares Step against exactly these two values.
    /// </summary>
    public static string BuildUrl(int step = 1) => HttpArgumentProvider.BuildUrl<ConfigureSamlPingIdAuthenticationPage>(Arg(nameof(Step), step));

    protected override void CreateChildControls()
    {
        this.MainContent.Add(
            new TabbedContainer(
                new TabbedContent(
                    new Tab("Instructions", "#", this.Step == 1) { ID = "step1_tab" },
                    this.Step1()
                ),
                new TabbedContent(
                    new Tab("Configuration", "#", this.Step == 2) { ID = "step2_tab" },
                    this.Step2()
                )
            ),
            new JavascriptBlock("ConfigureSamlPingIdAuthenticationPage.Init();")
        );
    }

    /// <summary>
    /// Builds the instructions tab: up to two warnings come first, followed by the numbered setup
    /// steps and the Next/Close buttons.
    /// </summary>
    private List<ISimpleControl> Step1()
    {
        var controls = new List<ISimpleControl>();

        // Only adds a warning; the instructions and configuration stay usable without enterprise
        // features.
        if (!Privobex.Otter.Licensing.LicensingInformation.HasEnterpriseFeatures)
        {
            controls.Add(
                InfoBox.Warning(
                    "SAML & Single Sign-on is an Otter Enterprise feature, which means you can still be configure it, but it won't actually be used to authenticate users at log-in. "
                )
            );
        }

        var url = GetProGetBaseUrl() + "saml-acs-callback";

        // The relative fallback "/saml-acs-callback" also fails this check, so the SSL warning
        // appears whenever no request context exists.
        if (!url.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            controls.Add(InfoBox.Warning("PingID Single Sign-on requires Otter to be configured to use SSL connections."));
        }

        controls.AddRange(
            [
                new Div(
                    InfoBox.Info("Otter supports using PingID's SAML provider to log into Otter's UI."),
                    new P("To prepare PingID to work with Otter:"),
                        new Ol(
                            new Li("In the PingOne Console, navigate to the ", new I("Connections")," tab"),
                            new Li("Click on ", new I(@"""+ Application""" ), new Ol(
                                new Li("Choose ", new I(@"""Web App""")),
                                new Li("Choose Connection Type ", new I(@"""SAML""")),
                                new Li("Enter ", new I(@"""Otter""")," for the name"),
                                new Li(@"Add an ACS URL of """, new I(url), @"""" ),
                                new Li("Specify an ", new B("Entity ID"), ", this will be used in the Otter configuration")
                            )),
                            new Li("Verify the ", new I(new B("application is enabled")), ", they are disabled by default"),
                            new Li("Navigate to the ", new I("Configuration"), @" sub tab and copy the ", new B("IDP Metadata URL"), ", you will need this in the Otter configuration")
                        ),
                    new P(
                        "For more advanced configurations, see our ",
                        PrivobexDocsLink.PingIdSaml("PingID Single Sign-on"),
                        " documentation."
                    )
                ),
                new ActionButtonContainer(
                    new ButtonLink(ConfigureSamlPingIdAuthenticationPage.BuildUrl(2), "Next »") { ID = "btnStep1OfTheNext" },
                    new CloseModalButtonLink()
                )
                {
                    Classes = { "fixed" }
                }
            ]
        );

        return controls;
    }

    private List<ISimpleControl> Step2()
    {
        var controls = new List<ISimpleControl>();

        // Only the entity ID and metadata URL are marked Required; the three attribute boxes may
        // stay blank and fall back to defaults on Save.
        var txtIssuer = new AhTextInput { Required = true, Placeholder = "PingID's ENTITY ID" };
        var txtFederationMetadataUrl = new AhTextInput { Required = true, Placeholder = "IDP Metadata URL" };
        var txtDisplayNameAttr = new AhTextInput { Placeholder = "(Optional) Use the default value" };
        var txtEmailAttr = new AhTextInput { Placeholder = "(Optional) Use the default value" };
        var txtGroupAttr = new AhTextInput { Placeholder = "(Optional) Use the default value" };
        var chkMapGroups = new AhCheckboxInput("Map SAML groups to ProGet groups");

        // Stays hidden until the Save handler catches an exception.
        var ctlError = new InfoBox { BoxType = InfoBoxType.Error, Visible = false };

        // The handler does no writes before the metadata fetch, so a bad URL or unparsable
        // metadata stops it before any setting changes.
        var btnSave = new PostBackButtonLink(
            "Save",
            async () =>
            {
                try
                {
                    var metadata = await Privobex.Otter.WebApplication.Security.SAML.ParseXmlMetadataFromUrlAsync(txtFederationMetadataUrl.Value);
                    OtterConfig.Saml.SSOEndpoint = metadata.SsoEndpoint;
                    // Each public key from the metadata is stored as the Base64 text of its raw
                    // certificate bytes, one array entry per key.
                    OtterConfig.Saml.X509Certificates = metadata.PublicKeys.Select(k => Convert.ToBase64String(k.RawData)).ToArray();
                    OtterConfig.Saml.Issuer = txtIssuer.Value;
                    // A blank or whitespace-only entry stores the default, e.g. "   " becomes
                    // "Formatted"; the email and group attributes below work the same way.
                    OtterConfig.Saml.DisplayNameAttribute = string.IsNullOrWhiteSpace(txtDisplayNameAttr.Value)
                        ? "Formatted"
                        : txtDisplayNameAttr.Value;
                    OtterConfig.Saml.EmailAttribute = string.IsNullOrWhiteSpace(txtEmailAttr.Value) ? "Email Address" : txtEmailAttr.Value;
                    OtterConfig.Saml.GroupsAttribute = string.IsNullOrWhiteSpace(txtGroupAttr.Value) ? "Groups" : txtGroupAttr.Value;
                    OtterConfig.Saml.MapGroups = chkMapGroups.Checked;
                    // Saving also turns SAML sign-in on, so no separate enable step follows this
                    // form.
                    OtterConfig.Web.SAMLAuthenticationEnabled = true;

                    // The caches are cleared after every setting is written, so later reads see
                    // the new values; the modal is then closed.
                    WebSecurity.ClearCache();
                    OtterConfig.InvalidateCache();
                    this.CloseModalWindow(true);
                }
                catch (Exception ex)
                {
                    // The exception message is appended as a paragraph inside the error box, and
                    // the form stays open for correction.
                    ctlError.Visible = true;
                    ctlError.Controls.Add(new P("There was an error configuring SAML authentication: " + ex.Message));
                }
            }
        );

        controls.AddRange(
            [
                ctlError,
                new SlimFormField("Entity ID:", txtIssuer)
                {
                    HelpText = "The Entity ID you supplied when configuring your application/connection."
                },
                new SlimFormField("IDP Metadata URL:", txtFederationMetadataUrl)
                {
                    HelpText = new LiteralHtml("The IDP Metadata URL for your applicaiton.  This can be found on your <i>Configuration</i> sub-tab in your PingID application.  <br/><br/>It is typically:<br/>\"<code>https://auth.pingone.com/{environment-id}/saml20/metadata/{application-id}</code>\" <br/> where environment-id is found on the <i>Settings</i> tab and application-id is found on your <i>Connections</i> tab.")
                },
                new SlimFormField("Display name attribute:", txtDisplayNameAttr)
                {
                    HelpText = new LiteralHtml("The SAML attribute that represents the Otter display name." + "<br/><br/>" + @"Defaults to: ""Formatted""")
                },
                new SlimFormField("Email attribute:", txtEmailAttr)
                {
                    HelpText = new LiteralHtml("The SAML attribute that represents the user's email address." + "<br/><br/>" + @"Defaults to: ""Email Address""")
                },
                new SlimFormField("Group attribute:", new Div(txtGroupAttr), new Div(chkMapGroups))
                {
                    HelpText = new LiteralHtml("The SAML attribute that represents the user's groups." + "<br/><br/>" + @"Defaults to: ""Groups""")
                },
                new ActionButtonContainer(btnSave, new CloseModalButtonLink())
            ]
        );

        return controls;
    }

    /// <summary>
    /// Builds an absolute base URL ending in "/" from the current request, using the forwarded
    /// host, port and protocol headers along with the request's own URL parts.
    /// </summary>
    private string GetProGetBaseUrl()
    {
        string baseUrl;
        if (AhHttpContext.Current?.Request is { } request)
        {
            var url = request.Url;
            var forwardedHost = request.Headers["X-Forwarded-Host"];
            // When the parsed forwarded port is null, the request URL's port is used in the
            // UriBuilder below.
            var forwardedPort = AH.ParseInt(request.Headers["X-Forwarded-Port"]);
            var forwardedProto = request.Headers["X-Forwarded-Proto"];

            var hostname = AH.CoalesceString(forwardedHost, url.Host);
            var protocol = AH.CoalesceString(forwardedProto, url.Scheme);

            var builder = new UriBuilder(protocol, hostname, forwardedPort ?? url.Port);
            // Setting Port to -1 makes UriBuilder leave the port out, so a default such as 443 for
            // https does not appear as ":443" in the ACS URL.
            if (builder.Uri.IsDefaultPort)
                builder.Port = -1;

            baseUrl = builder.ToString();

            // Ensures exactly one trailing slash, so appending "saml-acs-callback" forms a proper
            // path segment.
            if (!baseUrl.EndsWith("/"))
                baseUrl += "/";
        }
        else
        {
            // With no current request, a relative root is returned and the displayed ACS URL
            // becomes relative.
            baseUrl = "/";
        }

        return baseUrl;
    }

    /// <summary>
    /// Loads this page's side-by-side script, which supplies the
    /// ConfigureSamlPingIdAuthenticationPage.Init call emitted in CreateChildControls.
    /// </summary>
    protected override void AddSideBySideResources() => this.IncludeClientResource(this.GetSideBySideJavascriptResource());
}
