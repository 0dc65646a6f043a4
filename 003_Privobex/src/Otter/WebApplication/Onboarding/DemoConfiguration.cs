/*
 * Holds sample configuration rules for the onboarding demo: two lists of firewall rules that
 * differ, and small rule classes that know which persisted configuration type they stand for. Each
 * rule reads its own public properties by reflection, so one property set drives the script
 * arguments, the persisted XML and the comparison against a stored configuration. A property's
 * script alias, when present, replaces its name for arguments and matching, while the XML always
 * uses the plain property name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Privobex.Data;
using Privobex.Extensibility;
using Privobex.Extensibility.Configurations;
using Privobex.Otter.Data;
using Privobex.Serialization;

namespace Privobex.Otter.WebApplication.Onboarding;

internal static class DemoConfiguration
{
    /// <summary>
    /// Six rules; compared with the undesired set, FTP is denied here rather than allowed, and FTPS
    /// is present.
    /// </summary>
    public static IEnumerable<FirewallRule> GetFirewallRules_Desired()
    {
        yield return new FirewallRule("HTTP", "Domain", "80", "TCP", true, true);
        yield return new FirewallRule("FTP", "Domain", "21", "TCP", true, false);
        yield return new FirewallRule("SMTP", "Domain", "25", "TCP", true, false);
        yield return new FirewallRule("HTTPS", "Domain", "443", "TCP", true, true);
        yield return new FirewallRule("FTPS", "Domain", "990", "TCP", true, true);
        yield return new FirewallRule("SMTPS", "Domain", "587", "TCP", true, true);
    }
    /// <summary>
    /// Same as the desired set except that FTP allows traffic and FTPS is absent, so comparing the
    /// two shows one changed and one missing rule.
    /// </summary>
    public static IEnumerable<FirewallRule> GetFirewallRules_Undesired()
    {
        yield return new FirewallRule("HTTP", "Domain", "80", "TCP", true, true);
        yield return new FirewallRule("FTP", "Domain", "21", "TCP", true, true);
        yield return new FirewallRule("SMTP", "Domain", "25", "TCP", true, false);
        yield return new FirewallRule("HTTPS", "Domain", "443", "TCP", true, true);
        yield return new FirewallRule("SMTPS", "Domain", "587", "TCP", true, true);
    }

    /// <summary>
    /// Every public property of a subclass takes part in argument building, matching and XML
    /// output, so a property added later changes all three.
    /// </summary>
    public abstract class DemoRule
    {
        public abstract string GetRealTypeFullName();
        public abstract string GetRealTypeAssemblyName();
        public abstract string GetConfigurationKey();
        public abstract string GetConfigurationType();
        /// <summary>
        /// Emits each non-null property as -alias="value", joined by spaces, in the order
        /// GetProperties returns them; for a FileRule named a.txt with text hi this gives
        /// -Name="a.txt" -Text="hi".
        /// </summary>
        public string BuildAhTermArguments()
        {
            var strings = new List<string>();
            foreach (var prop in this.GetType().GetProperties())
            {
                var aliasName = ScriptAliasAttribute.GetPreferredScriptAlias(prop)?.Alias ?? prop.Name;
                var val = prop.GetValue(this);
                if (val != null) strings.Add($"-{aliasName}=\"{val}\"");
            }
            return string.Join(" ", strings);
        }

        /// <summary>
        /// Any failure while deserializing or matching, such as XML that is not a
        /// PersistedConfiguration, is swallowed and counts as no match.
        /// </summary>
        public bool Matches(Otter.Data.Tables.DemoServerConfigurations demoConfig)
        {
            try
            {
                var config = Persistence.DeserializeFromPersistedObjectXml<PersistedConfiguration>(demoConfig.ServerConfiguration_Configuration, true);
                return this.Matches(config);
            }
            catch
            {
            }
            return false;
        }
        /// <summary>
        /// For each property of this rule, the config property is looked up only by its script
        /// alias, never by its plain name, and the values must be equal by Equals. A null value on
        /// this rule never matches, and the first difference returns false.
        /// </summary>
        public bool Matches(PersistedConfiguration config)
        {
            foreach (var prop in this.GetType().GetProperties())
            {
                var aliasName = ScriptAliasAttribute.GetPreferredScriptAlias(prop)?.Alias ?? prop.Name;
                var configProp = config.GetType().GetProperties().Where(p => ScriptAliasAttribute.GetPreferredScriptAlias(p)?.Alias == aliasName).FirstOrDefault();
                var configValue = configProp.GetValue(config);

                if (prop.GetValue(this)?.Equals(configValue) != true) return false;
            }
            return true;
        }
        /// <summary>
        /// Writes an element named for the real type with an Assembly attribute and a Properties
        /// child holding one attribute per property, named by the plain property name and set to
        /// ToString of its value, so booleans come out as True or False.
        /// </summary>
        public string GenerateSerializeToPersistedObjectXml()
        {
            return new XElement(this.GetRealTypeFullName(),
                new XAttribute("Assembly", this.GetRealTypeAssemblyName()),
                new XElement("Properties",
                    from prop in this.GetType().GetProperties()
                    select new XAttribute(prop.Name, prop.GetValue(this).ToString())
                ))
                .ToString(SaveOptions.DisableFormatting);
        }
    }
    /// <summary>
    /// Stands for a file configuration keyed by its name; TextContents goes by the Text alias in
    /// arguments and matching.
    /// </summary>
    public sealed class FileRule : DemoRule
    {
        public override string GetRealTypeFullName() => "Privobex.Extensions.Configurations.Files.FileConfiguration";
        public override string GetRealTypeAssemblyName() => "PrivobexCore";
        public override string GetConfigurationType() => "File";
        public override string GetConfigurationKey() => this.Name;

        public FileRule(string name, string textContents)
        {
            this.Name = name;
            this.TextContents = textContents;
        }

        public string Name { get; }
        [ScriptAlias("Text")]
        public string TextContents { get; }
    }
    /// <summary>
    /// Stands for a Windows firewall rule configuration keyed by its name; all six settings are
    /// compared and serialized.
    /// </summary>
    public sealed class FirewallRule : DemoRule
    {
        public override string GetRealTypeFullName() => "Privobex.Extensions.Windows.Configurations.Firewall.NetFirewallRuleConfiguration";
        public override string GetRealTypeAssemblyName() => "Windows";
        public override string GetConfigurationType() => "Firewall Rule";
        public override string GetConfigurationKey() => this.Name;

        public FirewallRule(string name, string profiles, string port, string protocol, bool inbound, bool allow)
        {
            this.Name = name;
            this.Profiles = profiles;
            this.Protocol = protocol;
            this.Port = port;
            this.Inbound = inbound;
            this.Allow = allow;
        }

        public string Name { get; }
        public string Profiles { get; }
        public string Port { get; }
        public string Protocol { get; }
        public bool Inbound { get; }
        public bool Allow { get; }
    }
}
