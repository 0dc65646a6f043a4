/*
 * Lets an administrator choose no proxy, the operating system's proxy or a manually entered one,
 * test that choice with a live request, and save it into OtterConfig.Proxy. The form controls are
 * filled from the current OtterConfig.Proxy values. The Test button builds a temporary IWebProxy
 * from the unsaved form values and reports the outcome in an info block. The Save button writes
 * the values back, replaces HttpClient.DefaultProxy and redirects to this page. Saving also stamps
 * a static time field that makes a warning box show for the next 60 seconds, and a client script
 * hides the manual fields unless the third option is selected.
 */
using System.Net;
using System.Net.Http.Headers;
using Privobex.Extensions;
using Privobex.Licensing;
using Privobex.Otter.Data;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

#nullable enable

namespace Privobex.Otter.WebApplication.Pages.Administration;

/// <summary>
/// Proxy Configuration page.
/// </summary>
[PageTitle(PageTitle)]
[ModalPage(MinimumWidth = 600, MinimumHeight = 500)]
[CanonicalUrl("/administration/proxy-configuration")]
[SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
[LicenseNotRequired]
internal sealed class ProxyConfigurationPage : OtterSimplePage
{
    public const string PageTitle = "Proxy Configuration";

    public static string BuildUrl() => HttpArgumentProvider.BuildUrl<ProxyConfigurationPage>();

    /// <summary>
    /// Static, so a save made by one request is seen by every later request in the process; it
    /// stays null until the first save.
    /// </summary>
    private static DateTime? _ProxySettingsChanged;

    /// <summary>
    /// Gets whether or not the proxy settings has recently changed.
    /// </summary>
    public static bool ProxySettingsChanged
    {
        get
        {
            if (_ProxySettingsChanged == null)
                return false;

            // A save at time t keeps this true up to and including t plus 60 seconds, the window
            // the warning box promises.
            return _ProxySettingsChanged.Value.AddSeconds(60) >= DateTime.Now;
        }
        // Assigning false clears the stamp, and assigning true records the current time.
        private set => _ProxySettingsChanged = value ? DateTime.Now : null;
    }

    private static string SystemName
    {
        get
        {
            // Only changes the label of the second dropdown option.
            if (!OperatingSystem.IsWindows())
                return "system";
            else
                return "Windows";
        }
    }

    protected override void CreateChildControls()
    {
        // The values "0", "1" and "2" drive the switch in the Test button, the branches in the
        // Save button and, by position, the selectedIndex test in the client script, so the option
        // order matters. The preselected option follows Enabled and then UseDefault.
        var ddlProxyUse = new Select(
            new Option("No Proxy", "0", !OtterConfig.Proxy.Enabled),
            new Option($"Use {SystemName} proxy settings", "1", OtterConfig.Proxy.Enabled && OtterConfig.Proxy.UseDefault),
            new Option("Manual configuration", "2", OtterConfig.Proxy.Enabled && !OtterConfig.Proxy.UseDefault)
        )
        {
            ID = "ddlProxyUse"
        };

        // Manual configuration builds the proxy address from the host, so it cannot be blank.
        var txtHost = new AhTextInput()
        {
            Value = OtterConfig.Proxy.Host,
            ServerValidateIfNullOrEmpty = true,
            ServerValidate = v => new ValidationResults(ddlProxyUse.SelectedValue != "2" || !string.IsNullOrWhiteSpace(v), "A proxy host is required for manual configuration.")
        };

        var txtPort = new AhTextInput()
        {
            Type = ValidationType.Integer,
            Value = OtterConfig.Proxy.Port.ToString()
        };

        var txtUserName = new AhTextInput()
        {
            Value = OtterConfig.Proxy.UserName
        };

        // The stored password is loaded as a secure string and read back on save through
        // AH.Unprotect.
        var txtPassword = new AhPasswordInput()
        {
            Password = AH.CreateSecureString(OtterConfig.Proxy.Password)
        };

        var txtExcludeURLs = new AhTextArea()
        {
            Rows = 4,
            Value = string.Join(Environment.NewLine, OtterConfig.Proxy.BypassUrls ?? [])
        };

        var chkBypassLocal = new AhCheckboxInput()
        {
            LabelText = "Bypass local addresses",
            Checked = OtterConfig.Proxy.BypassOnLocal
        };

        var txtTestUrl = new AhTextInput()
        {
            Placeholder = "http://www.proxy-test.example"
        };

        // Stays hidden until a test has produced a message.
        var ctlConnectionMessage = new InfoBlock
        {
            Visible = false,
            Solid = false
        };

        // Uses the form's current, unsaved values and changes no configuration.
        var btnTest = new PostBackButtonLink
        {
            InnerText = "Test",
            ClickAsync = async () =>
            {
                try
                {
#pragma warning disable SYSLIB0014 // Type or member is obsolete
                    // "0" gives no proxy, "1" gives the system default proxy, and any other value
                    // builds a manual proxy whose port falls back to 80 when AH.ParseInt yields
                    // null. Blank lines in the exclusion box are dropped from the bypass list.
                    IWebProxy? proxy = ddlProxyUse.SelectedValue switch
                    {
                        "0" => null,
                        "1" => WebRequest.DefaultWebProxy,
                        _ => new WebProxy
                        {
                            BypassProxyOnLocal = chkBypassLocal.Checked,
                            BypassList = string.IsNullOrEmpty(txtExcludeURLs.Value) ? [] : txtExcludeURLs.Value.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries),
                            Address = new UriBuilder("http", txtHost.Value, AH.ParseInt(txtPort.Value) ?? 80).Uri,
                            Credentials = new NetworkCredential(txtUserName.Value, txtPassword.Password)
                        }
                    };
#pragma warning restore SYSLIB0014 // Type or member is obsolete

                    // With no proxy, UseProxy is false, so the request goes straight out instead
                    // of through any default proxy.
                    using var handler = new HttpClientHandler
                    {
                        Proxy = proxy,
                        UseProxy = proxy is not null
                    };

                    using var client = new HttpClient(handler, true);
                    client.DefaultRequestHeaders.UserAgent.Clear();
                    // The User-Agent identifies the application name and version, followed by the
                    // operating system version in parentheses.
                    client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue(PrivobexLib.ApplicationName, PrivobexLib.ApplicationVersion.ToString()));
                    client.DefaultRequestHeaders.UserAgent.Add(new ProductInfoHeaderValue($"({Environment.OSVersion})"));

                    // The placeholder text doubles as the fallback target given to
                    // AH.CoalesceString.
                    var uri = AH.CoalesceString(txtTestUrl.Value, txtTestUrl.Placeholder);

                    using var response = await client.GetAsync(uri);

                    ctlConnectionMessage.Visible = true;
                    // Any non-success status counts as a failure and is shown with its code and
                    // reason phrase.
                    if (response.IsSuccessStatusCode)
                    {
                        ctlConnectionMessage.Controls.AddLiteral("Success!");
                        ctlConnectionMessage.BlockType = InfoBlockType.Success;
                    }
                    else
                    {
                        ctlConnectionMessage.Controls.AddLiteral($"Test failed: {response.StatusCode} {response.ReasonPhrase}");
                        ctlConnectionMessage.BlockType = InfoBlockType.Error;
                    }
                }
                catch (Exception ex)
                {
                    ctlConnectionMessage.Controls.AddLiteral("Test failed: " + ex.Message);
                    // Visibility is set here too, because the exception may be thrown before the
                    // try block has shown the message.
                    ctlConnectionMessage.Visible = true;
                }
            }
        }.Button().Small().Solid().Blue();

        var btnSave = new PostBackButtonLink
        {
            InnerText = "Save Proxy Settings",
            Click = () =>
            {
                // Turning the proxy off clears the host, credentials and bypass settings, while
                // UseDefault and Port keep their stored values.
                if (ddlProxyUse.SelectedValue == "0")
                {
                    OtterConfig.Proxy.Enabled = false;
                    OtterConfig.Proxy.Host = "";
                    OtterConfig.Proxy.BypassOnLocal = false;
                    OtterConfig.Proxy.BypassUrls = [""];
                    OtterConfig.Proxy.Password = "";
                    OtterConfig.Proxy.UserName = "";
                }
                else if (ddlProxyUse.SelectedValue == "1")
                {
                    OtterConfig.Proxy.Enabled = true;
                    OtterConfig.Proxy.UseDefault = true;
                }
                else
                {
                    OtterConfig.Proxy.Host = txtHost.Value ?? "";
                    // A blank port takes the default, 80, as the test does; the field refuses
                    // one that is not an integer.
                    OtterConfig.Proxy.Port = AH.ParseInt(txtPort.Value) ?? 80;
                    OtterConfig.Proxy.UseDefault = false;
                    OtterConfig.Proxy.Enabled = true;
                    OtterConfig.Proxy.BypassOnLocal = chkBypassLocal.Checked;
                    // A blank exclusion box is stored as a one-element array holding an empty
                    // string.
                    OtterConfig.Proxy.BypassUrls = string.IsNullOrEmpty(txtExcludeURLs.Value) ? [""] : txtExcludeURLs.Value.Split(["\r\n", "\n"], StringSplitOptions.RemoveEmptyEntries);
                    OtterConfig.Proxy.Password = AH.Unprotect(txtPassword.Password) ?? "";
                    OtterConfig.Proxy.UserName = txtUserName.Value ?? "";
                }

                // Starts the 60-second window in which the warning box is shown.
                ProxySettingsChanged = true;

#pragma warning disable SYSLIB0014 // Type or member is obsolete
                // Applies the saved choice to HttpClient.DefaultProxy, the process-wide proxy for
                // clients that do not set their own. Both the system-default choice and the
                // disabled choice end up assigning WebRequest.DefaultWebProxy.
                if (OtterConfig.Proxy.UseDefault)
                    HttpClient.DefaultProxy = WebRequest.DefaultWebProxy;
                else if (OtterConfig.Proxy.Enabled)
                    HttpClient.DefaultProxy = new WebProxy
                    {
                        BypassProxyOnLocal = OtterConfig.Proxy.BypassOnLocal,
                        BypassList = OtterConfig.Proxy.BypassUrls,
                        Address = new UriBuilder("http", OtterConfig.Proxy.Host, OtterConfig.Proxy.Port).Uri,
                        Credentials = new NetworkCredential(OtterConfig.Proxy.UserName, OtterConfig.Proxy.Password)
                    };
                else
                    HttpClient.DefaultProxy = WebRequest.DefaultWebProxy;
#pragma warning restore SYSLIB0014 // Type or member is obsolete

                // Redirecting reloads the page, so the form shows the saved values and the warning
                // box appears.
                this.Context.Response.Redirect(BuildUrl());
            }
        }.Button().Primary();

        var ctlManualConfiguration = new Div(
            new SlimFormField("Proxy host/server:", txtHost),
            new SlimFormField("Port:", txtPort),
            new SlimFormField("User name:", txtUserName),
            new SlimFormField("Password:", txtPassword),
            new SlimFormField("Exclude URLs:", txtExcludeURLs) { HelpText = "By default, all external requests will pass through the proxy unless they're explicitly listed here. URLs should be separated with newlines." },
            new SlimFormField("Bypass local:", chkBypassLocal)
            {
                HelpText = "When Bypass Local Addresses is set, requests to local Internet resources do not use the proxy server. Local requests are identified by the lack of a period (.) in the URI, as in http://webserver/, or access the local server, including http://localhost, http://loopback, or http://127.0.0.1."
            }
        )
        {
            // The fixed ID lets the client script find this block to show or hide it.
            ID = "ctlManualConfiguration"
        };

        this.MainContent.Add(
            new InfoBox
            {
                Visible = ProxySettingsChanged,
                BoxType = InfoBoxType.Warning,
                Controls =
                {
                    new H3("Proxy Settings Have Changed!"),
                    new P("The proxy settings have been changed recently. It can take up to a minute for the Otter service (INEDOOTTERSVC) to reflect this change. If you're really impatient, you can restart it yourself. We would do this automatically, except for the fact that this web application does not have administrative privileges to do so."),
                    new P("This message will be hidden within a minute.")
                }
            },
            new SlimFormField("Proxy usage:", ddlProxyUse),
            ctlManualConfiguration,
            new SlimFormField("Test configuration:", new Div(txtTestUrl, btnTest, ctlConnectionMessage) { Class = "test-proxy-container" }) { HelpText = "Test the proxy settings by entering a URL outside of the network, e.g. http://www.proxy-test.example/." },
            new ActionButtonContainer(btnSave, new CloseModalButtonLink()),
            new RenderJQueryDocReadyDelegator(w =>
            {
                // The change handler is bound and then fired once straight away, so the manual
                // section starts in the right state. Indices 0 and 1, no proxy and system proxy,
                // hide it.
                w.Write($"$('#{ddlProxyUse.ID}')");
                w.Write(".change(function(){");
                w.Write($"if (this.selectedIndex < 2) $('#{ctlManualConfiguration.ID}').hide(); else $('#{ctlManualConfiguration.ID}').show();");
                w.Write("}).change();");
            })
        );
    }
}
