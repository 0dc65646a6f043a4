/*
 * Writes a plain-text diagnostic report on integrated authentication. The report shows whether it
 * is enabled, the logon user values seen by the server and the request, and the current web user.
 * For each active user directory, it shows whether the directory can parse the original logon user
 * and find the request's identity. Failures inside the report are printed into the body, so the
 * output gathered so far is kept. Failures that escape the report are turned into an error
 * response by ProcessRequestAsync. Messages a directory logs during its lookups are collected and
 * printed after its results.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Threading.Tasks;
using Privobex.Diagnostics;
using Privobex.Extensibility.UserDirectories;
using Privobex.Otter.Security.UserDirectories;
using Privobex.Otter.Web.Security;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.Otter.WebApplication.SimpleHandlers.Debug
{
    [CanonicalUrl("/debug/integrated-auth")]
    internal sealed class IntegratedAuthHandler : IHttpAsyncHandler
    {
        /// <summary>
        /// Fixed to true, so every unhandled exception other than cancellation is also logged.
        /// </summary>
        private bool LogExceptions => true;

        public async Task ProcessRequestAsync(AhHttpContext context)
        {
            try
            {
                await this.ProcessRequestInternalAsync(context);
            }
            catch (HttpException ex)
            {
                // An HttpException keeps its own status code and message, replacing any partial
                // report.
                WriteError(context, ex.HttpCode, ex.Message);
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                var msg = ex.ToString();

                WriteError(context, 500, msg);
                if (this.LogExceptions)
                {
                    Logger.Log(MessageLevel.Error, "Unhandled exception processing " + context.Request.RawUrl, "Web", ex.ToString(), ex);
                }
            }
        }

        private async Task ProcessRequestInternalAsync(AhHttpContext context)
        {
            context.Response.ContentType = "text/plain";

            WriteLine("Note: specify query parameter bypassIntegrated=false to use integrated authentication for this url");
            WriteLine();
            WriteLine();
            WriteLine($"IntegratedAuthEnabled:\t{OtterConfig.Web.IntegratedAuthenticationEnabled}");

            WriteLine($"ORIGINAL_LOGON_USER:\t\t{context.Items["ORIGINAL_LOGON_USER"]}");
            WriteLine("LOGON_USER:\t\t" + context.Request.ServerVariables["LOGON_USER"]);
            WriteLine("HttpContext.User.Identity.Name:\t" + (context.User?.Identity?.Name ?? "(null)"));
            WriteLine("HttpContext.User.Identity.IsAuthenticated:\t" + (context.User?.Identity?.IsAuthenticated.ToString() ?? "(null)"));
            WriteLine("WebUserContext.UserInfo.Name:\t" + (WebUserContext.UserInfo?.Name ?? "(null)"));

            try
            {
                // This inner try lets a failure while listing directories be reported without
                // stopping the per-directory lookups below.
                try
                {
                    WriteLine("---------");
                    WriteLine("Enabled User Directories:");
                    foreach (var ud in WebSecurity.ActiveUserDirectories)
                    {
                        WriteLine($"{ud.GetDescription()}: ({ud.GetType()?.ToString()})");
                    }
                }
                catch (Exception ex) 
                {
                     WriteLine("Error getting enabled user directories: " + ex.ToString());
                }

                WriteLine("---------");

                // A missing or non-string ORIGINAL_LOGON_USER item is parsed as an empty string. A
                // null result ends the report early.
                var logonUser = DomainId.Parse(context.Items["ORIGINAL_LOGON_USER"] as string ?? "" );

                if (logonUser == null)
                {
                    WriteLine("DomainId was parsed as null, cannot search for user.");
                    return;
                }

                WriteLine("Domain:\t\t" + logonUser.Domain);
                WriteLine("Id:\t\t" + logonUser.Id);

                foreach (var ud in WebSecurity.ActiveUserDirectories)
                {
                    var messages = new List<string>();
                    WriteLine("---------");
                    WriteLine($"User Directory: {ud.GetDescription()} ({ud.GetType()?.ToString()})");

                    // The handler is attached before the lookups so that the messages they log are
                    // gathered into this directory's list.
                    ud.MessageLogged += (s, e) => { messages.Add(e.Message); };

                    IUserDirectoryUser? parsedUser;
                    IUserDirectoryUser? user;

                    parsedUser = await ud.TryParseLogonUserAsync(context.Items["ORIGINAL_LOGON_USER"] as string);
                    if (parsedUser == null)
                    {
                        WriteLine("Could not parse ORIGINAL_LOGON_USER.");
                    }
                    else
                    {
                        WriteLine("LOGON_USER parsed as: " + parsedUser.Name);
                    }
                    
                    // This looks up the authenticated identity's name, not ORIGINAL_LOGON_USER, so
                    // this result and the parse result above can differ.
                    user = await ud.TryGetUserAsync(context.User?.Identity?.Name); 
                    if(user == null)
                    {
                        WriteLine("Username not found.");
                    }
                    else
                    {
                        WriteLine("Username:\t\t" + user.Name);
                    }

                    WriteLine("Additional messages:");
                    foreach (var msg in messages)
                        WriteLine(" - " + msg);
                }
            }
            catch (Exception ex)
            {
                WriteLine();
                WriteLine("Exception occurred: " + ex.ToString());
            }

            // Every line ends with CRLF, and a null line writes just the line break.
            void WriteLine(string? line = null)
            {
                context.Response.Write(line + "\r\n");
            }
        }

        private static void WriteError(AhHttpContext context, int statusCode, string message)
        {
            // Any failure while writing the error is swallowed, so reporting one exception cannot
            // raise another from the handler.
            try
            {
                // Clearing discards any report text already buffered, so the body holds only the
                // error.
                context.Response.Clear();
                context.Response.StatusCode = statusCode;
                context.Response.ContentType = "text/plain";
                context.Response.Output.Write(message);
            }
            catch 
            {
            }
        }
    }
}
