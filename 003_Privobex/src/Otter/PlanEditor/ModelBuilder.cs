/*
 * Turns stored script text into a TsPlanEditor model for the visual editor. A constructor copies
 * the editor settings into a new model, then a single TryBuild call runs compile, template
 * unwrapping for template items, and statement conversion in that order, each step leaving its
 * result on the builder (CompilerOutput, ScriptBody) for the next one. A step that fails switches
 * the model to text mode, puts the original text in Script, fills ValidationErrors and makes
 * TryBuild return false. The built model is read back through the Model property.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Privobex.Diagnostics;
using Privobex.Extensibility.RaftRepositories;
using Privobex.Otter.Users;
using Privobex.ExecutionEngine.Parser;
using Privobex.ExecutionEngine.Parser.Processor;
using Privobex.ExecutionEngine;

namespace Privobex.Otter.PlanEditor
{
    /// <summary>
    /// Contains helper methods unwrapping and parsing templates, so that other views can make use of them.
    /// </summary>
    internal sealed class ModelBuilder
    {
        /// <summary>
        /// Guards TryBuild, because building mutates Model in place and a second run would stack
        /// results onto a model that was already filled.
        /// </summary>
        private bool built;

        /// <summary>
        /// Copies only the editor settings from an existing model; its script, statements and
        /// arguments are not carried over.
        /// </summary>
        public ModelBuilder(string planName, string originalScriptText, TsPlanEditor data) : this(planName, originalScriptText, data.TextMode, data.IsReadOnly, data.RaftId, data.PlanType, data.ActionEditorUrl)
        {

        }

        public ModelBuilder(string planName, string originalScriptText, bool preferTextMode, bool isReadOnly, int? raftId, RaftItemType? planType, string actionEditorUrl)
        {
            this.Model = new TsPlanEditor();
            this.Model.PlanName = planName;
            this.OriginalScriptText = originalScriptText;
            this.Model.IsReadOnly = isReadOnly;
            this.Model.TextMode = preferTextMode;
            this.Model.RaftId = raftId;
            this.Model.PlanType = planType;
            this.Model.ActionEditorUrl = actionEditorUrl;
            // DarkMode comes from the current user's configuration rather than from the arguments.
            this.Model.DarkMode = UserConfig.DarkMode;
        }

        private string PlanName => this.Model.PlanName;
        public string OriginalScriptText { get; }
        public bool IsReadOnly => this.Model.IsReadOnly;
        public TsPlanEditor Model { get; set; }
        public ScriptProcessorOutput CompilerOutput { get; set; }
        private ScopedStatementBlock ScriptBody { get; set; }

        public bool TryBuild(RaftItemType raftItemType)
        {
            if (this.built)
                throw new InvalidOperationException("Already Built");

            // The flag is set before building, so even a failed build cannot be retried on the
            // same builder.
            this.built = true;

            return TryBuildModel(this, raftItemType);
        }

        /// <summary>
        /// Compiles the text and reads the plan-level data from it; a compiler exception and a
        /// compile with errors both end in text mode, but only the exception is logged.
        /// </summary>
        private static bool TryCompile(ModelBuilder builder)
        {
            try
            {
                builder.CompilerOutput = Compiler.CompileText(builder.OriginalScriptText);
            }
            catch (Exception ex)
            {
                Logger.Log(MessageLevel.Error, "Fatal OtterScript Compile Error", "Plan Editor", ex.StackTrace, ex);
                builder.Model.TextMode = true;
                builder.Model.Script = builder.OriginalScriptText;
                builder.Model.ValidationErrors = new[] {
                    "[FATAL] The compiler crashed while processing this script with the following message:",
                    ex.Message ?? "Null ex.Message",
                    "The full stack trace has been logged; please submit this script text, and the stack trace in your error log to support@vendor.example, as this should never happen."
                };
                return false;
            }

            // A null Script means compilation reported errors, which are then shown from
            // CompilerOutput.Errors below.
            if (builder.CompilerOutput.Script != null)
            {
                var descriptionBuilder = new StringBuilder();
                var nondescriptHeaders = new List<string>();

                foreach (var header in builder.CompilerOutput.AdditionalHeaders)
                {
                    // A "UseTextMode" header forces text mode, each "Description ..." header adds
                    // one trimmed line to the description, for example "Description  Deploy site "
                    // gives "Deploy site", and all other headers are kept unchanged.
                    if (string.Equals(header, "UseTextMode", StringComparison.OrdinalIgnoreCase))
                    {
                        builder.Model.TextMode = true;
                    }
                    else if (header.StartsWith("Description ", StringComparison.OrdinalIgnoreCase))
                    {
                        descriptionBuilder.AppendLine(header.Substring("Description ".Length).Trim());
                    }
                    else
                    {
                        nondescriptHeaders.Add(header);
                    }
                }

                builder.Model.AdditionalHeaders = nondescriptHeaders;
                // With no description header, PlanDescription keeps whatever value it already had.
                if (descriptionBuilder.Length > 0)
                {
                    builder.Model.PlanDescription = descriptionBuilder.ToString();
                }

                var globalVariables = new List<TsArgument>();
                // Only top-level global declarations are collected; statements nested inside
                // blocks are not examined here.
                foreach (var statement in builder.CompilerOutput.Script.Statements)
                {
                    if (statement is DeclareGlobalStatement global)
                    {
                        globalVariables.Add(TsArgument.FromRuntimeVariableName(global.VariableName, global.VariableValue));
                    }
                }

                builder.Model.GlobalDeclarations = globalVariables;

                return true;
            }
            else
            {
                builder.Model.TextMode = true;
                builder.Model.Script = builder.OriginalScriptText;
                // A message without a line number is shown with line -1, such as "[Error] Line -1:
                // message" when the level prints as Error.
                builder.Model.ValidationErrors = builder.CompilerOutput.Errors.Select(e => string.Format("[{0}] Line {1}: {2}", e.Level, e.LineNumber ?? -1, e.Message));
                return false;
            }
        }

        /// <summary>
        /// Requires TryCompile to have succeeded, and needs a template plan to be exactly one
        /// template, with no top-level statements, whose name matches the plan name.
        /// </summary>
        private static bool TryUnwrapTemplate(ModelBuilder builder)
        {
            if (builder?.CompilerOutput == null)
                throw new InvalidOperationException("No CompilerOutput");

            var compilerOutput = builder.CompilerOutput;

            var template = compilerOutput.Script.Templates.Select(k => k.Value).FirstOrDefault();
            var planName = builder.PlanName;
            
            // Only the part after the last forward or back slash is compared, so
            // "folder/sub/Deploy" is matched against "Deploy".
            int idx = planName.LastIndexOfAny(new[] { '/', '\\' });
            if (idx >= 0)
                planName = planName.Substring(idx + 1);

            // The template name is compared case-insensitively, so "deploy" matches a plan named
            // "Deploy".
            if (template == null || compilerOutput.Script.Statements.Count != 0 || compilerOutput.Script.Templates.Count != 1 || !string.Equals(template.Name, planName, StringComparison.OrdinalIgnoreCase))
            {
                builder.Model.TextMode = true;
                builder.Model.Script = builder.OriginalScriptText;
                builder.Model.ValidationErrors = new[] {
                    "This script is not in an expected format; a template plan must contain a single named template block with a name that matches the template name. This could happen if the script file was edited directly, or some other error occurred while saving. The template cannot be edited in visual mode until this is resolved.  ",
                    "If you FORCE SAVE, this template will not be able to be called by any other plans."
                };
                return false;
            }

            builder.Model.TemplateName = template.Name;
            // Parameters are split by IsOut into the input and output lists; ToList takes a fixed
            // copy for the model.
            builder.Model.TemplateArguments = template.Parameters.Where(p => !p.Value.IsOut).Select(p => TsArgument.FromTemplateArgumentInfo(p.Value)).ToList();
            builder.Model.TemplateOutputArguments = template.Parameters.Where(p => p.Value.IsOut).Select(p => TsArgument.FromTemplateArgumentInfo(p.Value)).ToList();
            // The template body, not the whole script, becomes the block that TrySetTsStatements
            // converts.
            builder.ScriptBody = template.Body;

            return true;
        }

        private static bool TrySetTsStatements(ModelBuilder builder)
        {
            if (builder?.ScriptBody == null)
                throw new InvalidOperationException("No ScriptBody");

            try
            {
                // An exception while converting a script that compiled is caught and turned into a
                // text-mode fallback with a logged crash message.
                builder.Model.Statements = TsStatement.FromStatementBlock(builder.ScriptBody);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Log(MessageLevel.Error, "Fatal OtterScript Visual Editor Error", "Plan Editor", ex.StackTrace, ex);
                builder.Model.TextMode = true;
                builder.Model.Script = builder.OriginalScriptText;
                builder.Model.ValidationErrors = new[] {
                    "[ERROR] The visual editor crashed while trying to process a (valid/compiled) script with the following message:",
                    ex.Message ?? "Null ex.Message",
                    "The full stack trace has been logged; please submit this script text, and the stack trace in your error log to support@vendor.example, as this should never happen."
                };
                return false;
            }
        }

        private static bool TryBuildModel(ModelBuilder builder, RaftItemType raftItemType)
        {
            if (!TryCompile(builder))
                return false;

            // Text mode, whether requested by the constructor or by a UseTextMode header, stops
            // here with success and the raw text, so no template check or statement conversion
            // runs.
            if (builder.Model.TextMode)
            {
                builder.Model.Script = builder.OriginalScriptText;
                return true;
            }

            // Empty text still compiles above, but the model keeps its empty default statements
            // and argument lists.
            if (string.IsNullOrEmpty(builder.OriginalScriptText))
            {
                // newn'd plan
                return true;
            }

            // Template items are unwrapped first; every other item type uses the whole compiled
            // script as the body.
            switch (raftItemType)
            {
                case RaftItemType.Template:
                    if (!TryUnwrapTemplate(builder))
                        return false;

                    break;

                default:
                    builder.ScriptBody = builder?.CompilerOutput.Script;
                    break;
            }

            if (!TrySetTsStatements(builder))
                return false;

            return true;
        }
    }
}
