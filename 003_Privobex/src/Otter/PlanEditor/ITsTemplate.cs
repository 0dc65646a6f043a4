/*
 * Describes a named template with settable input and output argument lists, both held as sequences
 * of TsArgument.
 */
using System.Collections.Generic;

namespace Privobex.Otter.PlanEditor
{
    public interface ITsTemplate
    {
        string TemplateName { get; set; }
        IEnumerable<TsArgument> TemplateArguments { get; set; }
        IEnumerable<TsArgument> TemplateOutputArguments { get; set; }
    }
}
