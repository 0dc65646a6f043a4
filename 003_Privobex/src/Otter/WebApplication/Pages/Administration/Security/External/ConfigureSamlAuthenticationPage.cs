/*
 * Builds a modal admin form for SAML single sign-on settings. Fields are prefilled from
 * OtterConfig.Saml unless StartOver is set; in that case they start empty and the stored
 * certificates and endpoint are hidden. Save parses any pasted metadata to set the SSO endpoint
 * and certificates, copies the other fields, enables SAML, clears the security and config caches
 * and closes the modal. Any failure during Save is shown in the error box instead. Disable turns
 * SAML off with the same cache clearing, and GetCertificateInfo reports on each stored certificate
 * for display.
 */
using System.Security.Cryptography.X509Certificates;
using Privobex.Otter.Licensing;
using Privobex.Otter.Web.Security;
using Privobex.Otter.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.Pages.Administration.Security.External;

[PageTitle("Configure SAML Authentication")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
[CanonicalUrl("/administration/security/external/configure-saml-authentication")]
[ModalPage(Width = 720, Height = 600)]
internal sealed class ConfigureSamlAuthenticationPage : OtterSimplePage
{
    /// <summary>
    /// When true, every input ignores the stored configuration and the form behaves as a fresh
    /// setup.
    /// </summary>
    [QueryStringArgument(IsOptional = true)]
    public bool StartOver { get; set; }

    /// <summary>
    /// For example, BuildUrl(true) yields the canonical URL with the StartOver argument set to
    /// true, while the default produces it with false.
    /// </summary>
    public static string BuildUrl(bool startOver = false) => HttpArgumentProvider.BuildUrl<ConfigureSamlAuthenticationPage>(Arg(nameof(StartOver), startOver));

    protected override void CreateChildControls()
    {
        // This is only a warning; saving still writes the configuration when enterprise features
        // are absent.
        if (!LicensingInformation.HasEnterpriseFeatures)
        {
            this.MainContent.Add(
                InfoBox.Warning("SAML & Single Sign-on is an Otter Enterprise feature, which means you can still be configure it, but it won't actually be used to authenticate users at log-in. ")
            );
        }

        var txtIssuer = new AhTextInput()
        {
            Required = true,
            Value = this.StartOver ? string.Empty : OtterConfig.Saml.Issuer,
            Placeholder = "string from your SAML provider"
        };

        var txtDisplayNameAttr = new AhTextInput()
        {
            Placeholder = "DisplayName",
            Value = this.StartOver ? string.Empty : OtterConfig.Saml.DisplayNameAttribute
        };

        var txtEmailAttr = new AhTextInput()
        {
            Placeholder = "Email",
            Value = this.StartOver ? string.Empty : OtterConfig.Saml.EmailAttribute
        };

        var txtGroupAttr = new AhTextInput()
        {
            Placeholder = "Groups",
            Value = this.StartOver ? string.Empty : OtterConfig.Saml.GroupsAttribute
        };

        var chkMapGroups = new AhCheckboxInput("Map SAML groups to ProGet groups")
        {
            Checked = !this.StartOver && OtterConfig.Saml.MapGroups
        };

        // Metadata is required only when starting over or when no endpoint is stored. The endpoint
        // and certificates are set only from metadata, so with an endpoint already saved the box
        // may be left blank to keep them.
        var txtMetadata = new AhTextArea()
        {
            Required = this.StartOver || string.IsNullOrWhiteSpace(OtterConfig.Saml.SSOEndpoint),
            Rows = 8,
            Placeholder = "XML content from your SAML provider"
        };

        var ctlError = new InfoBox
        {
            BoxType = InfoBoxType.Error,
            Visible = false
        };

        var divCerts = new Div();
        // The lifted comparison is false when the array is null as well as when it is empty, so
        // both cases show the "no existing certificates" note.
        if (!this.StartOver && OtterConfig.Saml.X509Certificates?.Length > 0)
        {
            // Each stored certificate becomes one list item: an Error or OK badge, chosen from the
            // tuple's first value, then the thumbprint or error text.
            divCerts.Controls.Add(
                new Ul(
                    from c in OtterConfig.Saml.X509Certificates
                    select new { c, info = this.GetCertificateInfo(c) } into a
                    select new Li(a.info.Item1 ? new InfoBlock("Error")
                    {
                        BlockType = InfoBlockType.Error
                    } : new InfoBlock("OK")
                    {
                        BlockType = InfoBlockType.Success
                    }, " - ", a.info.Item2)
                )
            );
        }
        else
        {
            divCerts.Controls.Add(new I("no existing certificates"));
        }

        var lbSave = new PostBackButtonLink(
            "Save",
            () =>
            {
                try
                {
                    // Blank metadata leaves the stored endpoint and certificates untouched unless
                    // the form was opened with StartOver.
                    if (!string.IsNullOrEmpty(txtMetadata.Value))
                    {
                        var saml = SAML.ParseXmlMetadata(txtMetadata.Value);
                        OtterConfig.Saml.SSOEndpoint = saml.SsoEndpoint;
                        // Certificates are stored as base64 of their raw data, the same form
                        // GetCertificateInfo decodes for the list.
                        OtterConfig.Saml.X509Certificates = saml.PublicKeys.Select(k => Convert.ToBase64String(k.RawData)).ToArray();
                    }
                    else if (this.StartOver)
                    {
                        // Starting over without new metadata drops the previous endpoint and
                        // certificates rather than keeping them.
                        OtterConfig.Saml.SSOEndpoint = null;
                        OtterConfig.Saml.X509Certificates = null;
                    }
                    // These fields are overwritten on every save, so a blank input stores its
                    // blank value.
                    OtterConfig.Saml.Issuer = txtIssuer.Value;
                    OtterConfig.Saml.DisplayNameAttribute = txtDisplayNameAttr.Value;
                    OtterConfig.Saml.EmailAttribute = txtEmailAttr.Value;
                    OtterConfig.Saml.GroupsAttribute = txtGroupAttr.Value;
                    OtterConfig.Saml.MapGroups = chkMapGroups.Checked;
                    OtterConfig.Web.SAMLAuthenticationEnabled = true;
                    // The caches are cleared only after all settings are written, so the new
                    // values are what gets reloaded.
                    WebSecurity.ClearCache();
                    OtterConfig.InvalidateCache();

                    this.CloseModalWindow();
                }
                catch (Exception ex)
                {
                    // The modal stays open and the exception message is appended, letting the user
                    // correct the input and save again.
                    ctlError.Visible = true;
                    ctlError.Controls.Add(new P("There was an error configuring SAML authentication: " + ex.Message));
                }
            }
        );

        var lbDisable = new PostBackButtonLink(
            "Disable",
            () =>
            {
                OtterConfig.Web.SAMLAuthenticationEnabled = false;
                WebSecurity.ClearCache();
                OtterConfig.InvalidateCache();

                this.CloseModalWindow();
            }
        )
        {
            // Disable appears only when SAML is currently enabled and the page was not opened to
            // start over.
            Visible = !this.StartOver && OtterConfig.Web.SAMLAuthenticationEnabled,
            Color = ButtonColor.Gray
        };

        AhControls.Add(
            this.MainContent,
            ctlError,
            new SlimFormField("SAML issuer:", txtIssuer)
            {
                HelpText = "The SAML Issuer is an entity name or ID supplied by the identity provider. In practice, this is commonly referred to as the \"application\", and depending on the provider, may be a name or a GUID."
            },
            new SlimFormField("SAML metadata:", txtMetadata)
            {
                HelpText = "The SAML metadata file obtained from your identity provider."
            },
            new SlimFormField("Display name attribute:", txtDisplayNameAttr)
            {
                HelpText = "The SAML attribute that represents the Otter display name."
            },
            new SlimFormField("Email attribute:", txtEmailAttr)
            {
                HelpText = "The SAML attribute that represents the user's email address."
            },
            new SlimFormField("Groups attribute:", new Div(txtGroupAttr), new Div(chkMapGroups))
            {
                HelpText = "The SAML attribute that represents the user's groups."
            },
            new SlimFormField("Existing certificates:", divCerts)
            {
                Visible = !this.StartOver
            },
            new SlimFormField("SSO Endpoint:", OtterConfig.Saml.SSOEndpoint)
            {
                Visible = !this.StartOver
            },
            new ActionButtonContainer(
                new LeftAlignedButtonContainer(lbDisable),
                lbSave,
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Returns (isError, text): true with a message when the certificate is empty or cannot be
    /// read, otherwise false with the certificate's thumbprint.
    /// </summary>
    private (bool, string) GetCertificateInfo(string c)
    {
        // Null or empty data is reported as an error without attempting to decode it.
        if (string.IsNullOrEmpty(c))
            return (true, "Certificate data is empty");

        try
        {
            // Invalid base64 makes FromBase64String throw, and unreadable certificate bytes make
            // the loader throw; the catch below reports both as parse errors.
            var cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(c));
            return (false, cert.Thumbprint);
        }
        catch(Exception ex)
        {
            return (true, "Error parsing certificate: " + ex.Message);
        }
    }
}
