/*
 * Serves a popup page that hosts a browser-side fake terminal for a demo server, plus a nested
 * handler that runs one terminal command per request. The page writes a console div and a script
 * call to AhTermPage_Initialize with the div ID, a connecting message, the first command
 * ("hellodears") and the handler URL carrying ServerName. The handler reads the command text from
 * the request body and dispatches it either to built-in commands or to List/Get/New/Update/Delete
 * verbs over stored demo server configuration rows. It replies with a JSON array of text lines,
 * each with a CSS class name. The handler's fields are filled at the start of ProcessRequest, and
 * every command method reads them, so the helpers only work after that setup.
 */
using Privobex.Extensibility.RaftRepositories;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.Agents;
using Privobex.Diagnostics;
using Privobex.Extensibility;
using Privobex.Extensibility.Configurations;
using Privobex.Extensibility.Operations;
using Privobex.IO;
using Privobex.Otter.Extensibility;
using Privobex.Otter.Extensibility.Configurations;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;
using Privobex.Web.Handlers;
using Privobex.Otter.Data;
using Privobex.Otter.WebApplication.Onboarding;

namespace Privobex.Otter.WebApplication.Pages.Onboarding
{
    /// <summary>
    /// The page and its handler carry the same secured task, so a user who can open the console can
    /// also post commands to it.
    /// </summary>
    [CanonicalUrl("/demo/ahterm")]
    [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
    internal sealed class AhTermPage : OtterSimplePage
    {
        /// <summary>
        /// The terminal opens in a popup window, so the page uses the popup faux master page rather
        /// than the full site layout.
        /// </summary>
        protected override FauxMasterPage FauxMasterPage => FauxMasterPages.PopupWindowPage;
        /// <summary>
        /// Builds this page's URL with ServerName as a query argument, which binds to the
        /// ServerName property below.
        /// </summary>
        public static string BuildUrl(string serverName)
        {
            return BuildUrlBase<AhTermPage>(Arg("ServerName", serverName));
        }
        [QueryStringArgument]
        public string ServerName { get; set; }
        /// <summary>
        /// The command URL is built here by hand rather than through BuildUrl. ServerName is
        /// escaped twice over: JavaScriptStringEncode for the message inside the single-quoted
        /// script string, and Uri.EscapeDataString for the query value, where a null name becomes
        /// empty. The 'hellodears' argument must match the handler's command name for the welcome
        /// text to appear.
        /// </summary>
        protected override void CreateChildControls()
        {
            var div = new Div { ID = "divConsole", Class = "ahterm-console" };
            AhControls.Add(MainContent,
                div,
                new JavascriptBlock($"AhTermPage_Initialize('{div.ID}', 'Connecting to {HttpUtility.JavaScriptStringEncode(ServerName)}...', 'hellodears', '/demo/ahterm/command?ServerName={Uri.EscapeDataString(ServerName ?? "")}');")
            );
        }
        /// <summary>
        /// The dark-mode stylesheet is added after the base stylesheet, and only when dark mode is
        /// on.
        /// </summary>
        protected override void AddSideBySideResources()
        {
            IncludeClientResource(new StylesheetResource("/pages/onboarding/ahtermpage.cs.css"));
            IncludeClientResource(new JavascriptResource("/pages/onboarding/ahtermpage.cs.js"));
            if (this.IsDarkModeEnabled) IncludeClientResource(new StylesheetResource("/pages/onboarding/ahtermpage.cs.darkmode.css"));
        }




        /// <summary>
        /// Command endpoint for the terminal. It has its own canonical URL and must match the path
        /// that CreateChildControls hands to the script.
        /// </summary>
        [CanonicalUrl("/demo/ahterm/command")]
        [SecuredTaskRequired(OtterSecuredTask.Admin_ConfigureOtter)]
        internal sealed class AhTermHandler : SimpleHandler
        {
            /// <summary>
            /// Output buffer for one request. Every command appends to it through Wl, and
            /// ProcessRequest serializes it at the end. Demo may truncate it or replace it.
            /// </summary>
            private List<AhTermLine> lines = new List<AhTermLine>();
            private string serverName;
            /// <summary>
            /// Maps a configuration type's name, minus its "Configuration" suffix, to the type, and
            /// lookups ignore case. For example, a DirectoryConfiguration type is found under
            /// "directory" or "Directory".
            /// </summary>
            private Dictionary<string, Type> configTypes;
            private void Wl(string text = "", string className = null) => lines.Add(new AhTermLine { text = text, className = className });
            /// <summary>
            /// Steps run in a fixed order: read the body, load serverName and configTypes, split
            /// off the command word, dispatch, then write the JSON. Each command method reads those
            /// fields.
            /// </summary>
            protected override void ProcessRequest(AhHttpContext context)
            {
                string command;
                using (var sr = new System.IO.StreamReader(context.Request.InputStream))
                {
                    var text = sr.ReadToEnd()?.Trim();
                    // An empty or whitespace-only body returns before anything is written, so the
                    // response has no JSON at all, not even an empty array.
                    if (string.IsNullOrEmpty(text)) return;
                    // The server name comes raw from the query string, and every database call in
                    // the commands is scoped by it.
                    serverName = context.Request.QueryString["ServerName"];
                    // Finds configuration types by reflection. It takes operation components that
                    // implement ITemplateContainer<T> and keeps T only when T derives from
                    // PersistedConfiguration, implements IExistential and has a name ending in
                    // "Configuration". Types with the same exact name are grouped, and the first
                    // one is kept, so the dictionary build does not fail on exact-name duplicates.
                    // This runs again on every request.
                    configTypes = ExtensionsManager.GetComponentsByBaseClass<Operation>()
                        .SelectMany(component => component.ComponentType.GetInterfaces(), (component, iface) => new { component, iface })
                        .Where(a => a.iface.IsGenericType && a.iface.GetGenericTypeDefinition() == typeof(ITemplateContainer<>))
                        .Select(a => new { a, cfTyp = a.iface.GetGenericArguments()[0] })
                        .Where(a => a.cfTyp.IsSubclassOf(typeof(PersistedConfiguration)))
                        .Where(a => typeof(IExistential).IsAssignableFrom(a.cfTyp))
                        .Where(a => a.cfTyp.Name.EndsWith("Configuration"))
                        .GroupBy(a => a.cfTyp.Name.Substring(0, a.cfTyp.Name.Length - "Configuration".Length), a => a.cfTyp)
                        .Select((distinct) => distinct)
                        .ToDictionary(k => k.Key, v => v.First(), StringComparer.OrdinalIgnoreCase);


                    // The command word is the text before the first space. The rest of the text,
                    // trimmed, becomes args, which can be null, so echo guards it with an empty
                    // string.
                    command = text.Substring(0, AH.NullIf(text.IndexOf(' '), -1) ?? text.Length);
                    var args = AH.NullIf(text.Substring(command.Length).Trim(), "");
                    if (command.Equals("hellodears", StringComparison.OrdinalIgnoreCase))
                    {
                        hellodears();
                    }
                    else if (command.Equals("demo", StringComparison.OrdinalIgnoreCase))
                    {
                        Demo(args);
                    }
                    else if (command.Equals("help", StringComparison.OrdinalIgnoreCase))
                    {
                        Help(args);
                    }
                    else if (command.Equals("echo", StringComparison.OrdinalIgnoreCase))
                    {
                        Wl(args ?? "");
                    }
                    else if (command.Equals("exit", StringComparison.OrdinalIgnoreCase))
                    {
                        Wl("You can just close the browser window to exit.");
                    }
                    else if (new[] { "list-", "get-", "new-", "update-", "delete-" }.Any(c => command.StartsWith(c, StringComparison.OrdinalIgnoreCase)))
                    {
                        // Errors from reflection, conversion or the database become an "error"
                        // line, so the client still gets a JSON reply.
                        try
                        {
                            Configcommand(command, args);
                        }
                        catch (Exception ex)
                        {
                            Wl("Error: " + ex.Message, "error");
                        }
                    }
                    else 
                    {
                        Wl($"\"{command}\" is an invalid command. Type in \"help\" (without the quotes) to see available commands.", className: "warn");
                    }

                    // AhTermLine has public fields, so each line serializes as an object with
                    // "text" and "className" properties.
                    context.Response.Write(Newtonsoft.Json.JsonConvert.SerializeObject(lines));
                }
            }

            /// <summary>
            /// Welcome text. The page sends this command automatically when the console starts.
            /// </summary>
            private void hellodears()
            {
                Wl("Welcome to DemoTerm!", className: "heading");
                Wl("This fake terminal is designed to simulate manually logging-in to a server and making changes to it using a command-line. ", className: "copy");
                Wl("You would normally use a Remote Desktop, PowerShell, Remoting, or SSH to make these changes (i.e. configure the server), but these are not real servers, just demo (fake) servers.", className: "copy");
                Wl("");
                Wl("Type \"demo\" (without the quotes) to begin. You can also type \"help\" to see all available commands.", className: "guidance");
            }
            /// <summary>
            /// With no argument, the firewall demo runs. The name is matched case-sensitively, so
            /// only "firewall" or "filesystem" does anything.
            /// </summary>
            private void Demo(string demoName)
            {
                demoName ??= "firewall";
                // Loads all of this server's stored configuration rows once, and both local demo
                // functions read them.
                var configs = DB.DemoServerConfigurations_GetConfigurations(serverName);
                // Emits New-Directory and New-File command lines only for the demo path and
                // web.config that are not already stored. It returns true if at least one was
                // missing.
                bool doFilesystemDemo()
                {
                    var anyAction1 = false;
                    var existingFiles = configs.Where(g => g.ServerConfigurationType_Name == "File").Select(i => i.ServerConfigurationKey_Name).ToHashSet();
                    var existingDirs = configs.Where(j => j.ServerConfigurationType_Name == "Directory").Select(k => k.ServerConfigurationKey_Name).ToHashSet();
                    Wl("File System Configuration", className: "guidance heading");
                    Wl("Let's explore the file system on this server. The \"List-File\" and \"List-Directory\" commands are like a \"dir\" or \"ls\" command.", className: "guidance");
                    Wl("List-File", className: "command");
                    Wl("List-Directory", className: "command");
                    // The "empty server" remark appears only when the server has neither files nor
                    // directories stored.
                    if (existingFiles.Count == 0 && existingDirs.Count == 0) Wl("Those are the \"files\" and \"folders\" on this server. It's pretty empty, so let's create some. We need to use the \"New-File\" and \"New-Directory\" commands for this.", className: "guidance");
                    if (!existingDirs.Contains(@"D:\WebSites\ProfitCalcWeb"))
                    {
                        Wl(@"Let's create a directory where the ProfitCalc-Web application is hosted.", className: "guidance");
                        Wl(@"New-Directory -Name=D:\WebSites\ProfitCalcWeb", className: "command");
                        anyAction1 = true;
                    }
                    if (!existingFiles.Contains(@"D:\WebSites\ProfitCalcWeb\web.config"))
                    {
                        Wl("Now, let's create the web configuration file (Otter will update this later).", className: "guidance");
                        Wl(@"New-File -Name=D:\WebSites\ProfitCalcWeb\web.config -Text=<configuration />", className: "command");
                        anyAction1 = true;
                    }
                    Wl("You've now got all the files/directories needed for the ProfitCalc demo later.", className: "guidance");
                    return anyAction1;
                }
                // For each desired firewall rule, this looks up a stored "Firewall Rule" row by
                // name, ignoring case. A missing rule gets a New-NetFirewallRule line, and a rule
                // that differs gets Get then Update lines. It returns true if any rule needed
                // action.
                bool doFirewallDemo()
                {
                    var anyAction = false;

                    Wl("Firewall Configuration", className: "guidance heading");
                    Wl($@"Let's explore {serverName}'s firewall configuration. Some demo servers have firewall rules that don't match the desired state of configuration that's defined in the OtterScript Configuration in the [demo-secure-ports] server role. Otter will detect this, and report ""configuration drift"". Let's see what might cause that drift by using the ""List-FirewallRule"" command.", className: "guidance");
                    Wl("List-NetFirewallRule", className: "command");

                    foreach (var desired in DemoConfiguration.GetFirewallRules_Desired())
                    {
                        var existing = configs.Where(m => m.ServerConfigurationType_Name == "Firewall Rule").Where(n => n.ServerConfigurationKey_Name.Equals(desired.Name, StringComparison.OrdinalIgnoreCase)).FirstOrDefault();
                        if (existing == null)
                        {
                            Wl($@"Looks like the {desired.Name} rule isn't here, which would cause drift from our desired configuration. Let's add it.", className: "guidance");
                            Wl("New-NetFirewallRule " + desired.BuildAhTermArguments(), className: "command");
                            anyAction = true;
                        }
                        else if (!desired.Matches(existing))
                        {
                            Wl("Get-NetFirewallRule -Name=" + desired.Name, className: "command");
                            Wl($@"Looks like the {desired.Name} rule isn't correct. Let's update it.", className: "guidance");
                            Wl("Update-NetFirewallRule " + desired.BuildAhTermArguments(), className: "command");
                            anyAction = true;
                        }
                    }
                    Wl("The Firewall has been configured, and Otter should no longer report drift on this server.", className: "guidance");
                    return anyAction;
                }

                Wl("AhTerm Demonstration Mode Engaged!", className: "guidance heading");
                Wl("In demo mode, the commands you need to use to accomplish the demo tasks will automatically entered into the console, regardless of what you type in. Go ahead, give it a try", className: "guidance");
                Wl("echo let's get started!", className: "command");
                // The line count after the intro is the baseline used to tell whether any demo
                // produced steps.
                var checkLineCount = lines.Count;

                // If a demo reports nothing to do, its narrative lines are cut off by going back
                // to the count taken before it ran. Example: the intro leaves 3 lines, all
                // firewall rules match, and the list is trimmed back to 3 lines.
                var take = lines.Count;
                if (demoName == "firewall" && !doFirewallDemo()) 
                    lines = lines.Take(take).ToList();
                
                take = lines.Count;
                if (demoName == "filesystem" && !doFilesystemDemo()) 
                    lines = lines.Take(take).ToList();

                // If no lines were added after the intro, the whole output, intro included, is
                // replaced by one message. This also happens for an unknown demo name.
                if (checkLineCount == lines.Count)
                {
                    lines = new List<AhTermLine>();
                    Wl("There are no demos available to run on this server, which means the current configuration is what it's supposed to be.");

                    return;
                }
                   


                Wl("AhTerm Demonstration Dis-engaged!", className: "guidance heading");
                Wl("You're now on your own again.", className: "guidance");
            }
            /// <summary>
            /// With no argument, this prints general usage and the known type names. With a type
            /// name, it prints that type's script aliases.
            /// </summary>
            private void Help(string configTypeName)
            {
                if (configTypeName == null)
                {
                    Wl("demo", className: "bold");
                    Wl("Runs through a series of comments and commands.", className: "italic");
                    Wl("help «config-type»", className: "bold");
                    Wl("Lists properties for «config-type».", className: "italic");
                    Wl("[Get|New|Update|Delete]-«config-type» -keyProp=value [-prop=value ...]", className: "bold");
                    Wl("Displays, creates, uupdates, or deletes a «config-type» on this demo server.", className: "italic");
                    Wl("List-«config-type»", className: "bold");
                    Wl("Lists the key properties of all «config-type» on this demo server.", className: "italic");
                    Wl("");
                    Wl("«config-type» is one of " + string.Join(", ", configTypes.Keys), className: "italic");
                    Wl(@"Many of the commands will seem similar to how PowerShell is used to configure servers. You can't realy break anything (it's just a demo (fake) server afterall. Make sure to use ""demo"" if you haven't already.", className: "guidance");
                    return;
                }
                if (!configTypes.TryGetValue(configTypeName, out var configType))
                {
                    Wl($"Unknown help command. Only \"help «config-type»\" is supported. Supported types: {string.Join(", ", configTypes.Keys)}", className: "warn");
                    return;
                }

                // Keeps properties other than Exists that have a non-obsolete script alias. Key
                // properties get "*", and sorting descending puts "*" before "", so keys are
                // listed first. Example: a key alias Name and a plain alias Text give "Name*,
                // Text".
                var keys = configType.GetProperties().Where(prop => prop.Name != "Exists").Select(prop => (prop, alias: prop.GetCustomAttributes<ScriptAliasAttribute>().Where(a => !a.Obsolete).FirstOrDefault())).Where(a => a.alias != null).Select(a => (a, key: (a.prop.GetCustomAttribute<ConfigurationKeyAttribute>() == null ? "" : "*"))).OrderByDescending(a => a.key).Select(a => a.a.alias.Alias + a.key);
                Wl($"{configTypeName} properties are " + string.Join(", ", keys));
                Wl("* is a Key property, and must be included in New, Update, and Delete commands.", className: "italic");
            }
            /// <summary>
            /// An instance is created only to read its ConfigurationTypeName, which is then used to
            /// query this server's rows of that type. The loop prints each row's key name.
            /// </summary>
            private void List(Type configType)
            {
                var config = (PersistedConfiguration)Activator.CreateInstance(configType);
                var configs = DB.DemoServerConfigurations_GetConfigurations(serverName, config.ConfigurationTypeName);
                if (configs.Count == 0)
                {
                    Wl($"No {configType.Name} exist on this demo server.", className: "italic");
                }
                foreach (var c in configs)
                {
                    Wl($"{c.ServerConfigurationKey_Name}");
                }
            }
            /// <summary>
            /// Parses "verb-type" and then the arguments, builds a configuration instance from
            /// them, and applies the verb against the stored row with the same type name and key.
            /// </summary>
            private void Configcommand(string command, string args)
            {
                // A name with exactly one hyphen is required. "Get-File" splits into
                // ["Get","File"], while a name with two hyphens gives three parts and is rejected.
                var command2 = command.Split('-');
                if (command2.Length != 2)
                {
                    Wl($"Unknown config type. Supported types are: {string.Join(", ", configTypes.Keys)}", className: "warn");
                    return;
                }
                if (!configTypes.TryGetValue(command2[1], out var configType))
                {
                    Wl($"Unknown config type. Supported types are: {string.Join(", ", configTypes.Keys)}", className: "warn");
                    return;
                }

                // List needs no arguments, so it returns before argument parsing.
                if (command2[0].Equals("list", StringComparison.OrdinalIgnoreCase)) { List(configType); return; }
                // Accepts -name, --name or /name, followed by =, :, whitespace or nothing, then an
                // optional value. A value is either unquoted text up to the next whitespace
                // followed by - or /, or a double-quoted string. Example: -Name=C:\a -Text="x y"
                // yields Name "C:\a" and Text "\"x y\"". Empty args never match, so Get, New,
                // Update and Delete all need arguments.
                var matches = Regex.Match(args ?? "", @"(?:-{1,2}|/)(?<name>\w+)(?:[=:]?|\s+)(?<value>[^-\s""][^""]*?|""[^""]*"")?(?=\s+[-/]|$)");
                if (!matches.Success)
                {
                    Wl(@"Invalid arguments. Expected: -value=property -value=""property""", className: "warn");
                    return;
                }
                // Only non-obsolete script aliases are accepted as argument names, and Exists is
                // excluded, as in Help.
                var properties = configType.GetProperties().Where(prop => prop.Name != "Exists").Select(prop => (prop, alias: prop.GetCustomAttributes<ScriptAliasAttribute>().Where(p => !p.Obsolete).FirstOrDefault())).Where(a => a.alias != null).Select(a => (alias: a.alias.Alias, a.prop)).ToList();
                var configValues = new Dictionary<PropertyInfo, string>();
                while (matches.Success)
                {
                    var name = matches.Groups["name"].Value;
                    // FirstOrDefault on a tuple list returns a default tuple whose prop is null.
                    // That null is how an unknown name is detected.
                    var p = properties.FirstOrDefault(p => p.alias.Equals(name, StringComparison.OrdinalIgnoreCase)).prop;
                    if (p == null)
                    {
                        Wl($"\"{name}\" is an invalid property name.", className: "warn");
                        return;
                    }
                    // If a name is repeated, the last value wins. A name given without a value
                    // stores an empty string.
                    configValues[p] = matches.Groups["value"].Value;
                    matches = matches.NextMatch();
                }
                // Every property marked as a configuration key must have been supplied, because
                // the key identifies the stored row.
                foreach (var keyProp in configType.GetProperties().Where(p => p.GetCustomAttribute<ConfigurationKeyAttribute>() != null))
                {
                    if (!configValues.ContainsKey(keyProp))
                    {
                        Wl($"Key property \"{keyProp.GetCustomAttribute<ScriptAliasAttribute>().Alias}\" is required.", className: "warn");
                        return;
                    }
                }

                // Quotes around values are stripped before Convert.ChangeType. A value that fails
                // to convert only adds a warning: the property keeps its default, and the command
                // still goes ahead.
                var newConfig = (PersistedConfiguration)Activator.CreateInstance(configType);
                foreach (var prop in configValues)
                {
                    try
                    {
                        prop.Key.SetValue(newConfig, Convert.ChangeType(prop.Value.Trim('"'), prop.Key.PropertyType));
                    }
                    catch (Exception ex)
                    {
                        Wl($"\"{prop.Value}\" is an invalid property value: {ex.Message}", className: "warn");
                    }
                }
                // The existing row is found by the type name and the key computed from the values
                // just set. New requires that no row exists; the other verbs require that one
                // does.
                var serverConfig = DB.DemoServerConfigurations_GetConfigurations(serverName, newConfig.ConfigurationTypeName, newConfig.ConfigurationKey).FirstOrDefault();
                if (command2[0].Equals("new", StringComparison.OrdinalIgnoreCase))
                {
                    if (serverConfig != null)
                    {
                        Wl($"This item ({newConfig.ConfigurationKey}) already exists", className: "warn");
                        return;
                    }
                    DB.DemoServerConfigurations_SetConfiguration(serverName, newConfig.ConfigurationTypeName, newConfig.ConfigurationKey, Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(newConfig));
                    Wl($"{newConfig.ConfigurationKey} created.");
                }
                else
                {
                    if (serverConfig == null)
                    {
                        Wl($"This item ({newConfig.ConfigurationKey}) does not exist.", className: "warn");
                        return;
                    }
                    if (command2[0].Equals("get", StringComparison.OrdinalIgnoreCase))
                    {
                        // Get shows the stored XML, deserialized, not the instance built from the
                        // arguments. Exists is skipped, matching how it is hidden from input.
                        var oldConfig = Privobex.Serialization.Persistence.DeserializeFromPersistedObjectXml<PersistedConfiguration>(serverConfig.ServerConfiguration_Configuration);
                        foreach (var p in oldConfig.GetPropertiesForDisplay())
                        {
                            if (p.Key == "Exists") continue;
                            Wl($"{p.Key} = {p.Value}");
                        }
                    }
                    else if (command2[0].Equals("update", StringComparison.OrdinalIgnoreCase))
                    {
                        // Update stores the instance built from the arguments as a whole. Any
                        // property not given takes the value from the type's constructor, not the
                        // previously stored value.
                        DB.DemoServerConfigurations_SetConfiguration(serverName, newConfig.ConfigurationTypeName, newConfig.ConfigurationKey, Privobex.Serialization.Persistence.SerializeToPersistedObjectXml(newConfig));
                        Wl($"{newConfig.ConfigurationKey} updated.");
                    }
                    else if (command2[0].Equals("delete", StringComparison.OrdinalIgnoreCase))
                    {
                        // Delete passes null in place of serialized XML for the same type name and
                        // key.
                        DB.DemoServerConfigurations_SetConfiguration(serverName, newConfig.ConfigurationTypeName, newConfig.ConfigurationKey, null);
                        Wl($"{newConfig.ConfigurationKey} deleted.");
                    }
                }


            }

            /// <summary>
            /// The lowercase field names are the JSON property names that the response carries.
            /// </summary>
            private struct AhTermLine
            {
                public string text, className;
            }
        }



    }
}
