/*
 * Builds the Otter login page and handles its login postbacks. CreateChildControls first sets up a
 * lazily built SAML AuthnRequest URL. It then either redirects straight to the identity provider,
 * or assembles license warnings, the default-admin warning and one tab per available login method
 * (single sign-on, Windows credentials, username/password). The Windows and username/password tabs
 * share one error box, which their postback handlers reveal and fill. A successful login sets a
 * non-persistent auth cookie and redirects to ReturnUrl when isLocalUrl accepts it, and to the
 * home page otherwise.
 */
using Privobex.Data;
using Privobex.Extensibility.UserDirectories;
using Privobex.Licensing;
using Privobex.Otter.WebApplication.Controls;
using Privobex.Otter.WebApplication.Security;
using static Privobex.Otter.Web.WUtil;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Security;
using Privobex.Otter.Data;
using Privobex.Otter.Licensing;
using Privobex.Otter.Web.Security;
using Privobex.Web.Controls.SimpleHtml;

namespace Privobex.Otter.WebApplication.Pages
{
    /// <summary>
    /// The attributes let this page be reached without a license or a logged-in user, so anyone who
    /// is not authenticated can always get to it.
    /// </summary>
    [LicenseNotRequired]
    [PageTitle("Log In to Otter")]
    [CanonicalUrl("/log-in")]
    [AuthenticationNotRequired]
    internal sealed class LogInPage : OtterSimplePage, IPrivilegesValidator
    {
        /// <summary>
        /// Read once when the page is constructed; it only chooses whether the footer hint about
        /// domain usernames is shown.
        /// </summary>
        private readonly bool isBuiltin = WebSecurity.UsingOnlyBuiltIn;
        /// <summary>
        /// Holds the SAML redirect URL, or the error text when building it failed; the first
        /// element is null on failure. It is assigned at the start of CreateChildControls, so
        /// getSaml must not run before that.
        /// </summary>
        private Lazy<(string resetUrl, string error)> samlUrl;

        /// <summary>
        /// Optional query argument naming where to go after login. It is shown in the
        /// anonymous-user notice check and passed on to the SAML login page, but it is only
        /// redirected to after passing isLocalUrl.
        /// </summary>
        [QueryStringArgument(IsOptional = true)]
        public string? ReturnUrl { get; set; }

        public static string BuildUrl(bool setReturnUrl = true)
        {
            // Uses the current request's path and query as the return target; it passes null,
            // giving a bare login URL, when setReturnUrl is false or there is no current context.
            return BuildUrl(setReturnUrl ? AhHttpContext.Current?.Request.Url.PathAndQuery : null);
        }
        /// <summary>
        /// Example: a returnUrl of "/apps?id=3" is escaped to "%2Fapps%3Fid%3D3", giving "&lt;login
        /// url&gt;?ReturnUrl=%2Fapps%3Fid%3D3"; a null returnUrl adds no query string at all.
        /// </summary>
        public static string BuildUrl(string? returnUrl)
        {
            var returnUrlArg = "";
            if (returnUrl != null)
            {
                returnUrlArg = "?ReturnUrl=" + Uri.EscapeDataString(returnUrl);
            }

            return HttpArgumentProvider.BuildUrl<LogInPage>() + returnUrlArg;
        }

        protected override void CreateChildControls()
        {
            // Lazy, so the AuthnRequest is built at most once per page, and only when a SAML
            // branch reads Value; the redirect and the SSO tab then share the same request id.
            this.samlUrl = new Lazy<(string resetUrl, string error)>(
                () =>
                {
                    string? errorMessage = null;
                    string? redirectUrl = null;

                    try
                    {
                        // The "ID-" prefix makes the request identifier start with a letter, since
                        // a guid string may begin with a digit.
                        var guid = "ID-" + Guid.NewGuid().ToString();

                        var requestMessage = SAML.CreateBase64AuthnRequest(guid);
                        redirectUrl = SAML.CreateAuthnRequestUrl(requestMessage, "token");

                        // ReturnUrl is cached under the request id for five minutes, and only when
                        // it passes the same local-URL check used before every redirect.
                        if (this.ReturnUrl != null && isLocalUrl(this.ReturnUrl))
                            this.Context.Cache.Add(guid, this.ReturnUrl, DateTime.Now.AddMinutes(5), null);
                    }
                    catch (Exception ex)
                    {
                        errorMessage = ex.Message;
                        this.LogError(ex);
                    }

                    return (redirectUrl, errorMessage);
                }
            );

            var mainPage = new SimplePageControl();

            if (OtterConfig.Web.SAMLAuthenticationEnabled)
            {
                // Only enterprise licenses get automatic redirection; without them SAML is
                // explained but not used to log in.
                if (LicensingInformation.HasEnterpriseFeatures)
                {
                    // enterprise can redirect immediately UNLESS multiple login methods
                    if (!Authentication.IsMultipleLoginMethodsEnabled && !string.IsNullOrEmpty(this.samlUrl.Value.resetUrl))
                    {
                        // Redirecting to the identity provider replaces the whole page, so the
                        // return skips building every control below.
                        this.Context.Response.Redirect(this.samlUrl.Value.resetUrl);
                        return; // don't proceed
                    }
                }
                else
                {
                    // free users always get the message
                    mainPage.Controls.Add(new InfoBox(
                        InfoBoxType.Warning,
                        "Although SAML & Single Sign-on is enabled, this feature requires a Otter Enterprise license. You can still go to the ",
                        new A(SamlLoginPage.BuildUrl(this.ReturnUrl), "SAML Log-in Page"),
                        " but after logging-in externally, you won't actually be logged-in to Otter."
                    ));
                }
            }
            else
            {
                // Any exception while reading the license is swallowed here, which simply leaves
                // the LDAP warning out.
                try
                {
                    if (LicensingInformation.Current.LicenseKey.LicenseType == OtterLicenseType.Free && !WebSecurity.UsingOnlyBuiltIn)
                    {
                        mainPage.Controls.Add(
                            new InfoBox(
                                InfoBoxType.Warning,
                                "Although LDAP / Active Directory is enabled, this feature is not available in Otter Free. ",
                                "Use your Built-in Directory Username and Password to log-in."
                            )
                        );
                    }
                }
                catch
                {
                }
            }

            // Username/password stays available when it is enabled explicitly, when neither SAML
            // nor integrated login is enabled, or on a Free license. Example: SAML on, integrated
            // off, username/password off and a paid license gives false, so neither the password
            // tab nor the default-admin warning appears.
            var authenticationMethodsAvailable = OtterConfig.Web.UsernamePasswordAuthenticationEnabled ||
                (!OtterConfig.Web.SAMLAuthenticationEnabled && !OtterConfig.Web.IntegratedAuthenticationEnabled) ||
                LicensingInformation.Current.LicenseKey.LicenseType == OtterLicenseType.Free;

            var ctlDefaultAdminError = new SimplePageControl(
                new InfoBox(
                    InfoBoxType.Error,
                    new H2("This Otter instance is not secure.")
                ),
                new P("The default administration account created during installation still exists:"),
                new Ul(
                    new Li("Username: ", new Element("code", "Admin")),
                    new Li("Password: ", new Element("code", "Admin"))
                ),
                new P("This message will go away if you change the password, delete the default user, or enable active directory authentication."),
                new ActionButtonContainer(
                    new ButtonLink
                    {
                        ID = "auto-login",
                        InnerText = "Log In as Admin/Admin",
                        Class = "button red",
                        Href = "#",
                    }
                )
            )
            {
                // The Admin/Admin warning only makes sense when a password form exists to use
                // those credentials.
                Visible = WebSecurity.DefaultAdminCredentialsEnabled && authenticationMethodsAvailable
            };

            // Starts hidden; both postback handlers set Visible and may append the exception
            // message, so it is shared between the tabs.
            var ctlLogInError = new InfoBox(InfoBoxType.Error, new P("Your login attempt was not successful."))
            {
                Visible = false
            };

            var ctlLoginForm = new Div(ctlLogInError)
            {
                Class = "login-form"
            };

            // Tabs are added in the order single sign-on, Windows credentials, username/password,
            // which is also their display order.
            var dictionary = new List<TabbedContent>();

            if (OtterConfig.Web.SAMLAuthenticationEnabled && LicensingInformation.HasEnterpriseFeatures)
            {
                dictionary.Add(
                    new TabbedContent("Single Sign-On", this.getSaml())
                );
            }

            // Integrated Windows login is offered on any non-Free license, while SSO needs
            // enterprise features.
            if (OtterConfig.Web.IntegratedAuthenticationEnabled && LicensingInformation.Current.LicenseKey.LicenseType != OtterLicenseType.Free)
            {
                dictionary.Add(
                    new TabbedContent("Windows Credentials", this.getIntegratedWindows(ctlLogInError))
                );
            }

            if (authenticationMethodsAvailable)
            {
                dictionary.Add(
                    new TabbedContent(
                        new Tab("Username/password", "#")
                        {
                            ID = "username_password_tab"
                        },
                        getUsernamePassword(ctlLogInError)
                    )
                );
            }

            // A single method is rendered without tabs. With an empty list, no login form content
            // is added.
            if (dictionary.Count > 1)
            {
                ctlLoginForm.Controls.Add(
                    new TabbedContainer(dictionary)
                );
            }
            else if (dictionary.Count == 1)
            {
                // With exactly one method, its content is added directly, without a tab strip.
                ctlLoginForm.Controls.Add(
                    dictionary?[0]?.Contents
                );
            }

            this.MainContent.Add(
                new ContentContainer(
                    new Div(
                        new Div(
                            new Img
                            {
                                Src = "/Resources/Images/Layout/logo.png",
                                Alt = "Otter"
                            }
                        )
                        { Class = "logo" },
                        new InfoBlock("The page you are attempting to access requires authentication and you are currently browsing as the anonymous user.")
                        {
                            BlockType = InfoBlockType.Information,
                            Solid = false,
                            Visible = WebUserContext.IsAnonymous && this.ReturnUrl != null,
                            Style = "text-align: left"
                        },
                        mainPage,
                        ctlDefaultAdminError,
                        ctlLoginForm,
                        new P(!this.isBuiltin ? "*Log in with your domain username and password" : string.Empty) { Class = "directory-info" }
                    )
                    {
                        Class = "log-in-page"
                    }
                )
            );
        }

        private string getLogonUserName()
        {
            // Reads the logon name placed in the request items under "ORIGINAL_LOGON_USER"; a
            // missing or blank value shows as "Unknown".
            var user = this.Context.Items["ORIGINAL_LOGON_USER"]?.ToString();
            if (string.IsNullOrWhiteSpace(user))
                return "Unknown";
            else
                return user;
        }

        /// <summary>
        /// Builds the SSO tab: an error box with the captured message when no AuthnRequest URL
        /// exists, otherwise a notice plus a Sign In link pointing at that URL.
        /// </summary>
        private SimplePageControl getSaml()
        {
            var dictionary = new Div();

            if (string.IsNullOrEmpty(this.samlUrl.Value.resetUrl))
            {
                dictionary.Controls.Add(
                    new InfoBox(
                        InfoBoxType.Error,
                        new P("There was an error generating a \"AuthnRequest\" URL: " + this.samlUrl.Value.error),
                        new P(
                            "This usually happens when the SAML configuration is incorrect. You will be unable to login with SAML until this is resolved, or until an administrator resets the directory configuration. See the ",
                            Controls.PrivobexDocsLink.Saml("SAML & Single Sign-on"),
                            " documentation to learn more."
                        )
                    )
                );
            }
            else
            {
                // Unlicensed installs only get here through the tab list if HasEnterpriseFeatures
                // is true, so this check only varies if that value changes during the request.
                if (LicensingInformation.HasEnterpriseFeatures)
                {
                    dictionary.Controls.Add(
                        new InfoBox(
                            InfoBoxType.Information,
                            "Authentication for this instance of Otter is handled by a third-party identity provider. Use the Sign In button below to begin the authentication process."
                        )
                    );
                }
                else
                {
                    dictionary.Controls.Add(
                        new InfoBox(
                            InfoBoxType.Warning,
                            "Although SAML & Single Sign-on is enabled, this feature requires a Otter Enterprise license. You can try out the ",
                            "process by using the Sign In button below, but when the process completes, you'll still be on this page. "
                        )
                    );
                }
                dictionary.Controls.Add(
                    new ActionButtonContainer(
                        new ButtonLink
                        {
                            InnerText = "Sign In...",
                            Href = this.samlUrl.Value.resetUrl
                        }
                    )
                );
            }
            return new SimplePageControl(dictionary);
        }

        /// <summary>
        /// Builds the Windows-credentials tab; its postback resolves the logon user recorded in the
        /// request items rather than anything typed by the user.
        /// </summary>
        private SimplePageControl getIntegratedWindows(InfoBox ctlLogInError)
        {
            return new SimplePageControl(
                new Div(
                    new Element("label", "User name:"),
                    this.getLogonUserName()
                ),
                new ActionButtonContainer(
                    new PostBackButtonLink(
                        "Log In",
                        () =>
                        {
                            try
                            {
                                var user = WebSecurity.TryParseLogonUser(this.Context.Items["ORIGINAL_LOGON_USER"]?.ToString());
                                if (user == null)
                                {
                                    // The 401 status is set before throwing; the catch below then
                                    // shows the message in the shared error box.
                                    this.Context.Response.StatusCode = 401;
                                    throw new InvalidOperationException("The username was not found; this typically means Otter is not properly configured with your domain.");
                                }
                                AhAuthentication.SetAuthCookie(user.Name, persistCookie: false);
                                // ReturnUrl is ignored when it is empty, exactly "/", or not
                                // local, and the user goes to the home page instead.
                                if (!string.IsNullOrEmpty(this.ReturnUrl) && this.ReturnUrl != "/" && isLocalUrl(this.ReturnUrl))
                                    this.Context.Response.Redirect(this.ReturnUrl);
                                else
                                    this.Context.Response.Redirect(HomePage.BuildUrl());
                            }
                            catch (Exception ex)
                            {
                                ctlLogInError.Visible = true;
                                ctlLogInError.Controls.Add(new P(ex.Message));

                                // Only referral errors from the directory get the extra hint about
                                // the domain name; every other exception shows just its message.
                                if ((ex is System.DirectoryServices.DirectoryServicesCOMException comEx) && comEx.ErrorCode == -2147016661)
                                {
                                    // See this for the origin of 0x8007202B: http://social.msdn.microsoft.com/Forums/en-US/clr/thread/8ecaa927-174d-43d5-b0a1-07cc54366e82
                                    ctlLogInError.Controls.Add(new P("A referral typically means the domain name is incorrect (e.g. user@domain.com instead of user@domain.local)."));
                                }
                            }
                        }
                    )
                    {
                        ID = "proget-integrated-login-button"
                    }
                )
            );
        }

        /// <summary>
        /// Builds the username/password tab. Both fields must be non-empty before
        /// WebSecurity.GetUser is asked to check the credentials.
        /// </summary>
        private SimplePageControl getUsernamePassword(InfoBox ctlLogInError)
        {
            var txtUserName = new AhTextInput
            {
                ID = "proget-login-user",
                AllowBrowserAutoComplete = true
            };

            var txtPassword = new AhPasswordInput
            {
                ID = "proget-login-password",
                Placeholder = null,
                AllowBrowserAutoComplete = true
            };

            var loginButton = new PostBackButtonLink(
                "Log In",
                () =>
                {
                    try
                    {
                        if (string.IsNullOrEmpty(txtUserName.Value) || string.IsNullOrEmpty(txtPassword.PasswordValue))
                            throw new InvalidOperationException("Username and Password are required.");

                        var user = WebSecurity.GetUser(txtUserName.Value, txtPassword.Password);

                        // Wrong credentials show only the generic failure text with no exception
                        // message, while exceptions append their message.
                        if (user == null)
                        {
                            ctlLogInError.Visible = true;
                            return;
                        }

                        // The cookie is not persisted, so the login lasts only for the browser
                        // session.
                        AhAuthentication.SetAuthCookie(user.Name, persistCookie: false);

                        if (!string.IsNullOrEmpty(this.ReturnUrl) && this.ReturnUrl != "/" && isLocalUrl(this.ReturnUrl))
                            this.Context.Response.Redirect(this.ReturnUrl);
                        else
                            this.Context.Response.Redirect(HomePage.BuildUrl());
                    }
                    catch (Exception exception)
                    {
                        ctlLogInError.Visible = true;
                        ctlLogInError.Controls.Add(new P(exception.Message));

                        if ((exception is System.DirectoryServices.DirectoryServicesCOMException comEx) && comEx.ErrorCode == -2147016661)
                        {
                            // See this for the origin of 0x8007202B: http://social.msdn.microsoft.com/Forums/en-US/clr/thread/8ecaa927-174d-43d5-b0a1-07cc54366e82
                            ctlLogInError.Controls.Add(new P("A referral typically means the domain name is incorrect (e.g. user@domain.com instead of user@domain.local)."));
                        }
                    }
                }
            )
            {
                ID = "proget-login-button"
            };

            return new SimplePageControl(
                new Div(
                    new Element("label", "User name:"),
                    txtUserName
                ),
                new Div(
                    new Element("label", "Password:"),
                    txtPassword
                ),
                new ActionButtonContainer(loginButton)
            );
        }

        private static bool isLocalUrl(string url)
        {
            if (!url.StartsWith('/') || url.Any(char.IsControl))
                return false;
            return url.Length == 1 || (url[1] != '/' && url[1] != '\\');
        }

        /// <summary>
        /// Empty, so this page applies no privilege check of its own.
        /// </summary>
        void IPrivilegesValidator.ValidatePrivileges()
        {
        }

        protected override void AddSideBySideResources()
        {
            // Loads this page's own stylesheet and script alongside the shared Otter resources.
            this.IncludeClientResource("/pages/loginpage.cs.css");
            this.IncludeClientResource("/pages/loginpage.cs.js");
        }
    }
}
