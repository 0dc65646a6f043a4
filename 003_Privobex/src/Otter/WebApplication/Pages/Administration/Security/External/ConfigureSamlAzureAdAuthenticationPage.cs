/*
 * Renders a two-tab modal for setting up SAML single sign-on with Entra ID: the first tab gives
 * instructions and the second collects the settings. The instructions tab builds the reply (ACS)
 * URL from the current request, using X-Forwarded headers when present, so the admin can paste it
 * into Azure. On Save, the federation metadata is fetched from the given URL and parsed. Its SSO
 * endpoint and certificates, along with the issuer and attribute names, are written to
 * OtterConfig.Saml, SAML login is enabled, caches are cleared and the modal closes. Both tabs are
 * always built, and the Step argument only decides which tab is flagged on the server.
 */
using System.Security.Cryptography.X509Certificates;
using Privobex.Documentation;
using Privobex.Otter.Licensing;
using Privobex.Otter.Security;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.External;

[PageTitle("Configure Entra ID (Azure AD) Authentication")]
[ModalPage(Width = 720, Height = 600)]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
[CanonicalUrl("/administration/security/external/configure-saml-azure-ad")]
internal sealed class ConfigureSamlAzureAdAuthenticationPage : OtterSimplePage
{
    /// <summary>
    /// When the argument is absent Step stays 0, so both tabs receive false for their flag; only 1
    /// or 2 match a tab.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public int Step { get; set; }

    /// <summary>
    /// Step 1's Next button uses BuildUrl(2), so the same page reloads with the Configuration tab
    /// flagged.
    /// </summary>
    public static string BuildUrl(int step = 1) => HttpArgumentProvider.BuildUrl<ConfigureSamlAzureAdAuthenticationPage>(Arg(nameof(Step), step));

    protected override void CreateChildControls()
    {
        // Both tabs' controls are created on every request; the IDs step1_tab and step2_tab are
        // fixed, and the client-side Init call runs after the markup is in place.
        AhControls.Add(
            this.MainContent,
            new TabbedContainer(
                new TabbedContent(new Tab("Instructions", "#", this.Step == 1) { ID = "step1_tab" }, this.Step1()),
                new TabbedContent(new Tab("Configuration", "#", this.Step == 2) { ID = "step2_tab" }, this.Step2())
            ),
            new JavascriptBlock("ConfigureSamlAzureAdAuthenticationPage.Init();")
        );
    }

    private List<ISimpleControl> Step1()
    {
        var post = new List<ISimpleControl>();
        // This warning is added before the instructions so it shows at the top; saving still works
        // without the licence.
        if (!LicensingInformation.HasEnterpriseFeatures)
        {
            post.Add(InfoBox.Warning("SAML & Single Sign-on is an Otter Enterprise feature, which means you can still be configure it, but it won't actually be used to authenticate users at log-in. "));
        }

        var acsCallback = this.GetProGetBaseUrl() + "saml-acs-callback";
        
        // The case-insensitive check only adds a warning; it does not stop the admin from
        // continuing.
        if (!acsCallback.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            post.Add(InfoBox.Warning("Entra ID (Azure AD) Single Sign-on requires Otter to be configured to use SSL connections."));
        }

        // The instructions are appended after any warnings, and acsCallback appears in the "Add
        // reply URL" step.
        AhControls.Add(post,
            new Div(
                InfoBox.Info("Otter supports using Entra ID's (Azure AD) Single Sign-On provider via Azure's Enterprise Applications for use with logging into Otter's UI."),
                new P("To prepare Azure to work with Otter:"),
                new Ol(
                    new Li([
                        $"Navigate to ",
                        new B("Enterprise Applications"),
                        $" and click ",
                        new I("\"New application\"")
                    ]),
                    new Li([
                        $"Click ",
                        new I("\"Create your own application\""),
                        new Ol(new Li($"Enter a name (e.g. Otter SAML)"), new Li([$"Select ", new I("\"Integrate any other application you don't find in the gallery (Non-gallery)\"")]))
                    ]),
                    new Li([
                        "On the overview page, make note of the ",
                        new B("\"Application ID\""),
                        ", you will need this in the next step."
                    ]),
                    new Li([
                        "Click ",
                        new I("\"Users and groups\""),
                        " on the left and add your users to this application in Azure"
                    ]),
                    new Li([
                        "Click ",
                        new I("\"Single sign-on\""),
                        " on the left",
                        new Ol(
                            new Li([
                                "Select ",
                                new I("\"SAML\"")
                            ]),
                            new Li([
                                "Click ",
                                new I("\"Edit\""),
                                " in the \"Basic SAML Configuration\" block",
                                new Ol(
                                    new Li([
                                        "Click ",
                                        new I("\"Add Identifier\""),
                                        " and enter an identifier (e.g otter-saml)"
                                    ]),
                                    new Li([
                                        "Click ",
                                        new I("\"Add reply URL\""),
                                        " and enter \"",
                                        new I(acsCallback),
                                        "\""
                                    ]),
                                    new Li([
                                        "Click ",
                                        new I("\"Save\"")
                                    ])
                                )
                            ]),
                            new Li([
                                "In the \"SAML Signing Certificate\" block, copy the ",
                                new B("\"App Federation Metadata URL\""),
                                ", this will be used in the next step"
                            ])
                        )
                    ])
                ),

                new P(["For more advanced configurations, see our ", PrivobexDocsLink.AzureAdSaml("Azure AD Single Sign-on"), " documentation."])
            ),
            new ActionButtonContainer(
                new ButtonLink(BuildUrl(2), "Next »") { ID = "btnStep1OfTheNext" },
                new CloseModalButtonLink()
            ) { Classes = { "fixed" } }
        );

        return post;
    }

    private List<ISimpleControl> Step2()
    {
        var post = new List<ISimpleControl>();

        // Only the issuer and metadata URL are marked required; the three attribute inputs may be
        // left blank and fall back to defaults on save.
        var txtIssuer = new AhTextInput { Required = true, Placeholder = "Your Enterprise Application ID" };
        var txtFederationMetadataUrl = new AhTextInput { Required = true, Placeholder = "SAML Metadata URL" };
        var txtDisplayNameAttr = new AhTextInput { Placeholder = "(Optional) Use the default value" };
        var txtEmailAttr = new AhTextInput { Placeholder = "(Optional) Use the default value" };
        var txtGroupAttr = new AhTextInput { Placeholder = "(Optional) Use the default value" };
        var chkMapGroups = new AhCheckboxInput("Map SAML groups to ProGet groups");
        // Hidden by default; it is made visible only by the Save handler's catch block.
        var ctlError = new InfoBox { BoxType = InfoBoxType.Error, Visible = false };

        var btnSave = new PostBackButtonLink(
            "Save",
            async () =>
            {
                try
                {
                    // The metadata is fetched and parsed before any setting is assigned, so a
                    // failed download or parse leaves every setting untouched.
                    var metadata = await SAML.ParseXmlMetadataFromUrlAsync(txtFederationMetadataUrl.Value);

                    OtterConfig.Saml.SSOEndpoint = metadata.SsoEndpoint;
                    // Each public key's raw certificate bytes are stored as one base64 string, so
                    // a metadata document with two signing certificates yields a two-element
                    // array.
                    OtterConfig.Saml.X509Certificates = metadata.PublicKeys.Select(k => Convert.ToBase64String(k.RawData)).ToArray();
                    OtterConfig.Saml.Issuer = txtIssuer.Value;
                    // Empty or whitespace-only input falls back to the standard claim URI; the
                    // email and group attributes below follow the same rule.
                    OtterConfig.Saml.DisplayNameAttribute = string.IsNullOrWhiteSpace(txtDisplayNameAttr.Value) ? "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname" : txtDisplayNameAttr.Value;
                    OtterConfig.Saml.EmailAttribute = string.IsNullOrWhiteSpace(txtEmailAttr.Value) ? "http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress" : txtEmailAttr.Value;
                    OtterConfig.Saml.GroupsAttribute = string.IsNullOrWhiteSpace(txtGroupAttr.Value) ? "http://schemas.microsoft.com/ws/2008/06/identity/claims/groups" : txtGroupAttr.Value;
                    OtterConfig.Saml.MapGroups = chkMapGroups.Checked;

                    // SAML login is switched on only after all SAML values have been assigned.
                    OtterConfig.Web.SAMLAuthenticationEnabled = true;

                    // Both caches are cleared after the writes so that later requests read the new
                    // settings; the modal is closed with true only on this success path.
                    WebSecurity.ClearCache();
                    OtterConfig.InvalidateCache();
                    this.CloseModalWindow(true);
                }
                catch (Exception ex)
                {
                    ctlError.Visible = true;
                    // The exception message is shown as-is inside the error box, and the modal
                    // stays open.
                    ctlError.Controls.Add(new P("There was an error configuring SAML authentication: " + ex.Message));
                }
            }
        );

        // The error box comes first so any failure message appears above the form fields.
        AhControls.Add(post,
            ctlError,
            new SlimFormField("Application ID:", txtIssuer) { HelpText = "The Application ID is the SAML Issuer supplied by Entra ID (Azure AD).  This can be found on the Enterprise Application overview page." },
            new SlimFormField("App Federation Metadata URL:", txtFederationMetadataUrl) { HelpText = "The Single Sign-on App Federation Metadata URL specified by the Enterprise Application. This is commonly found on the Single Sign-On page in the SAML Signing Certificate block." },
            new SlimFormField("Display name attribute:", txtDisplayNameAttr) { HelpText = new("The SAML attribute that represents the Otter display name.<br/><br/>Defaults to: \"http://schemas.xmlsoap.org/ws/2005/05/identity/claims/givenname\"", false) },
            new SlimFormField("Email attribute:", txtEmailAttr) { HelpText = new("The SAML attribute that represents the user's email address.<br/><br/>Defaults to: \"http://schemas.xmlsoap.org/ws/2005/05/identity/claims/emailaddress\"", false) },
            new SlimFormField("Group attribute:", [new Div(txtGroupAttr), new Div(chkMapGroups)]) { HelpText = new("The SAML attribute that represents the user's groups.<br/><br/>Defaults to: \"http://schemas.microsoft.com/ws/2008/06/identity/claims/groups\"", false) },
            new ActionButtonContainer(
                btnSave,
                new CloseModalButtonLink()
            )
        );

        return post;
    }

    /// <summary>
    /// Returns an absolute base URL ending in "/" as seen by the browser, or "/" when there is no
    /// current request.
    /// </summary>
    private string GetProGetBaseUrl()
    {
        string baseUrl = null;
        if (string.IsNullOrEmpty(baseUrl))
        {
            var request = Privobex.Web.AhHttpContext.Current?.Request;
            if (request is not null)
            {
                var url = request.Url;
                // The forwarded headers take precedence over the request's own values, so behind a
                // reverse proxy the URL reflects the public host, scheme and port.
                var proxyHost = request.Headers["X-Forwarded-Host"];
                // A null result falls back to the port of the request URL.
                var proxyPort = AH.ParseInt(request.Headers["X-Forwarded-Port"]);
                var proxyProto = request.Headers["X-Forwarded-Proto"];

                // The header value is used when present; otherwise the value comes from the
                // request URL.
                var host = AH.CoalesceString(proxyHost, url.Host);
                var scheme = AH.CoalesceString(proxyProto, url.Scheme);
                var port = proxyPort ?? url.Port;

                var uriBuilder = new UriBuilder(scheme, host, port);
                if (uriBuilder.Uri.IsDefaultPort)
                    uriBuilder.Port = -1;

                baseUrl = uriBuilder.ToString();
                // The trailing slash is guaranteed so that appending a relative path like
                // "saml-acs-callback" forms a single path.
                if (!baseUrl.EndsWith("/"))
                    baseUrl += "/";
            }
            else
            {
                // With no request context the callback becomes "/saml-acs-callback", which fails
                // the https check and triggers the SSL warning.
                baseUrl = "/";
            }
        }
        else
        {
            baseUrl = baseUrl.TrimEnd('/') + "/";
        }

        return baseUrl;
    }

    protected override void AddSideBySideResources()
    {
        // Loads the page script that the Init call emitted in CreateChildControls relies on.
        this.IncludeClientResource(new JavascriptResource("/pages/administration/security/external/configuresamlazureadauthenticationpage.cs.js"));
    }
}
