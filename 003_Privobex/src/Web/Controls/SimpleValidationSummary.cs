/*
 * An error info box that hides itself when the page is valid and otherwise lists the messages of
 * failed validation results just before rendering.
 */
using System.Linq;
using Privobex.Web.Controls;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.PageFree;
using System.Threading.Tasks;

namespace Privobex.Web.Controls;

public sealed class SimpleValidationSummary : InfoBox
{
    public SimpleValidationSummary()
    {
        this.BoxType = Web.Controls.InfoBoxType.Error;
    }

    protected override Task BeforeWriteHtmlAsync()
    {
        if (this.Page.IsValid)
        {
            this.Visible = false;
        }
        else
        {
            var results = this.Page.ValidationResults.Where(v => !v.IsValid).ToList();
            // A single failure is shown as a paragraph, and two or more as a bulleted list.
            if (results.Count == 1)
            {
                this.Controls.Add(new P(results[0].Message));
            }
            else
            {
                this.Controls.Add(new Ul(results.Select(v => new Li(v.Message))));
            }
        }

        return base.BeforeWriteHtmlAsync();
    }
}
