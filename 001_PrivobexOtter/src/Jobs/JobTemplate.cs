/*
 * Loads, saves and checks job templates. LoadFromRaftItem turns raft item text into a JobTemplate:
 * text that begins with '<' is read as older persisted XML and converted through the nested
 * LegacyJobTemplate, and any other text is read as JSON. ToJson and CreateFromJson handle the JSON
 * form. ValidateTemplate reuses both to prove that a template round-trips, then checks that a
 * script is set and that named servers exist in the database. Load failures come back as
 * JobTemplateLoadResults values carrying an error message rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using Privobex.Agents;
using Privobex.Data;
using Privobex.Extensibility;
using Privobex.Extensibility.IssueSources;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Extensibility.VariableTemplates;
using Privobex.Otter.Data;
using Privobex.Otter.Rafts;
using Privobex.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Linq;

namespace Privobex.Otter.Jobs
{
    /// <summary>
    /// Defines the configuration for a job created from a template.
    /// </summary>
    public sealed class JobTemplate
    {
        /// <summary>
        /// Backing list owned by the template. The JobVariables setter copies items into it instead
        /// of keeping the caller's list, so later changes to the passed list don't reach the
        /// template.
        /// </summary>
        private readonly List<TemplateVariable> jobVariables = new List<TemplateVariable>();

        /// <summary>
        /// Gets or sets the user-provided description for this job configuration.
        /// </summary>
        public string Description { get; set; }
        /// <summary>
        /// Gets or sets the desired usage for the template.
        /// </summary>
        public JobTemplateUsage TemplateUsage { get; set; }
        /// <summary>
        /// Gets or sets the API key (wildcard supported) that allows invocation of jobs that use this template.
        /// </summary>
        public string RestrictToApiKey { get; set; }
        /// <summary>
        /// Gets the job configuration.
        /// </summary>
        public JobConfiguration JobConfiguration { get; set; } = new JobConfiguration();
        /// <summary>
        /// Gets the list of variables that will provide UI in the invocation UI.
        /// </summary>
        public IList<TemplateVariable> JobVariables
        {
            get => this.jobVariables;
            set
            {
                // Clearing first makes assignment a replacement. A null value leaves the list
                // empty rather than null, so readers of JobVariables never see null.
                this.jobVariables.Clear();
                if (value != null)
                    this.jobVariables.AddRange(value);
            }
        }

        /// <summary>
        /// Loads a job template from a raft.
        /// </summary>
        /// <param name="jobTemplateName">Name of the raft.</param>
        /// <returns>Result of load.</returns>
        public static JobTemplateLoadResults LoadFromRaft(string jobTemplateName) => LoadFromRaft(RaftItemId.TryParse(RaftItemType.JobTemplate, jobTemplateName));
        /// <summary>
        /// Loads a job template from a raft.
        /// </summary>
        /// <param name="jobTemplateId">Identifier of the raft.</param>
        /// <returns>Result of load.</returns>
        public static JobTemplateLoadResults LoadFromRaft(RaftItemId jobTemplateId) => LoadFromRaftItem(RaftItems.GetItem(jobTemplateId, null));
        /// <summary>
        /// Deserializes the template from JSON.
        /// </summary>
        /// <param name="templateJson">JSON to deserialize.</param>
        /// <returns>Deserialized template.</returns>
        public static JobTemplate CreateFromJson(string templateJson)
        {
            // Null and empty text both throw ArgumentNullException, so an empty string is reported
            // as missing input instead of being deserialized.
            if (string.IsNullOrEmpty(templateJson))
                throw new ArgumentNullException(nameof(templateJson));

            return JsonConvert.DeserializeObject<JobTemplate>(templateJson);
        }
        /// <summary>
        /// Serializes the template to JSON.
        /// </summary>
        /// <returns>Template JSON.</returns>
        public string ToJson()
        {
            // Null and default-valued members are left out. For example, a template with no
            // Description and TemplateUsage at its default writes neither key, and CreateFromJson
            // restores both as defaults on read.
            return JsonConvert.SerializeObject(
                this,
                Formatting.Indented,
                new JsonSerializerSettings
                {
                    NullValueHandling = NullValueHandling.Ignore,
                    DefaultValueHandling = DefaultValueHandling.Ignore
                }
            );
        }

        /// <summary>
        /// Converts a file system raft item to a job template.
        /// </summary>
        /// <param name="item">Item to convert.</param>
        /// <returns>Loaded template.</returns>
        public static JobTemplateLoadResults LoadFromRaftItem(RaftItemLoadResults item)
        {
            // A missing item produces the identifier-only result, so the result has no Item and
            // Exists is false. A wrong item type still carries the item itself.
            if (!item.Exists)
                return new JobTemplateLoadResults(item.RaftItemId, $"\"{item.RaftItemId.ToScopedString()}\" was not found in Global release templates.");
            else if (item.Item.ItemType != RaftItemType.JobTemplate)
                return new JobTemplateLoadResults(item, $"\"{item.ItemName}\" is a {item.Item.ItemType} and not a job template.");

            string text = item.Item.ReadAllText();

            try
            {
                JobTemplate template;
                // Empty content yields a template with default values instead of an error,
                // including the JobConfiguration created by the property initializer.
                if (string.IsNullOrEmpty(text))
                {
                    template = new JobTemplate();
                }
                else if (text.FirstOrDefault() == '<')
                {
                    // The XML names this class. Renaming those references to LegacyJobTemplate
                    // maps the document onto the nested legacy class, which ToJobTemplate then
                    // converts.
                    text = text.Replace("Privobex.Otter.Jobs.JobTemplate", "Privobex.Otter.Jobs.LegacyJobTemplate");
                    template = Persistence.DeserializeFromPersistedObjectXml<LegacyJobTemplate>(text, true).ToJobTemplate();
                }
                else
                {
                    // Any other text is treated as JSON. An explicit "JobConfiguration": null
                    // survives deserialization and is caught by the next check.
                    template = JsonConvert.DeserializeObject<JobTemplate>(text);
                }

                if (template.JobConfiguration == null)
                    return new JobTemplateLoadResults(item, $"Job template \"{item.ItemName}\" is missing JobConfiguration.");

                template.JobConfiguration ??= new JobConfiguration();

                return new JobTemplateLoadResults(item, template);
            }
            catch (Exception ex)
            {
                // Parse failures become an error result keyed only by the identifier, so Error
                // holds the exception message and Exists is false.
                return new JobTemplateLoadResults(item.RaftItemId, ex.Message);
            }
        }
        /// <summary>
        /// Validates that this template is in a valid state that can be executed.
        /// </summary>
        /// <returns>Validation result.</returns>
        public JobTemplateValidationResult ValidateTemplate()
        {
            // The error and warning sequences are lazy iterators. The result's constructor
            // materializes them with ToList, so the checks, including the database query in
            // getWarnings, run during this call.
            return new JobTemplateValidationResult(
                this.getErrors(),
                this.getWarnings()
            );
        }

        private IEnumerable<string> getErrors()
        {
            string error = null;
            try
            {
                // A round trip through ToJson and CreateFromJson shows whether the template can be
                // saved and reloaded. The reloaded template itself is discarded.
                _ = JobTemplate.CreateFromJson(this.ToJson());
            }
            catch (Exception ex)
            {
                error = ex.Message;
            }
            // A round-trip failure is reported alone and ends the sequence, so the script check is
            // skipped.
            if (error != null)
            {
                yield return error;
                yield break;
            }

            if (this.JobConfiguration.ScriptId == null)
                yield return "The script to run is not set.";
        }
        private IEnumerable<string> getWarnings()
        {
            // Blank names and names starting with '$' are excluded from the lookup. For example,
            // ["web1", "", "$Target"] leaves only "web1", and the database is queried only if
            // something remains.
            var nonEmptyServerNames = this
                .JobConfiguration
                .ServerNames
                .Where(s => !string.IsNullOrEmpty(s))
                .Where(s => !s.StartsWith("$"));

            if (nonEmptyServerNames.Any())
            {
                // Server names from the database are compared without regard to case, so "WEB1"
                // matches a server named "web1".
                var allServers = DB.Servers_GetServers(YNIndicator.Yes).Select(s => s.Server_Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

                var missing = nonEmptyServerNames.Where(s => !allServers.Contains(s));
                // Only the first missing name is reported, even when several are absent.
                if (missing.Any())
                    yield return $"A referenced target server name {missing.First()} does not exist.";
            }
        }

        [PersistFrom("Privobex.Otter.Jobs.LegacyJobTemplate,OtterCoreEx")]
        private sealed class LegacyJobTemplate
        {
            [Persistent]
            public string Description { get; set; }

            [Persistent]
            public string PlanName { get; set; }
            [Persistent]
            public string JobName { get; set; }
            [Persistent]
            public JobTemplateTargeting Targeting { get; set; }
            [Persistent]
            public IList<string> ServerNames { get; set; }
            [Persistent]
            public IList<string> EnvironmentNames { get; set; }
            [Persistent]
            public IList<string> RoleNames { get; set; }
            [Persistent]
            public IDictionary<string, string> Variables { get; set; }
            public int TemplateId { get; private set; }
            public string TemplateName { get; private set; }
            [Persistent]
            public string TriggerKey { get; set; }
            /// <summary>
            /// Read from the XML so converted templates keep AllowUrlTrigger.
            /// </summary>
            [Persistent]
            public bool AllowUrlTrigger { get; set; }

            /// <summary>
            /// Targeting follows the first non-empty list in the order servers, roles,
            /// environments. For example, no servers with roles ["web"] gives Roles, and all three
            /// lists empty gives None. Each legacy variable becomes a text variable whose value is
            /// its initial value; an empty value marks it required, so {"Port": ""} becomes a
            /// required Port variable.
            /// </summary>
            public JobTemplate ToJobTemplate()
            {
                // Converted templates always get Definition usage, with AllowUrlTrigger OR-ed in
                // when the legacy flag was set. The legacy PlanName is parsed into ScriptId with
                // the JobTemplate item type.
                return new JobTemplate
                {
                    Description = this.Description,
                    TemplateUsage = JobTemplateUsage.Definition | (this.AllowUrlTrigger ? JobTemplateUsage.AllowUrlTrigger : 0),
                    JobConfiguration = new JobConfiguration
                    {
                        EnvironmentNames = this.EnvironmentNames.ToList(),
                        ServerNames = this.ServerNames.ToList(),
                        ServerRoleNames = this.RoleNames.ToList(),
                        ServerTargeting = this.ServerNames.Count > 0 ? JobServerTargeting.Servers : (this.RoleNames.Count > 0 ? JobServerTargeting.Roles : (this.EnvironmentNames.Count > 0 ? JobServerTargeting.Environments : JobServerTargeting.None)),
                        ScriptId = RaftItemId.TryParse(RaftItemType.JobTemplate, this.PlanName)
                    },
                    JobVariables = this.Variables.Select(v => new TemplateVariable {
                        Name = v.Key,
                        Type = VariableTemplateType.Text,
                        Required = string.IsNullOrEmpty(v.Value),
                        InitialValue = v.Value
                    }).ToList()
                };
            }
        }
    }
}
