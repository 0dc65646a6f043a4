/*
 * Builds a modal admin form for the web server's HTTP and HTTPS bindings and, on confirm,
 * redirects to a confirmation page with the chosen values passed as URL arguments. Current
 * bindings are read from shared config to pre-fill the inputs. Whichever protocol the request
 * arrived on is shown read-only, while the other is editable. Hideable wrappers show or hide
 * fields based on the binding-type dropdown and the enable checkboxes. Nothing is saved here; the
 * postback handler only works out the values and hands them on.
 */
using System.Linq;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Option = Privobex.Web.Controls.SimpleHtml.Option;

namespace Privobex.Otter.WebApplication.Pages.Administration.WebServer
{
    [ModalPage]
    [CanonicalUrl("/administration/web-server/edit-bindings")]
    [PageTitle("Edit HTTP/HTTPS Bindings")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal sealed class EditHttpBindingsPage : OtterSimplePage
    {
        /// <summary>
        /// Builds the page's own URL from its type, with no arguments.
        /// </summary>
        public static string BuildUrl()
        {
            return HttpArgumentProvider.BuildUrl<EditHttpBindingsPage>();
        }

        protected override void CreateChildControls()
        {
            // These are exact comparisons, so a scheme matching neither string leaves both flags
            // false and both sections editable.
            var connectedViaHttp = this.Context.Request.Url.Scheme == "http";
            var connectedViaHttps = this.Context.Request.Url.Scheme == "https";

            // Only the first non-HTTPS and the first HTTPS binding are used and any others are
            // ignored; a null result leaves the matching Enabled box unchecked.
            var httpBinding = SharedConfig.WebServerUrls23.FirstOrDefault(b => !b.IsHttps);
            var httpsBinding = SharedConfig.WebServerUrls23.FirstOrDefault(b => b.IsHttps);

            // Hostname mode is chosen if either existing binding has a host other than "*", e.g.
            // HTTP "*" and HTTPS "otter.local" gives hostname mode; a null binding never matches
            // the pattern.
            var useHostnames = httpBinding is { HostName: not "*" }
                               || httpsBinding is { HostName: not "*" };

            // The selected flag on each option and SelectedValue come from the same flag, so both
            // agree on the initial choice.
            var ddlBindingType = new Select(
                new Option("Bind to Port (Preferred)", "port", !useHostnames),
                new Option("Bind to Host Name & Port", "hostname", useHostnames)
            )
            {
                SelectedValue = useHostnames ? "hostname" : "port"
            };

            var chkEnableHttp = new AhCheckboxInput("Enabled")
            {
                Checked = httpBinding != null
            };

            // Because ServerValidateIfNullOrEmpty is set, blank input still reaches the validator.
            // It fails only when connected via HTTPS (the case where this field is editable), HTTP
            // is enabled, hostname mode is chosen and the value is blank.
            var txtHttpHostName = new AhTextInput()
            {
                Placeholder = "e.g. Otter.mycorp.local",
                Value = httpBinding?.HostName,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val => !(connectedViaHttps && chkEnableHttp.Checked && ddlBindingType.SelectedValue == "hostname" && string.IsNullOrWhiteSpace(val)) ? true : new ValidationResults(false, "Hostname required")
            };

            // Value is null when there is no binding; at confirm time an unparsable or missing
            // value becomes 8624.
            var txtHttpPort = new AhTextInput()
            {
                Type = Privobex.Web.Controls.ValidationType.Integer,
                Placeholder = "8624",
                Value = httpBinding?.Port.ToString(),
            };


            var chkEnableHttps = new AhCheckboxInput("Enabled")
            {
                Checked = httpsBinding != null
            };

            // Mirror of the HTTP hostname check: it is enforced only when connected via HTTP, the
            // case where the HTTPS fields are editable.
            var txtHttpsHostName = new AhTextInput()
            {
                Placeholder = "e.g. Otter.mycorp.local",
                Value = httpsBinding?.HostName,
                ServerValidateIfNullOrEmpty = true,
                ServerValidate = val => !(connectedViaHttp && chkEnableHttps.Checked && ddlBindingType.SelectedValue == "hostname" && string.IsNullOrWhiteSpace(val)) ? true : new ValidationResults(false, "Hostname required")
            };

            var txtHttpsPort = new AhTextInput()
            {
                Type = Privobex.Web.Controls.ValidationType.Integer,
                Placeholder = "8625",
                Value = httpsBinding?.Port.ToString(),
            };

            // Starts from the stored redirection setting, not from any binding.
            var chkUseHttpsRedirection = new AhCheckboxInput("Redirect HTTP port to HTTPS port")
            {
                Checked = OtterConfig.Web.UseHttpsRedirection,
            };

            var container = new Div(
                new SlimFormField(
                    "URL Binding Type:", ddlBindingType
                )
            );

            // Read-only summary for the protocol in use. The hostname shown is the current value
            // in hostname mode, and the port falls back to the placeholder text when the stored
            // value is empty.
            if (connectedViaHttp)
            {
                container.Controls.Add(
                    new SlimFormField("HTTP Binding:", new I("Enabled (access via HTTPS to edit HTTP settings)")),
                    new SlimFormField("HTTP Hostname:", ddlBindingType.SelectedValue == "hostname" ? (object)txtHttpHostName.Value : new I("* (all host names)")),
                    new SlimFormField("HTTP Port:", AH.CoalesceString(txtHttpPort.Value, txtHttpPort.Placeholder))
                );
            }
            else
            {
                container.Controls.Add(
                    new SlimFormField("HTTP Binding:", chkEnableHttp),
                    new Hideable(
                        new Div(
                            new SlimFormField(
                                "HTTP Hostname:",
                                new Hideable(txtHttpHostName)
                                {
                                    Hideable.ShowIf(ddlBindingType, "hostname")
                                },
                                new Hideable(new I("* (all host names)"))
                                {
                                    Hideable.HideIf(ddlBindingType, "hostname")
                                }
                            ),
                            new SlimFormField("HTTP Port:", txtHttpPort)
                        )
                    )
                    {
                        // The hostname and port block shows only while the HTTP checkbox is
                        // ticked; within it, either the textbox or the "all host names" note
                        // shows, depending on the dropdown.
                        Hideable.ShowIfChecked(chkEnableHttp)
                    }
                );
            }

            // The read-only HTTPS summary still shows the live redirection checkbox, so
            // redirection stays editable over HTTPS.
            if (connectedViaHttps)
            {
                container.Controls.Add(
                    new SlimFormField("HTTPS Binding:", new I("Enabled (access via HTTP to edit HTTPS settings)")),
                    new SlimFormField("HTTPS Hostname:", ddlBindingType.SelectedValue == "hostname" ? (object)txtHttpsHostName.Value : new I("* (all host names)")),
                    new SlimFormField("HTTPS Port:", AH.CoalesceString(txtHttpsPort.Value, txtHttpsPort.Placeholder)),
                    new SlimFormField("HTTPS Redirection:", chkUseHttpsRedirection)
                );
            }
            else
            {
                var detailsPart = new Div();
                // The HTTPS fields are offered only once a certificate exists. Otherwise a warning
                // links to the certificate page, while the enable checkbox is still rendered.
                if (SharedConfig.WebServerCertificate != null)
                {
                    detailsPart.Controls.Add(
                        new SlimFormField(
                            "HTTPS Hostname:",
                            new Hideable(txtHttpsHostName)
                            {
                                Hideable.ShowIf(ddlBindingType, "hostname")
                            },
                            new Hideable(new I("* (all host names)"))
                            {
                                Hideable.HideIf(ddlBindingType, "hostname")
                            }
                        ),
                        new SlimFormField("HTTPS Port:", txtHttpsPort),
                        new SlimFormField("HTTPS Redirection:", chkUseHttpsRedirection)
                    );
                }
                else
                {
                    detailsPart.Controls.Add(
                        InfoBox.Warning("Before configuring a HTTPS binding, you'll need to ", new A(ChangeCertificatePage.BuildUrl(), "configure a certificate"), ".")
                    );
                }

                container.Controls.Add(
                    new SlimFormField("HTTPS Binding:", chkEnableHttps),
                    new Hideable(detailsPart)
                    {
                        Hideable.ShowIfChecked(chkEnableHttps)
                    }
                );
            }

            // The certificate button is always present, whatever the connection scheme.
            this.MainContent.Add(
                container,
                new ActionButtonContainer(
                    new LeftAlignedButtonContainer(
                        new ButtonLink(ChangeCertificatePage.BuildUrl(), "Configure Certificate")
                        {
                            Hollow = true,
                            Color = ButtonColor.Teal
                        }
                    ),
                    new PostBackButtonLink(
                        "Confirm Changes »",
                        () =>
                        {
                            // The protocol in use has no rendered checkbox, so it counts as
                            // enabled when it already had a binding. For example, connected via
                            // HTTP with an existing HTTP binding gives withHttp true whatever
                            // chkEnableHttp holds.
                            var withHttp = (httpBinding != null && connectedViaHttp) || chkEnableHttp.Checked;
                            var withHttps = (httpsBinding != null && connectedViaHttps) || chkEnableHttps.Checked;

                            // For each protocol, values are null when it is disabled. The hostname
                            // is "*" in port mode, otherwise the textbox value, or "*" when that
                            // is null. The port is the parsed integer or the default 8624/8625.
                            // Redirection is passed only when HTTPS is enabled.
                            this.Context.Response.Redirect(
                                ConfirmHttpBindingsPage.BuildUrl(
                                    httpEnabled: withHttp,
                                    httpsEnabled: withHttps,
                                    httpHostname: !withHttp ? null : ddlBindingType.SelectedValue == "port" ? "*" : txtHttpHostName.Value ?? "*",
                                    httpPort: !withHttp ? null : AH.ParseInt(txtHttpPort.Value) ?? 8624,
                                    httpsHostname: !withHttps ? null : ddlBindingType.SelectedValue == "port" ? "*" : txtHttpsHostName.Value ?? "*",
                                    httpsPort: !withHttps ? null : AH.ParseInt(txtHttpsPort.Value) ?? 8625,
                                    httpsRedirection: !withHttps ? null : chkUseHttpsRedirection.Checked
                                )
                            );
                        }
                    ),
                    new CloseModalButtonLink("cancel")
                )
            );

        }
    }
}
