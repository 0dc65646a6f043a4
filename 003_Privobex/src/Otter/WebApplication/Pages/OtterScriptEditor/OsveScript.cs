/*
 * Serializes an editor script model into script text. Header lines are written first, then the
 * statements and named templates go through ScriptWriter as one scoped block. HasChanges,
 * ValidationErrors and CompilationErrors travel with the model and are not written into the text.
 */
using System.Text.RegularExpressions;
using Privobex.ExecutionEngine;

namespace Privobex.Otter.WebApplication.Pages.OtterScriptEditor
{
    public sealed class OsveScript
    {
        public string? Description { get; set; }
        public IList<OsveStatement>? Statements { get; set; }
        public IEnumerable<string>? AdditionalHeaders { get; set; }
        public bool HasChanges { get; set; }

        public override string ToString()
        {
            return this.ToString(useTextMode: false);
        }
        public string ToString(bool useTextMode = false)
        {
            using var writer = new StringWriter();
            var sw = new ScriptWriter(writer);


            if (!useTextMode)
            {
                // Visual mode is the default, and text mode simply omits this header.
                sw.Write("##AH:UseVisualMode" + Environment.NewLine);
            }

            if (!string.IsNullOrWhiteSpace(this.Description))
            {
                // The trimmed description is split on LF or CRLF and each line gets its own
                // Description header, so "a\r\nb" yields two headers.
                foreach (var line in Regex.Split(Description.Trim(), @"\r?\n"))
                {
                    
                    sw.Write("##AH:Description " + line + Environment.NewLine);
                }
            }

            foreach (var ah in AdditionalHeaders ?? Enumerable.Empty<string>())
            {
                // Case-insensitively drops the mode and Description headers this method writes
                // itself, plus any ScriptTemplate= header, so those come only from the fields
                // above.
                if (ah.Equals("UseVisualMode", StringComparison.OrdinalIgnoreCase)
                    || ah.Equals("UseTextMode", StringComparison.OrdinalIgnoreCase)
                    || ah.Equals("Description", StringComparison.OrdinalIgnoreCase)
                    || ah.StartsWith("ScriptTemplate=", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                sw.Write("##AH:" + ah + Environment.NewLine);
            }

            if (Statements?.Count > 0)
            {
                // NamedTemplate entries are passed to the block as templates, and all others
                // become its statements, each group keeping its relative order.
                var templates = Statements.Where(s => s.StatementType == "NamedTemplate")
                    .Select(s => s.ToNamedTemplate());
                var statements = Statements.Where(s => s.StatementType != "NamedTemplate")
                    .Select(s => s.ToStatement());
                var block = new ScopedStatementBlock(statements, templates);

                block.Write(sw);
            }

            return writer.ToString();
        }

        public IEnumerable<string> ValidationErrors { get; set; } = [];
        public IEnumerable<string> CompilationErrors { get; set; } = [];
    }
}
