using System;
using System.Collections.Generic;
using System.Linq;
using Privobex.Extensibility;
using Privobex.Extensibility.IssueSources;
using Privobex.Extensibility.ScriptLanguages;
using Privobex.Extensibility.VariableTemplates;

#nullable enable

namespace Privobex.Otter.Jobs
{
    /// <summary>
    /// Represents a template validation result.
    /// </summary>
    public sealed class JobTemplateValidationResult
    {
        internal JobTemplateValidationResult(IEnumerable<string> errors, IEnumerable<string> warnings)
        {
            if (errors == null) throw new ArgumentNullException(nameof(errors));
            if (warnings == null) throw new ArgumentNullException(nameof(warnings));

            // Copied once into lists, so the lazy error and warning sequences run a single time,
            // here.
            this.Errors = errors.ToList();
            this.Warnings = warnings.ToList();
        }

        /// <summary>
        /// True if no errors were detected; otherwise false.
        /// </summary>
        public bool Valid => !this.Errors.Any();
        /// <summary>
        /// True if no errors or warnings were detected; otherwise false.
        /// </summary>
        public bool ValidNoWarnings => this.Valid && !this.Warnings.Any();
        /// <summary>
        /// Gets the list of validation errors.
        /// </summary>
        public IReadOnlyList<string> Errors { get; }
        /// <summary>
        /// Gets the list of validation warnings.
        /// </summary>
        public IReadOnlyList<string> Warnings { get; }
    }
}
