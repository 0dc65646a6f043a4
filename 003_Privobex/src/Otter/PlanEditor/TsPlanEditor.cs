using System.Collections.Generic;
using System.Linq;
using Privobex.ExecutionEngine;
using Raft = Privobex.Extensibility.RaftRepositories;

namespace Privobex.Otter.PlanEditor
{
    /// <summary>
    /// The plan will either contain exactly one Script property and no Statements, or it will not contain a Script and some or 0 statements
    /// </summary>
    /// <remarks>
    /// This is needed for the plan editor and template editor modules
    /// </remarks>
    public sealed class TsPlanEditor
    {
        public bool DoSave { get; set; }
        public bool IsReadOnly { get; set; }
        public int? RaftId { get; set; }
        public Raft.RaftItemType? PlanType { get; set; }
        public string PlanName { get; set; }
        public string ActionEditorUrl { get; set; }
        
        /// <summary>
        /// Filled only when the model falls back to text mode; otherwise it stays empty.
        /// </summary>
        public IEnumerable<string> ValidationErrors { get; set; } = Enumerable.Empty<string>();

        public string Script { get; set; }
        /// <summary>
        /// When this is true, Script holds the text to show, and Statements is not filled by the
        /// model builder.
        /// </summary>
        public bool TextMode { get; set; } = false;
        public bool DarkMode { get; set; } = false;

        public string TemplateName { get; set; }
        public IEnumerable<TsArgument> TemplateArguments { get; set; } = Enumerable.Empty<TsArgument>();
        public IEnumerable<TsArgument> TemplateOutputArguments { get; set; } = Enumerable.Empty<TsArgument>();

        public string PlanDescription { get; set; }
        public IEnumerable<TsStatement> Statements { get; set; } = Enumerable.Empty<TsStatement>();
        public IEnumerable<TsArgument> GlobalDeclarations { get; set; } = Enumerable.Empty<TsArgument>();
        public IEnumerable<string> AdditionalHeaders { get; set; } = Enumerable.Empty<string>();
    }
}
