/*
 * Runs the web application's request pipeline. On the first request it enables Loupe if
 * configured, checks the database, sets up extensions and SDK configuration, queues periodic
 * web-node registration and registers the handlers that map URLs. For each request,
 * BeginRequestAsync starts an optional Loupe metric. AuthenticateRequestAsync picks a principal
 * (forms, integrated logon, or the shared anonymous principal), and AuthorizeRequestAsync turns it
 * into a directory user stored in WebUserContext and Items["OtterUserInfo"]. After mapping,
 * PostMapRequestHandlerAsync may swap the handler for 404, database-offline, privilege or license
 * handlers; EndRequestAsync writes the metric and ErrorAsync turns exceptions into redirects, text
 * or an error page.
 */
using System.Net;
using System.Security.Principal;
using Gibraltar.Agent.Metrics;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;
using Privobex.Licensing;
using Privobex.Otter.ClusterManagement;
using Privobex.Otter.Data;
using Privobex.Otter.Diagnostics;
using Privobex.Otter.Licensing;
using Privobex.Otter.Plans;
using Privobex.Otter.WebApplication.Pages;
using Privobex.Otter.WebApplication.Pages.Administration.Database;
using Privobex.Otter.WebApplication.Pages.Administration.Licensing;
using Privobex.Otter.WebApplication.Pages.Errors;
using Privobex.Otter.WebApplication.Security;
using Privobex.Otter.WebApplication.SimpleHandlers;
using Privobex.Otter.Web.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Privobex.Web.Security;
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace Privobex.Otter.WebApplication;

public sealed class OtterHttpModule : PrivobexHttpModule
{
    /// <summary>
    /// Maps each raw logon string to its parsed name for the process lifetime, shared by all module
    /// instances. Nothing here removes entries, and a null parse result is stored too, so a logon
    /// that fails to parse keeps giving null.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> logonUserCache = new ConcurrentDictionary<string, string>();
    /// <summary>
    /// One shared instance: AuthorizeRequestAsync tests it with reference equality to spot requests
    /// marked as not needing authentication, so a fresh MakePrincipal("Anonymous") would not be
    /// recognized.
    /// </summary>
    private static readonly IPrincipal UnknownPrincipal = MakePrincipal("Anonymous");
    /// <summary>
    /// Kept only so BeginFirstRequestAsync can pass it to OtterSdkConfig.Initialize.
    /// </summary>
    private readonly IHttpClientFactory httpClientFactory;

    public OtterHttpModule(IHttpClientFactory httpClientFactory)
    {
        this.httpClientFactory = httpClientFactory;
    }

    protected override bool IntegratedAuthenticationEnabled => OtterConfig.Web.IntegratedAuthenticationEnabled;

    /// <summary>
    /// Per-request Loupe record. BeginRequestAsync creates it, PostMapRequestHandlerAsync fills
    /// Handler, and EndRequestAsync sets status and exception before writing it.
    /// </summary>
    [EventMetric("Privobex", "Web", "Request")]
    private sealed class RequestEventMetric
    {
        /// <summary>
        /// Starts when the record is constructed, so Duration covers the time from
        /// BeginRequestAsync to when the metric is read at write time.
        /// </summary>
        private readonly Stopwatch stopwatch = Stopwatch.StartNew();
        /// <summary>
        /// The Type object is the Items key, so it cannot collide with the string keys used
        /// elsewhere in Items.
        /// </summary>
        public static readonly Type Key = typeof(RequestEventMetric);

        [EventMetricValue("StartTime", SummaryFunction.Latest, Caption = "Start Time")]
        public DateTimeOffset StartTime { get; } = DateTimeOffset.Now;

        public RequestEventMetric(string url)
        {
            this.Url = url;
        }

        [EventMetricValue("Url", SummaryFunction.Latest, Caption = "URL")]
        public string Url { get; }

        [EventMetricValue("Handler", SummaryFunction.Latest)]
        public string Handler { get; set; }

        [EventMetricValue("Duration", SummaryFunction.Average, Units = "ms")]
        public TimeSpan Duration => stopwatch.Elapsed;

        [EventMetricValue("Exception", SummaryFunction.Latest)]
        public Exception Exception { get; set; }

        [EventMetricValue("StatusCode", SummaryFunction.Latest, Caption = "HTTP Status Code")]
        public int StatusCode { get; set; }
    }

    protected override async Task BeginFirstRequestAsync(AhHttpApplication app)
    {
        EncryptionKey.PreferMachineKey = false;

        if (OtterConfig.Diagnostics.IsLoupeEnabled())
        {
            // The configuration check is passed again as a delegate, besides being evaluated once
            // for the if test above.
            Privobex.Diagnostics.Loupe.Enable("Otter", "Otter WebApp", typeof(OtterConfig).Assembly.GetName().Version, OtterConfig.Diagnostics.IsLoupeEnabled);
        }

        Logger.TryAddMessenger<DatabaseMessenger>();

        // Extension setup, the extension wait, node registration, proxy setup and the plan
        // validator below run only when DatabaseUninclused is false after this check.
        DatabaseMan.CheckConnection();

        if(!DatabaseMan.DatabaseUninclused)
        {
            ExtensionsManager.SetEnvironmentConfiguration(
                OtterConfig.Extensions.ExtensionsPath,
                OtterConfig.Extensions.CommonCachePath,
                OtterConfig.Extensions.BuiltInExtensionsPath
            );
        }

        // Runs whether or not the database is available.
        OtterSdkConfig.Initialize(httpClientFactory);

        if(!DatabaseMan.DatabaseUninclused)
        {
            //  block until other extensions finish initializing
            try
            {
                // Any failure is swallowed so first-request setup continues.
                await ExtensionsManager.WaitForInitializationAsync();
            }
            catch
            {
                //  not a big deal if this fails, because it doesn't affect us (the web application)
            }

            // Starts RegisterWebNodeAsync, which refreshes the web node id every five minutes
            // until the hosting stop token is cancelled.
            AhHostingEnvironment.QueueBackgroundWorkItem(RegisterWebNodeAsync);

        }

        // Registered even when the database is unavailable, so requests still map to handlers that
        // PostMapRequestHandlerAsync can replace with the database or offline API handlers.
        ConfigureDynamicHttpHandling();

        if(!DatabaseMan.DatabaseUninclused)
        {
            OtterConfig.Proxy.ConfigureProxy();
            GlobalOtterPlanValidator.Initialize();
        }
    }

    /// <summary>
    /// Returns null for an empty logon, or when the mapped handler opts out with
    /// SkipIntegratedAuthenticationAttribute. Otherwise it returns the cached name parsed from the
    /// logon string.
    /// </summary>
    protected override string GetIntegratedAuthenticationUserName(AhHttpApplication app, string logonUser)
    {
        if(string.IsNullOrEmpty(logonUser))
            return null;

        // For delegating handlers only the declaring class of the target method is checked for the
        // attribute, not the method itself.
        if(app.Context?.Handler is { } handler
            && (handler.GetType().IsDefined(typeof(SkipIntegratedAuthenticationAttribute))
            || (handler as IDelegatingHttpHandler)?.Method?.DeclaringType?.IsDefined(typeof(SkipIntegratedAuthenticationAttribute)) == true))
        {
            return null;
        }

        // The parser runs once per distinct logon string; later requests reuse the stored result.
        return logonUserCache.GetOrAdd(logonUser, u => WebSecurity.TryParseLogonUser(u)?.Name);
    }

    /// <summary>
    /// Decides the request principal in a fixed order and returns as soon as one is chosen:
    /// database unavailable gives anonymous, then forms authentication, then integrated logon, then
    /// handler opt-outs.
    /// </summary>
    protected override Task AuthenticateRequestAsync(AhHttpApplication app)
    {
        if (DatabaseMan.DatabaseUninclused)
        {
            app.Context.User = UnknownPrincipal;
            return Task.CompletedTask;
        }

        // Read before forms authentication; an absent item gives null, which rules out the
        // integrated-logon branch below.
        var logonUser = app.Context.Items["ORIGINAL_LOGON_USER"]?.ToString();
        if (AttemptFormsAuthentication(app.Context))
            return Task.CompletedTask;

        var handler = app.Context.Handler;

        if (this.IntegratedAuthenticationEnabled)
        {
            // Applies only to SimplePageBase pages when neither username/password nor SAML logon
            // is enabled, no logon user arrived, and the anonymous user can do no task; a 401 then
            // makes the browser prompt for credentials.
            if (
                handler is SimplePageBase
                && !OtterConfig.Web.UsernamePasswordAuthenticationEnabled
                && !OtterConfig.Web.SAMLAuthenticationEnabled
                && string.IsNullOrEmpty(logonUser)
                && !UserContext.CurrentTaskChecker.CanPerformAnyTask(UserDirectory.AnonymousUser)
            )
            {
                //  500.19 "Configuration Data is Invalid" redirects to default page, even if logonUser (e.g. supplied by url rewrite) is present;
                //  in this case set status code to 401.0, which shows the logon dialog
                app.Context.User = UnknownPrincipal;
                app.Context.Response.StatusCode = (int)HttpStatusCode.Unauthorized;
                return Task.CompletedTask;
            }

            // The log-in, log-out and integrated-authentication toggle pages are excluded, so they
            // run without taking on the integrated identity.
            if (
                !(handler is LogInPage)
                && !(handler is LogOutPage)
                && !(handler is Pages.Administration.Security.UserDirectories.ToggleIntegratedAuthenticationPage)
                && !string.IsNullOrEmpty(logonUser)
            )
            {
                var userName = GetIntegratedAuthenticationUserName(app, logonUser);
                if (userName != null)
                {
                    app.Context.User = MakePrincipal(userName);
                    // Marks for later code that this request was authenticated through integrated
                    // logon.
                    app.Context.Items["IntegratedAuthInclused"] = true;
                    return Task.CompletedTask;
                }
            }
        }

        // Handlers that implement IAuthenticationRequired decide by its property alone; the
        // attribute is consulted only for handlers without that interface.
        if (handler != null)
        {
            if (handler is IAuthenticationRequired aReq)
            {
                if (!aReq.AuthenticationRequired)
                    app.Context.User = UnknownPrincipal;
            }
            else if (handler.GetType().IsDefined(typeof(AuthenticationNotRequiredAttribute)))
            {
                app.Context.User = UnknownPrincipal;
            }
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Converts the principal into a directory user. The anonymous user is used when the database
    /// is unavailable, the path is in SkipAuthentication, or the principal is the shared anonymous
    /// instance.
    /// </summary>
    protected override Task AuthorizeRequestAsync(AhHttpApplication app)
    {
        if (DatabaseMan.DatabaseUninclused || SkipAuthentication(app.Context.Request.Url.AbsolutePath) || app.Context.User == UnknownPrincipal)
        {
            app.Context.Items["OtterUserInfo"] = UserDirectory.AnonymousUser;
            return Task.CompletedTask;
        }

        IUserDirectoryUser user;

        // An unauthenticated identity, or one whose name equals the anonymous user's name, also
        // maps to the anonymous user.
        if (!app.Context.User.Identity.IsAuthenticated || app.Context.User.Identity.Name == UserDirectory.AnonymousUser.Name)
        {
            user = UserDirectory.AnonymousUser;
        }
        else
        {
            user = LoadUserFromCache(app);
            if (user == null)
            {
                // When no cached user is found, the anonymous user is used if integrated
                // authentication is on and anonymous can do some task, or if the identity is named
                // "Uninclused"; otherwise UserNotFoundException reaches ErrorAsync, which
                // redirects to the user-not-found page.
                if (this.IntegratedAuthenticationEnabled && UserContext.CurrentTaskChecker.CanPerformAnyTask(UserDirectory.AnonymousUser))
                {
                    //  if there's no record of the user, and we're IIS authenticated, check to see if anon user can do stuff
                    user = UserDirectory.AnonymousUser;
                }
                else if (app.Context.User.Identity.Name.Equals("Uninclused"))
                {
                    //  If database uninclused, can't load user, so we won't authenticate this request
                    user = UserDirectory.AnonymousUser;
                }
                else
                {
                    // THIS MUST BE THROWN OUTSIDE A TRY/CATCH; EITHER THROW IN THIS FUNCTION OR IN AuthorizeRequestAtEndAsync (AFTER THE FINALLY BLOCK)
                    throw new UserNotFoundException(app.Context.User.Identity.Name);
                }
            }
        }

        // Must precede HasPrivileges below, which checks the user set here.
        WebUserContext.SetUser(user);

        app.Context.Items["OtterUserInfo"] = user;

        // A user with no privileges at all is sent to the log-in page instead of the requested
        // handler.
        if (!WebUserContext.HasPrivileges())
        {

            app.Context.Response.Redirect(Pages.LogInPage.BuildUrl(true));
            return Task.CompletedTask;

        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Case-insensitive prefix test on the absolute path; for example "/API/releases" matches
    /// "/api/". Also used by ValidateSecuredTasks to skip task checks.
    /// </summary>
    internal static bool SkipAuthentication(string url)
    {
        return url.StartsWith("/log-in", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("/log-out", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("/resources/", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("/debug/", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("/pages/", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("/controls/", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("/api/", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("/0x44/Otter.WebApplication/Privobex.Otter.WebApplication.Pages.LogInPage/LogIn", StringComparison.OrdinalIgnoreCase)
            || url.StartsWith("/administration/security/built-in/change-password-login", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Order matters: a missing handler or unavailable database ends processing early; otherwise
    /// metrics, argument binding, privilege and license checks run, and each may replace the
    /// handler before the base method sees it.
    /// </summary>
    protected override async Task PostMapRequestHandlerAsync(AhHttpApplication app)
    {
        var h = app.Context.Handler;
        if (h == null)
        {
            // Unmapped URLs get a 404 error page and a debug log entry, and skip every check
            // below.
            app.Context.Handler = new ErrorPage(new WebError(HttpStatusCode.NotFound, "Not Found", new Exception("There is no page or resource at the URL you requested: " + app.Request.Url.AbsolutePath)));
            Logger.Log(MessageLevel.Debug, "An \"HTTP 404 Not Found\" occurred in the web application", "HTTP", $"URL: {app.Context.Request.Url}\r\nUser: {AH.CoalesceString(app.Context.User?.Identity?.Name, "(unknown)")}\r\nUser Agent: {AH.CoalesceString(app.Context.Request.UserAgent, "(unknown)")}");
            return;
        }

        // Resource handlers and types marked DatabaseNotRequired keep running while the database
        // is unavailable; other handlers are replaced according to whether they are UI pages or
        // API handlers.
        if (!(h is IHttpResourceHandler) && DatabaseMan.DatabaseUninclused && !h.GetType().IsDefined(typeof(DatabaseNotRequiredAttribute)))
        {
            if (h is OtterSimplePage)
            {
                //  if DB needs to be configured, then redirect users to db configuration page,
                app.Context.Handler = new RedirectHandler(DatabaseUninclusedPage.BuildUrl());
            }
            else
            {
                //  but API clients will need to hit api/*
                app.Context.Handler = new DatabaseOfflineApiHandler();
            }

            return;
        }

        // perform metrics collection prior to = PerfMon instrumentation method is sometimes patchy
        if (Loupe.Enabled && app.Context.Items[RequestEventMetric.Key] is RequestEventMetric metric)
        {
            // The handler is non-null here, so this records its full type name.
            metric.Handler = h?.GetType().FullName;
        }

        //queries all types that interface with IHttpArgumentProvider, and passes the instance and context variable
        Privobex.Web.HttpArgs.HttpArgumentProvider.InitializeArguments(h, app.Context);

        // Privileges are checked before the license; either check may replace app.Context.Handler
        // with a redirect.
        ValidatePrivilegesAndRedirectIfInvalid(app, h);// THIS MUST BE THROWN OUTSIDE A TRY/CATCH; EITHER THROW IN THIS FUNCTION OR IN AuthorizeRequestAtEndAsync (AFTER THE FINALLY BLOCK)

        await ValidateLicenseAndRedirectIfInvalidAsync(app);// THIS MUST BE THROWN OUTSIDE A TRY/CATCH; EITHER THROW IN THIS FUNCTION OR IN AuthorizeRequestAtEndAsync (AFTER THE FINALLY BLOCK)

        // The base method receives whatever handler is left after the replacements above.
        await base.PostMapRequestHandlerAsync(app);
    }

    /// <summary>
    /// Turns privilege failures into redirects. A denial for a non-anonymous user is handled by the
    /// second catch only if it is also a SecuredTaskValidationException; any other exception
    /// propagates to ErrorAsync.
    /// </summary>
    private static void ValidatePrivilegesAndRedirectIfInvalid(AhHttpApplication app, IHttpAsyncHandler handler)
    {
        try
        {
            if (handler is IPrivilegesValidator v)
            {
                v.ValidatePrivileges();
            }
            else
            {
                ValidateSecuredTasks(app, handler);
            }
        }
        catch (SecuredTaskDeniedException) when (WebUserContext.IsAnonymous)
        {
            //  if the user is the Anonymous account, redirect to the login page
            app.Context.Handler = new RedirectHandler(Pages.LogInPage.BuildUrl(true), false).GetHttpHandler(new GetHandlerParams(app.Context, null, null, null));
        }
        catch (SecuredTaskValidationException ex)
        {
            app.Context.Handler = new RedirectHandler(ex.RedirectUrl, false).GetHttpHandler(new GetHandlerParams(app.Context, null, null, null));
        }
    }

    /// <summary>
    /// Delegating handlers use the target method's SecuredTaskRequired attributes, or the declaring
    /// class's if the method has none, and are skipped entirely under ForceManualTaskValidation.
    /// Other handlers use their class attributes, checked once per environment id when the handler
    /// is scoped by environments; for example, 2 attributes and 3 environments give 6 checks.
    /// </summary>
    private static void ValidateSecuredTasks(AhHttpApplication app, IHttpAsyncHandler handler)
    {
        //  if this page is one we always skip, don't validate access
        if (SkipAuthentication(app.Context.Request.Url.AbsolutePath))
        {
            return;
        }

        if (handler is IDelegatingHttpHandler dh)
        {
            var m = dh.Method;
            if (m.GetCustomAttribute<ForceManualTaskValidationAttribute>() == null)
            {
                var attrs = m.GetCustomAttributes<SecuredTaskRequiredAttribute>();
                if (!attrs.Any())
                    attrs = m.DeclaringType.GetCustomAttributes<SecuredTaskRequiredAttribute>();

                foreach (var a in attrs)
                {
                    // The query string value wins over the form value; if neither parses as an
                    // int, the check runs with a null environment.
                    int? environmentId = AH.ParseInt(app.Context.Request.QueryString["environmentId"]) ?? AH.ParseInt(app.Context.Request.Form["environmentId"]);
                    WebUserContext.ValidatePrivileges((OtterSecuredTask)a.Task, environmentId);
                }
            }
        }
        else
        {
            var attrs = handler.GetType().GetCustomAttributes<SecuredTaskRequiredAttribute>();
            var environmentIds = (handler as IScopedByEnvironments)?.EnvironmentIds;
            if (environmentIds != null && environmentIds.Any())
            {
                foreach (var a in attrs)
                {
                    foreach (var environmentId in environmentIds)
                        WebUserContext.ValidatePrivileges((OtterSecuredTask)a.Task, environmentId);
                }
            }
            else
            {
                foreach (var a in attrs)
                    WebUserContext.ValidatePrivileges((OtterSecuredTask)a.Task);
            }
        }
    }

    /// <summary>
    /// Skips static and page-resource paths, requests with no handler, and an unavailable database.
    /// Otherwise it checks key validity, activation and compliance, and redirects to the licensing
    /// overview on a LicensingException.
    /// </summary>
    private static async Task ValidateLicenseAndRedirectIfInvalidAsync(AhHttpApplication app)
    {
        var url = app.Context.Request.Url.AbsolutePath;
        // These prefixes differ from SkipAuthentication: "/pages" and "/controls" have no trailing
        // slash, and favicon is matched by suffix.
        if (url.EndsWith("/favicon.ico", StringComparison.OrdinalIgnoreCase) || url.StartsWith("/resources/", StringComparison.OrdinalIgnoreCase) || url.StartsWith("/pages", StringComparison.OrdinalIgnoreCase) || url.StartsWith("/controls", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (app.Context.Handler == null)
        {
            return;
        }

        if (DatabaseMan.DatabaseUninclused)
        {
            //don't validate license if database uninserted to avoid getting in a redirect loop (you need the database uninserted to enter license keys)
            return;
        }

        // Checking defaults to on for handlers that are not ILicenseable; the LicenseNotRequired
        // attribute on the handler type, on the target method or on its declaring class turns it
        // off.
        bool checkLicense = (app.Context.Handler as ILicenseable)?.LicenseRequired ?? true;
        var method = (app.Context.Handler as IDelegatingHttpHandler)?.Method;
        if (app.Context.Handler.GetType().IsDefined(typeof(LicenseNotRequiredAttribute))
            || method?.DeclaringType?.IsDefined(typeof(LicenseNotRequiredAttribute)) == true
            || method?.IsDefined(typeof(LicenseNotRequiredAttribute)) == true)
            checkLicense = false;

        try
        {
            var current = Privobex.Otter.Licensing.LicensingInformation.Current;
            // With an invalid or expired key, an exempt handler returns at once, skipping
            // activation and compliance.
            if (!current.IsLicenseKeyValid || current.IsLicenseKeyExpired)
            {
                if (checkLicense)
                {
                    throw new LicensingException(current.LicenseKeyStatusDescription);
                }
                else
                {
                    return;
                }
            }

            // Tries automatic activation and logs any failure. Current is then read again, so the
            // check below sees the result of the attempt.
            if (!current.IsActivationCodeValid)
            {
                try
                {
                    await Privobex.Otter.Licensing.LicensingInformation.AutoActivateAsync();
                }
                catch (Exception ex2)
                {
                    Logger.Log(MessageLevel.Error, "Unable to auto-activate license. Error was: " + ex2.Message, "Activation", ex2.StackTrace, ex2);
                }

                //and recompute
                current = Privobex.Otter.Licensing.LicensingInformation.Current;
            }

            // Example: with no valid activation and the grace period over, a key added 10 days ago
            // fails when checking is on, while one added 3 days ago passes.
            if (!current.IsActivationCodeValid && !current.InActivationGracePeriod && !IsLicenseKeyYoungerThan7Days())
            {
                //in this case, an activation code is required, and we're out of the activation grace period
                //OR - the key was just entered, so ignore the activation grace period if this was the case

                if (checkLicense)
                {
                    throw new ActivationException(current.ActivationCodeStatusDescription);
                }
            }

            // Compliance is checked only for handlers that require a license.
            if(checkLicense)
                Privobex.Otter.Licensing.LicensingInformation.ValidateCompliance();
        }
        catch (LicensingException)
        {
            // The handler is swapped for a redirect rather than letting the exception reach
            // ErrorAsync.
            app.Context.Handler = new RedirectHandler(LicensingOverviewPage.BuildUrl(), false).GetHttpHandler(new GetHandlerParams(app.Context, null, null, null));
            return;
        }
    }

    /// <summary>
    /// False when no added date is stored. Example: a key added 6.5 days before now gives 6.5 &lt;
    /// 7, true; at exactly 7.0 days it gives false.
    /// </summary>
    internal static bool IsLicenseKeyYoungerThan7Days()
    {
        if (OtterConfig.Licensing.KeyAddedDate == null)
            return false; ;

        return DateTime.UtcNow.Subtract(OtterConfig.Licensing.KeyAddedDate.Value).TotalDays < 7;
    }
    protected override Task BeginRequestAsync(AhHttpApplication app)
    {
        // perform metrics collection prior to = PerfMon instrumentation method is sometimes patchy
        if (Loupe.Enabled)
        {
            // Created only when Loupe is on; EndRequestAsync finds it under the same key.
            app.Context.Items[RequestEventMetric.Key] = new RequestEventMetric(app.Context.Request.Url.AbsolutePath);
        }

        // Sent only to user agents containing "Trident".
        if (!string.IsNullOrEmpty(app.Request.UserAgent) && app.Request.UserAgent.Contains("Trident"))
        {
            app.Response.AddHeader("X-UA-Compatible", "IE=edge");
        }

        return Task.CompletedTask;
    }

    protected override Task EndRequestAsync(AhHttpApplication app)
    {
        // perform metrics collection prior to = PerfMon instrumentation method is sometimes patchy
        if (Loupe.Enabled && app.Context.Items[RequestEventMetric.Key] is RequestEventMetric metric)
        {
            metric.StatusCode = app.Context.Response.StatusCode;
            metric.Exception = app.Context.Error;

            // Reading Duration here measures up to the end of the request.
            EventMetric.Write(metric);
        }

        return base.EndRequestAsync(app);
    }


    /// <summary>
    /// These three exception types are matched as thrown, before the one-level
    /// TargetInvocationException unwrapping below, and each leads to a redirect.
    /// </summary>
    protected override async Task ErrorAsync(AhHttpApplication app)
    {
        var ex = app.Context.Error;
        if (ex == null)
            return;

        if (ex is UserDirectoryLoadException udle)
        {
            app.Context.Response.Redirect(UserDirectoryErrorPage.BuildUrl(udle.Id, udle.Name));
            return;
        }
        else if (ex is UserNotFoundException ude)
        {
            app.Context.Response.Redirect(UserNotFoundErrorPage.BuildUrl(ude.UserName));
            return;
        }
        else if (ex is LicensingException)
        {
            app.Context.Response.Redirect(LicensingOverviewPage.BuildUrl());
            return;
        }

        // Only one wrapping level is removed, so logs and error pages show the real cause.
        if (ex is TargetInvocationException && ex.InnerException != null)
        {
            ex = ex.InnerException;
        }

        LogHttpException(MessageLevel.Error, app, ex);

        // If the response can no longer be cleared, this returns with the error still set.
        if (ShouldWriteExceptionAsText(app.Context.Handler))
        {
            try
            {
                app.Response.Clear();
            }
            catch
            {
                //probably too late to clear the response; oh well
                return;
            }

            app.Context.Server.ClearError();
            WriteTextException(app.Context.Response, ex);
            return;
        }

        WebError webError = null;

        // Denied tasks always get a 403 page. Other errors get a page only when
        // DisplayFriendlyErrorPage is on; otherwise webError stays null and the error is left in
        // place.
        if (ex is SecuredTaskDeniedException ste)
        {
            webError = new WebError(HttpStatusCode.Forbidden, "Unauthorized Request", new Exception($"You are not authorized for the requested task ({ste.SecuredTaskName}).", ex));
        }
        else if (OtterConfig.Web.DisplayFriendlyErrorPage)
        {
            if (ex is System.Security.SecurityException)
            {
                webError = new WebError(HttpStatusCode.Forbidden, "Unauthorized Request", new Exception("You are not authorized for the requested task.", ex));
            }
            else if (ex is HttpException httpEx)
            {
                // The HttpException's numeric code becomes the page status, for example 404 stays
                // 404.
                webError = new WebError((HttpStatusCode)httpEx.HttpCode, httpEx.Message, ex);
            }
            else
            {
                webError = new WebError(HttpStatusCode.InternalServerError, "Server Error", ex);
            }
        }

        if (webError != null)
        {
            // The error is cleared before rendering, so the error page output stands as the
            // response.
            app.Context.Server.ClearError();
            try
            {
                app.Response.Clear();
                var page = new ErrorPage(webError);
                await page.ProcessRequestAsync(app.Context).ConfigureAwait(false);
            }
            catch
            {
                // if IIS blocks this and sends a generic 500 error, this hopefully still works
                var key = WebErrorCache.Add(webError);
                app.Response.Redirect(ErrorPage.BuildUrl(key));
            }

            return;
        }
    }


    /// <summary>
    /// Registers this assembly, the SDK configuration assembly and the SDK assembly for delegate
    /// handling, then the mapped-resource handler, the page router, a favicon redirect and the
    /// default static resource handler.
    /// </summary>
    private static void ConfigureDynamicHttpHandling()
    {
        DynamicHttpHandling.AddDelegateHandlingAssembly(typeof(OtterHttpModule).Assembly);
        DynamicHttpHandling.AddDelegateHandlingAssembly(typeof(OtterSdkConfig).Assembly);
        DynamicHttpHandling.AddDelegateHandlingAssembly(typeof(Privobex.SDK).Assembly);

        DynamicHttpHandling.AddHandler(new MappedResourceHandler());

        DynamicHttpHandling.AddHandler(CreatePageFreeHandler());
        // Matches only the exact path "/favicon.ico".
        DynamicHttpHandling.AddHandler(a => a.Url == "/favicon.ico", new RedirectHandler("/Resources/Images/favicon.ico", true));

        DynamicHttpHandling.AddHandler(AhStaticResourceHandler.CreateDefault<OtterHttpModule>());
    }

    [GeneratedPageFreeHandler]
    private static Handler CreatePageFreeHandler()
    {
        return new OtterPageRouter();
    }

    /// <summary>
    /// An empty or anonymous identity name gives the anonymous user; otherwise the cached lookup
    /// may return null, which AuthorizeRequestAsync handles with its fallbacks.
    /// </summary>
    private static IUserDirectoryUser LoadUserFromCache(AhHttpApplication app)
    {
        if (string.IsNullOrWhiteSpace(app.Context.User?.Identity?.Name) || app.Context.User.Identity.Name == UserDirectory.AnonymousUser.Name)
            return UserDirectory.AnonymousUser;

        return WebSecurity.LoadCachedUser(app.Context);
    }

    private static void LogHttpException(MessageLevel level, AhHttpApplication app, Exception ex)
    {
        Logger.Log(level, "An error occurred in the web application: " + ex.Message, "HTTP", $"URL: {app.Context.Request.Url}\nReferrer: {app.Context.Request.UrlReferrer?.ToString() ?? "(not set)"}\nUser: {AH.CoalesceString(app.Context.User?.Identity?.Name, "(unknown)")}\nUser Agent: {AH.CoalesceString(app.Context.Request.UserAgent, "(unknown)")}\nStack trace: {ex.StackTrace}", ex);
    }

    /// <summary>
    /// Each failed refresh is ignored and retried after the delay. Cancellation makes Task.Delay
    /// throw, ending the loop through that exception.
    /// </summary>
    private static async Task RegisterWebNodeAsync(CancellationToken stopToken)
    {
        while (!stopToken.IsCancellationRequested)
        {
            try
            {
                var id = await ClusterNodeConfiguration.GetOrUpdateWebId(true).ConfigureAwait(false);
            }
            catch
            {
                // don't care
            }

            await Task.Delay(TimeSpan.FromMinutes(5), stopToken).ConfigureAwait(false);
        }
    }

    private static ReadOnlySpan<char> GetWebRoot([System.Runtime.CompilerServices.CallerFilePath] string filePath = null) => System.IO.Path.GetDirectoryName(filePath.AsSpan());

    /// <summary>
    /// Returns a 500 with a plain-text message for non-page handlers while the database is
    /// unavailable; when DatabaseError is null the parentheses are left empty.
    /// </summary>
    private sealed class DatabaseOfflineApiHandler : SimpleHandler
    {
        protected override void ProcessRequest(AhHttpContext context)
        {
            // this is handling API requests (e.g. /api), which means that instead of an HTML error page
            // we just return a non-200 HTTP status code and some plain text failure message.  This class
            // is registered in PostMapRequestHandlerAsync above,
            context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
            context.Response.Write("Failed to Connect to the Database (" + DatabaseMan.DatabaseError?.Message + ")\n\n"
                + "There was an error connecting to the database on startup, which means it could be offline or an issue with the connection string. Visit the ProGet UI to attempt to reconnect.");
        }
    }
}
