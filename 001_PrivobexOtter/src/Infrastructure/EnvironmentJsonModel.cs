/*
 * Describes one environment for the infrastructure JSON: name and variables come through
 * InfrastructureModelBase, and this type adds an optional parent environment name. It records
 * whether the parent was ever assigned, so code can tell a parent left out of the JSON from one
 * given as null. ValidateForImport here checks the parent's characters and rejects self-reference,
 * while AllInfrastructureJsonModel checks that the parent exists.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Privobex.ExecutionEngine;
using static Privobex.Otter.Data.Tables;

namespace Privobex.Otter.Infrastructure
{
    public sealed class EnvironmentJsonModel : InfrastructureModelBase, IEquatable<EnvironmentJsonModel>
    {
        private string parentEnvironmentName;

        public EnvironmentJsonModel()
        {
        }
        public EnvironmentJsonModel(Environments_Slim environment)
            : this(environment, null)
        {
        }
        /// <summary>
        /// Copies the id and parent name from the row; assigning through the property marks the
        /// parent as set even when the row's parent is null.
        /// </summary>
        public EnvironmentJsonModel(Environments_Slim environment, IEnumerable<Data.Tables.Variables> variables)
            : base(environment.Environment_Name, variables)
        {
            this.Id = environment.Environment_Id;
            this.ParentEnvironmentName = environment.Parent_Environment_Name;
        }

        /// <summary>
        /// Gets or sets the name of the environment's parent.
        /// </summary>
        [JsonPropertyName("parentName")]
        [Newtonsoft.Json.JsonProperty("parentName")]
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
        public string ParentEnvironmentName
        {
            get { return this.parentEnvironmentName; }
            // Any assignment, including null, sets ParentEnvironmentSet; a JSON document without
            // parentName never calls the setter, so the flag stays false.
            set
            {
                this.parentEnvironmentName = value;
                this.ParentEnvironmentSet = true;
            }
        }
        [JsonIgnore]
        [Newtonsoft.Json.JsonIgnore]
        public bool ParentEnvironmentSet { get; private set; }

        public static bool Equals(EnvironmentJsonModel environment1, EnvironmentJsonModel environment2)
        {
            if (!InfrastructureModelBase.InternalEquals(environment1, environment2))
                return false;

            return environment1.ParentEnvironmentName == environment2.ParentEnvironmentName;
        }
        public bool Equals(EnvironmentJsonModel other)
        {
            return Equals(this, other);
        }
        public override bool Equals(object obj)
        {
            return this.Equals(obj as EnvironmentJsonModel);
        }
        public override int GetHashCode()
        {
            // Hashes the name only, so environments that differ just in parent name share a hash.
            return this.Name?.GetHashCode() ?? 0;
        }

        public override void ValidateForImport()
        {
            base.ValidateForImport();

            if (!string.IsNullOrEmpty(this.ParentEnvironmentName))
            {
                if (!RuntimeVariableName.IsLegalVariableName(this.ParentEnvironmentName))
                    throw new InvalidOperationException("Invalid characters in parent environment name: " + this.ParentEnvironmentName);

                // This comparison is ordinal and case-sensitive.
                if (string.Equals(this.Name, this.ParentEnvironmentName))
                    throw new InvalidOperationException("Environment " + this.Name + " cannot be its own parent.");
            }
            else
            {
                // Writes the field directly, so an empty string becomes null without changing
                // ParentEnvironmentSet.
                this.parentEnvironmentName = null;
            }
        }
    }
}
